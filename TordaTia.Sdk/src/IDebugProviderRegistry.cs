/*
 * Collects debug providers by Register and lists them back through Providers.
 */
namespace TordaTia.Sdk;

public interface IDebugProviderRegistry
{
    void Register(IDebugProvider provider);
    IReadOnlyList<IDebugProvider> Providers { get; }
}
