/*
 * Defines a command with a validated id, title and async action, plus optional menu, toolbar,
 * gesture and enablement settings given through initializers. Synchronous actions are adapted by
 * Wrap into a task-returning delegate.
 */
using System.Threading.Tasks;

namespace TordaTia.Sdk;

public sealed class CommandDefinition
{
    public CommandDefinition(
        string id,
        string title,
        Func<Task> execute)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        ArgumentNullException.ThrowIfNull(execute);
        Id = id;
        Title = title;
        Execute = execute;
    }

    public CommandDefinition(string id, string title, Action execute)
        : this(id, title, Wrap(execute))
    {
    }

    public string Id { get; }
    public string Title { get; }
    public Func<Task> Execute { get; }
    public Func<bool>? CanExecute { get; init; }
    public string? Menu { get; init; }
    public string? Group { get; init; }
    public int Order { get; init; }
    public string? Gesture { get; init; }
    public bool BindGesture { get; init; } = true;
    public string? ToolbarText { get; init; }
    public string? ToolbarMenu { get; init; }
    public string? Icon { get; init; }

    private static Func<Task> Wrap(Action execute)
    {
        ArgumentNullException.ThrowIfNull(execute);
        // The action runs synchronously when the delegate is invoked, so an exception it throws
        // comes from the call itself rather than from a faulted task.
        return () =>
        {
            execute();
            return Task.CompletedTask;
        };
    }
}
