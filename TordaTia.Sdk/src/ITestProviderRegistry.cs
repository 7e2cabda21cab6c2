/*
 * Collects test providers by Register and lists them back through Providers.
 */
namespace TordaTia.Sdk;

public interface ITestProviderRegistry
{
    void Register(ITestProvider provider);
    IReadOnlyList<ITestProvider> Providers { get; }
}
