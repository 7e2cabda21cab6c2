using TordaTia.Sdk;

namespace TordaTia.Plugin.Ai;

/// <summary>
/// A kind of agent this plugin brings itself. Its sessions get the plugin's own <see cref="WorkspaceTools"/>, and a
/// key that may be absent; the SDK's form of <see cref="IAgentKind.StartSession"/> is bridged to it.
/// </summary>
internal interface IBuiltInAgentKind : IAgentKind
{
    /// <summary>Starts a conversation with <paramref name="agent"/>, its key (null when none is kept) and the tools.</summary>
    IChatSession StartSession(RegisteredAgent agent, string? apiKey, WorkspaceTools tools);

    IChatSession IAgentKind.StartSession(RegisteredAgent agent, string apiKey, IAgentTools tools)
        => StartSession(agent, apiKey, (WorkspaceTools)tools);

    /// <summary>A kind whose models are only known once asked for offers none of its own.</summary>
    IReadOnlyList<AgentModel> IAgentKind.Models => [];
}
