namespace TordaTia.Sdk;

/// <summary>
/// The app's agent kinds, which other projects register into. Registering is all a kind needs:
/// every window gets it from there, nothing listing kinds to change.
/// </summary>
public interface IAgentRegistry
{
    /// <summary>
    /// Registering raises KindsChanged, so windows already open can pick up a kind added after they
    /// were built.
    /// </summary>
    void Register(IAgentKind kind);
    IReadOnlyList<IAgentKind> Kinds { get; }
    /// <summary>Fires after <see cref="Register"/> adds a kind.</summary>
    event EventHandler KindsChanged;

    /// <summary>The heading a kind is listed under in the new-agent window.
    /// Null lists it under no heading at all.</summary>
    string? Source(IAgentKind kind) => null;
}

/// <summary>A registry with nothing in it, the default for a project with no agents of its own.</summary>
public sealed class NoAgents : IAgentRegistry
{
    /// <summary>The shared instance, for when no agents are provided.</summary>
    public static NoAgents Instance { get; } = new();
    /// <summary>
    /// Registering is ignored, so Kinds stays empty and Source keeps the interface default of null.
    /// </summary>
    public void Register(IAgentKind kind) { }
    public IReadOnlyList<IAgentKind> Kinds => Array.Empty<IAgentKind>();
    /// <summary>
    /// Handlers are never stored, so subscribing is harmless and the event never fires.
    /// </summary>
    public event EventHandler? KindsChanged { add { } remove { } }
}
