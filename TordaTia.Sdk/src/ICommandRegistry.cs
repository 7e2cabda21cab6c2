/*
 * Registers command definitions, and finds or executes them by string id.
 */
namespace TordaTia.Sdk;

public interface ICommandRegistry
{
    void Register(CommandDefinition command);
    CommandDefinition Find(string id);
    Task ExecuteAsync(string id);
    void InvalidateCanExecute();
}
