/*
 * Collects build providers by Register and lists them back through Providers.
 */
namespace TordaTia.Sdk;

public interface IBuildProviderRegistry
{
    void Register(IBuildProvider provider);
    IReadOnlyList<IBuildProvider> Providers { get; }
}
