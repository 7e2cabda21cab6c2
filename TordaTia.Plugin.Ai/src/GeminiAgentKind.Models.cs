using TordaTia.Sdk;

namespace TordaTia.Plugin.Ai;

internal sealed partial class GeminiAgentKind
{
    /// <summary>The models offered before Gemini is asked for its own list; set by the constructor.</summary>
    public IReadOnlyList<AgentModel> Models { get; }
}
