/*
 * Registers tool window definitions and shows one by its string id.
 */
namespace TordaTia.Sdk;

public interface IToolWindowRegistry
{
    void Register(ToolWindowDefinition toolWindow);
    void Show(string id);
}
