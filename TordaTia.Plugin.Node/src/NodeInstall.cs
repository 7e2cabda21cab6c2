using System.Text.Json;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Node;

/// <summary>A Node.js the plugin could use, by its path and what it is.</summary>
internal sealed record NodeInstall(string Path, string Version, string Source)
{
    /// <summary>
    /// This is the chooser's label, for example "Node 20.11.1 (PATH)".
    /// </summary>
    public string Label => $"Node {Version} ({Source})";
}
