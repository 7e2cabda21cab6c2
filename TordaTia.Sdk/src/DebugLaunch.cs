/*
 * Pairs an adapter with its id and JSON arguments; Request defaults to "launch".
 */
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace TordaTia.Sdk;

public sealed record DebugLaunch(DebugAdapter Adapter, string AdapterId, JsonObject Arguments)
{
    public string Request { get; init; } = "launch";
    public string? Name { get; init; }
    public Func<Task>? Ended { get; init; }
}
