using Avalonia.Controls;

namespace TordaTia.Sdk;

/// <summary>
/// A thing that can host an agent: a type of provider or CLI, Claude, Google AI Studio,
/// a local model, a sandboxed runtime. Other projects supply their own through
/// <see cref="IAgentRegistry"/>.
/// </summary>
public interface IAgentKind
{
    /// <summary>Stable identifier, saved with each agent of this kind. Never changes.</summary>
    string Id { get; }

    /// <summary>What the menu and the new-agent window call it.</summary>
    string Name { get; }

    /// <summary>First word of <see cref="Name"/>: the agent's name when none is given.</summary>
    string DefaultName => Name.Split(' ')[0];

    /// <summary>One sentence describing the kind.</summary>
    string Description { get; }

    /// <summary>Labels the key box, which names this provider's key(s) rather than a generic one.</summary>
    string KeyLabel => "API _key:";

    /// <summary>
    /// The models to offer. List the recommended model first.
    /// </summary>
    IReadOnlyList<AgentModel> Models { get; }

    /// <summary>
    /// The models an account can actually run, loaded for <paramref name="setup"/>.
    /// Returning null keeps <see cref="Models"/>.
    /// </summary>
    Task<IReadOnlyList<AgentModel>?> LoadModelsAsync(AgentSetup setup, CancellationToken cancellationToken) => Task.FromResult<IReadOnlyList<AgentModel>?>(null);

    /// <summary>
    /// Whether this provider or CLI needs a key.
    /// </summary>
    bool NeedsApiKey { get; }

    /// <summary>
    /// Only when <see cref="NeedsApiKey"/>. The key can be skipped, because a sign-in or the environment can
    /// authenticate instead (<c>claude login</c>). <see cref="KeyLabel"/> names it.
    /// </summary>
    bool TakesOptionalKey => false;

    /// <summary>Inline help for an optional key.</summary>
    string OptionalKeyTip => "Optional: used instead of a sign-in when given";

    /// <summary>
    /// A per-kind screen in place of the plain key box, fed the same <see cref="AgentSetup"/> the plain key box would be.
    /// Null keeps that box.
    /// </summary>
    Control? CreateSetup(AgentSetup setup) => null;

    /// <summary>
    /// Whether the new-agent window includes an effort field for this kind.
    /// </summary>
    bool HasEffort => true;

    /// <summary>
    /// A warning shown with the kind, such as a requirement about the machine; null for none.
    /// </summary>
    string? Caveat => null;

    /// <summary>Whether the model is worth specifying: false when the kind ignores the model sent.</summary>
    bool TypesModel => false;

    /// <summary>
    /// Only when <see cref="TypesModel"/>: why <paramref name="setup"/> cannot be used by
    /// this kind, or null when it can.
    /// </summary>
    string? Problem(AgentSetup setup) => null;

    /// <summary>Starts a session running this kind's program for <paramref name="agent"/>.</summary>
    IChatSession StartSession(RegisteredAgent agent, string apiKey, IAgentTools tools);
}
