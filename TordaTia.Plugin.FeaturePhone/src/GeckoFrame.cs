using System.Text.Json.Nodes;

namespace TordaTia.Plugin.FeaturePhone;

/// <summary>
/// One frame of a paused thread's stack: its actor, the function's name, the
/// source's URL when it's known, the 1-based line and column, and the
/// environment the legacy protocol sends along.
/// </summary>
internal sealed record GeckoFrame(string Actor, string Name, string? Url, int Line, int Column, JsonObject? Environment);
