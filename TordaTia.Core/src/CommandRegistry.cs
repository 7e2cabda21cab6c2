using TordaTia.Sdk;

namespace TordaTia.Core;

/// <summary>
/// Holds the commands plugins have registered, and runs them.
/// </summary>
public sealed class CommandRegistry : ICommandRegistry
{
	/// <summary>The commands plugins have registered.</summary>
	public IReadOnlyList<CommandDefinition> Commands => _commands;

	readonly List<CommandDefinition> _commands = [];
	/// <summary>
	/// Ids are compared ordinally, so ids that differ only in case are separate commands.
	/// </summary>
	readonly Dictionary<string, CommandDefinition> _byId = new(StringComparer.Ordinal);

	/// <summary>Raised when a command is registered or removed.</summary>
	public event EventHandler? CommandsChanged;

	/// <summary>Registers a command.</summary>
	public void Register(CommandDefinition command)
	{
		// The id is claimed before the list is touched, so a duplicate throws and leaves both
		// collections unchanged.
		if (!_byId.TryAdd(command.Id, command))
			throw new InvalidOperationException($"A command with id '{command.Id}' is already registered.");
		_commands.Add(command);
		CommandsChanged?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>Finds a command by id, or null.</summary>
	public CommandDefinition? Find(string id) => _byId.GetValueOrDefault(id);

	/// <summary>Removes a command.</summary>
	public void Unregister(string id)
	{
		// An unknown id is ignored and raises no event.
		if (!_byId.Remove(id, out var removed))
			return;
		// The list loses the very instance that was stored under the id.
		_commands.Remove(removed);
		CommandsChanged?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>Raised when the result of <see cref="CanExecute"/> for one or more commands has changed.</summary>
	public event EventHandler? CanExecuteInvalidated;

	/// <summary>True when the command can run now.</summary>
	public bool CanExecute(CommandDefinition command) => command.CanExecute?.Invoke() ?? true;

	/// <summary>Runs a command by id.</summary>
	public Task ExecuteAsync(string id)
	{
		var command = Find(id);
		// An unknown id, or a command that cannot run now, gives a completed task rather than an
		// error.
		return command is not null && CanExecute(command) ? command.Execute() : Task.CompletedTask;
	}

	/// <summary>Re-reads <see cref="CanExecute"/> for every command.</summary>
	public void InvalidateCanExecute() => CanExecuteInvalidated?.Invoke(this, EventArgs.Empty);
}
