namespace TordaTia.Plugin.Ai;

internal sealed partial class AcpChatSession
{
    /// <summary>The kind of agent this conversation is with: how its program is found and started.</summary>
    private AcpAgentKind Kind { get; }
}
