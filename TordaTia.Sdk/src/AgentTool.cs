using System.Text.Json;

namespace TordaTia.Sdk;

/// <summary>
/// One capability the agent reaches for, described by plain parts rather than by any one tool-call format.
/// The API form is <see cref="InputSchema()"/>. <see cref="Changes"/> marks a tool that can change something.
/// </summary>
public sealed record AgentTool(string Name, string Description, IReadOnlyDictionary<string, object?> Properties, IReadOnlyList<string> Required)
{
    /// <summary>
    /// Set by initializer, not the constructor. InputSchema leaves it out, but record equality
    /// still compares it.
    /// </summary>
    public bool Changes { get; init; }
    /// <summary>Parameters as a JSON Schema object - what a chat model's tool list takes as its input.</summary>
    public string InputSchema() => JsonSerializer.Serialize(new Dictionary<string, object?>
    {
        ["type"] = "object",
        ["properties"] = Properties,
        ["required"] = Required,
    });
}
