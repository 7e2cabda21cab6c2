using System.Runtime.Loader;

namespace TordaTia.Core;

internal sealed partial class PluginLoadContext
{
    /// <summary>
    /// Resolves the plugin's dependencies from its own <c>.deps.json</c> and folder. Collectible, so that
    /// <see cref="LoadedPlugin.Unload"/> can let the plugin's code go.
    /// </summary>
    public PluginLoadContext(string path) : base(Path.GetFileNameWithoutExtension(path), isCollectible: true)
    {
        _resolver = new AssemblyDependencyResolver(path);
    }
}
