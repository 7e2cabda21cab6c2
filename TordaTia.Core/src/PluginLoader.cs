using System.Reflection;
using System.Runtime.Loader;
using System.Text.Json;
using TordaTia.Sdk;

namespace TordaTia.Core;

/// <summary>
/// Scans plugin directories and loads each plugin into its own
/// <see cref="AssemblyLoadContext"/> so plugins can ship their own copies
/// of dependencies without conflicting with the host or each other.
/// </summary>
public sealed class PluginLoader
{
    /// <summary>Plugin ids the policy's allow-list refused to load.</summary>
    public List<string> NotAllowed { get; } = [];

    /// <summary>
    /// Discovers plugins under the given search directories.
    /// Each immediate subdirectory containing a valid <c>plugin.json</c> is
    /// treated as one plugin. Must be called before the host loads any
    /// bundled assembly (load contexts favour whatever loaded first).
    /// </summary>
    /// <param name="allowedIds">The managed policy's allow-list — loads if and only if
    /// empty or containing the id. Null when there is no policy. Only the manifest's
    /// <c>id</c> is read for this: a refused plugin's assembly is never loaded or executed.</param>
    public IReadOnlyList<LoadedPlugin> Discover(IEnumerable<string> searchPaths, IReadOnlyCollection<string> disabledIds, IReadOnlyCollection<string>? safeModeRoots = null, Version? sdkVersion = null, IReadOnlyCollection<string>? allowedIds = null)
    {
        var results = new List<LoadedPlugin>();
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);   // first occurrence of an id wins

        foreach (var root in searchPaths.Where(Directory.Exists))
        {
            // Both paths are made absolute, stripped of a trailing separator and compared
            // case-insensitively, so "plugins" and "plugins/" count as the same root.
            var safeMode = safeModeRoots is not null &&
                           safeModeRoots.Any(r => string.Equals(Path.GetFullPath(r).TrimEnd(Path.DirectorySeparatorChar), Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase));
            // Sorting makes "first occurrence wins" independent of the order the file system lists
            // folders in, so "A" is always chosen over "b" when both declare the same id.
            foreach (var directory in Directory.EnumerateDirectories(root).Order(StringComparer.OrdinalIgnoreCase))
            {
                if (allowedIds is not null)
                {
                    // A null id means there is no plugin.json, so the folder falls through to
                    // Open, which skips it. An unreadable manifest yields the folder name, which
                    // is then matched against the allow-list instead.
                    var id = ManifestId(directory);
                    if (id is not null && !allowedIds.Contains(id, StringComparer.OrdinalIgnoreCase))
                    {
                        // Refused plugins never reach Open, so they claim no id and nothing from
                        // their folder is loaded.
                        NotAllowed.Add(id);
                        continue;
                    }
                }
                var plugin = Open(directory, disabledIds, safeMode, taken, sdkVersion);
                if (plugin is not null) results.Add(plugin);
            }
        }
        return results;
    }

    private static string? ManifestId(string directory)
    {
        var path = Path.Combine(directory, "plugin.json");
        if (!File.Exists(path)) return null;
        try { return PluginManifests.Parse(File.ReadAllText(path)).Id; }
        catch (Exception ex) when (ex is JsonException or IOException) { return Path.GetFileName(directory); }
    }

    /// <summary>Opens one plugin directory: reads its manifest and decides
    /// disabled / safe-mode / load. Public so tests can drive a single plugin.</summary>
    public static LoadedPlugin? Open(string directory, IReadOnlyCollection<string> disabledIds, bool safeMode, ISet<string> takenIds, Version? sdkVersion = null)
    {
        var manifestPath = Path.Combine(directory, "plugin.json");
        if (!File.Exists(manifestPath)) return null;   // not a plugin directory

        PluginManifest manifest;
        try
        {
            manifest = PluginManifests.Parse(File.ReadAllText(manifestPath));
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            var name = Path.GetFileName(directory);
            return LoadedPlugin.Failed(new PluginManifest { Id = name, Name = name, Assembly = "" }, directory, $"Invalid plugin.json: {ex.Message}");
        }

        // The id is claimed before the version, disabled and safe-mode checks, so a refused or
        // disabled plugin still blocks a later folder with the same id. A plugin with an
        // unreadable manifest never claims an id.
        if (!takenIds.Add(manifest.Id))
            return LoadedPlugin.Failed(manifest, directory, $"Another plugin with id '{manifest.Id}' was already loaded.");

        var incompatible = PluginVersion.Incompatibility(manifest.MinSdkVersion, sdkVersion ?? SdkInfo.Version);
        if (incompatible is not null)
            return LoadedPlugin.Failed(manifest, directory, incompatible);

        var built = PluginVersion.BuildIncompatibility(BuiltAgainst(Path.Combine(directory, manifest.Assembly)), sdkVersion ?? SdkInfo.Version);
        if (built is not null)
            return LoadedPlugin.Failed(manifest, directory, built);

        if (disabledIds.Contains(manifest.Id, StringComparer.OrdinalIgnoreCase))
            return new LoadedPlugin(manifest, directory, PluginState.Disabled);

        if (safeMode)
            return new LoadedPlugin(manifest, directory, PluginState.SafeMode);

        // Load always replaces this placeholder state by calling either MarkLoaded or MarkFailed.
        var plugin = new LoadedPlugin(manifest, directory, PluginState.Disabled);
        Load(plugin);
        return plugin;
    }

    private static Version? BuiltAgainst(string assembly)
    {
        if (!File.Exists(assembly)) return null;
        try
        {
            using var fs = File.OpenRead(assembly);
            return PluginVersion.BuiltAgainst(fs);
        }
        catch (Exception ex) when (ex is IOException or BadImageFormatException or UnauthorizedAccessException) { return null; }   // Load() reports the real failure
    }

    /// <summary>Loads the plugin's assembly into its own context and creates its
    /// single <see cref="IPlugin"/> implementation; failures mark the plugin failed.</summary>
    public static void Load(LoadedPlugin plugin)
    {
        PluginLoadContext? context = null;
        try
        {
            var assemblyPath = Path.Combine(plugin.Directory, plugin.Manifest.Assembly);
            if (!File.Exists(assemblyPath))
                throw new FileNotFoundException($"Plugin assembly '{plugin.Manifest.Assembly}' was not found.", assemblyPath);

            context = new PluginLoadContext(assemblyPath);
            var assembly = context.LoadPluginAssembly(assemblyPath);

            var pluginTypes = assembly.GetExportedTypes()
                .Where(t => t is { IsClass: true, IsAbstract: false } && typeof(IPlugin).IsAssignableFrom(t))
                .ToList();
            // Finding zero implementations fails, and so does finding more than one.
            if (pluginTypes.Count != 1)
                throw new InvalidOperationException(
                    $"'{plugin.Manifest.Assembly}' must export exactly one public IPlugin implementation (found {pluginTypes.Count}).");

            plugin.MarkLoaded((IPlugin)Activator.CreateInstance(pluginTypes[0])!, context);
        }
        catch (Exception ex)
        {
            // Context is still null when the assembly file was missing, so there is nothing to
            // unload.
            context?.Unload();
            plugin.MarkFailed(ex.Message);
        }
    }
}

/// <summary>
/// Isolated load context for one plugin. Dependencies the host also ships
/// resolve to the host copy (shared `TordaTia.Sdk` types flow across contexts),
/// except those listed in <see cref="PrivateWhenShipped"/>; everything else is
/// resolved from the plugin directory.
/// </summary>
internal sealed partial class PluginLoadContext : AssemblyLoadContext
{
    private readonly AssemblyDependencyResolver _resolver;
    /// <summary>
    /// Dependencies a plugin keeps private when it ships them itself, even though
    /// the host happens to ship a copy. Every other dependency keeps sharing.
    /// </summary>
    internal static readonly HashSet<string> PrivateWhenShipped = new(StringComparer.OrdinalIgnoreCase)
    {
        "Newtonsoft.Json",
    };

    public Assembly LoadPluginAssembly(string path)
    {
        // The bytes are read into memory, so the loaded assembly keeps no handle on the file.
        using var stream = new MemoryStream(File.ReadAllBytes(path));
        // A matching .pdb is optional and only supplies debug symbols.
        var pdbPath = Path.ChangeExtension(path, ".pdb");
        using MemoryStream? pdb = File.Exists(pdbPath) ? new MemoryStream(File.ReadAllBytes(pdbPath)) : null;
        return LoadFromStream(stream, pdb);
    }

    protected override Assembly? Load(AssemblyName assemblyName)
    {
        var path = _resolver.ResolveAssemblyToPath(assemblyName);
        // Shared when the host ships the assembly, unless the plugin ships its own
        // copy of one that is listed as private.
        if (File.Exists(Path.Combine(AppContext.BaseDirectory, assemblyName.Name + ".dll")))
        {
            if (path is null || !PrivateWhenShipped.Contains(assemblyName.Name ?? ""))
                return null;
        }
        // If the host doesn't ship the assembly and the plugin can't resolve it, the default
        // context is tried.
        return path is not null ? LoadPluginAssembly(path) : null;
    }

    protected override IntPtr LoadUnmanagedDll(string unmanagedDllName)
    {
        var path = _resolver.ResolveUnmanagedDllToPath(unmanagedDllName);
        // IntPtr.Zero falls back to the default native library probing.
        return path is not null ? LoadUnmanagedDllFromPath(path) : IntPtr.Zero;
    }
}
