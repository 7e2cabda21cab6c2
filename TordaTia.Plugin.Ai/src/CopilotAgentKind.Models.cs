using TordaTia.Sdk;

namespace TordaTia.Plugin.Ai;

internal sealed partial class CopilotAgentKind
{
    /// <summary>Copilot's own choice of model, heading every list of its models.</summary>
    public static AgentModel DefaultModel { get; }

    /// <summary>The models offered before Copilot is asked for its own list; set by the constructor.</summary>
    public IReadOnlyList<AgentModel> Models { get; }
}
