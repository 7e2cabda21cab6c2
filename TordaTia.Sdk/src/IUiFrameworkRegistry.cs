/*
 * Collects UI frameworks by Register and lists them back through Frameworks.
 */
namespace TordaTia.Sdk;

public interface IUiFrameworkRegistry
{
    void Register(IUiFramework framework);
    IReadOnlyList<IUiFramework> Frameworks { get; }
}
