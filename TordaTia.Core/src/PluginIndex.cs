using System.Collections.Generic;
using System.IO.Compression;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;
using System.Text.Json;
using TordaTia.Sdk;

namespace TordaTia.Core;

/// <summary>
/// Loaded is position zero, so it is the default value.
/// </summary>
public enum PluginState
{
    Loaded,
    Disabled,
    Failed,
    SafeMode,
}

/// <summary>
/// Numbered by position; reordering changes stored numbers.
/// </summary>
public enum PendingKind
{
    Install,
    Remove,
}

/// <summary>A plugin change that waits for the plugin's code to be unloaded (at the latest, the next start).</summary>
public sealed record PendingChange(PendingKind Kind, string Version);

/// <summary>
/// The user's plugins folder: one folder per installed plugin, and under <c>.pending</c> the versions
/// waiting to replace them (<c>.pending/&lt;id&gt;/</c>) and the removals waiting to happen
/// (<c>.pending/&lt;id&gt;.remove</c>). A change is staged first and applied once nothing runs the old code.
/// </summary>
public sealed class PluginIndex
{
    public PluginIndex(string root)
    {
        Root = root;
    }

    /// <summary>The user's plugins folder.</summary>
    public string Root { get; }

    private string PendingRoot => Path.Combine(Root, ".pending");

    private string StagedDirectory(string id) => Path.Combine(PendingRoot, id);

    private string RemovalMarker(string id) => Path.Combine(PendingRoot, id + ".remove");

    /// <summary>The folder the installed copy of a plugin lives in, or null when it isn't installed here.</summary>
    public string? InstalledDirectory(string id)
    {
        if (!Directory.Exists(Root)) return null;
        foreach (var directory in Directory.EnumerateDirectories(Root))
        {
            if (Path.GetFileName(directory).StartsWith('.')) continue;
            if (string.Equals(ManifestOf(directory)?.Id, id, StringComparison.OrdinalIgnoreCase))
                return directory;
        }
        return null;
    }

    /// <summary>What waits to happen to a plugin, or null.</summary>
    public PendingChange? PendingFor(string id)
    {
        if (File.Exists(RemovalMarker(id)))
            return new PendingChange(PendingKind.Remove,
                InstalledDirectory(id) is { } installed ? ManifestOf(installed)?.Version ?? "" : "");
        return ManifestOf(StagedDirectory(id)) is { } staged ? new PendingChange(PendingKind.Install, staged.Version) : null;
    }

    /// <summary>
    /// Stages a plugin package (a zip with its plugin.json at the top, or in its one top folder) to be
    /// installed; returns its manifest. Throws <see cref="InvalidDataException"/> for a package that isn't one.
    /// </summary>
    public PluginManifest StagePackage(string package)
    {
        var unpacked = Path.Combine(PendingRoot, ".unpack-" + Guid.NewGuid().ToString("N"));
        try
        {
            try
            {
                ZipFile.ExtractToDirectory(package, unpacked);
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
            {
                throw new InvalidDataException($"{Path.GetFileName(package)} isn't a plugin package: {ex.Message}", ex);
            }
            var top = File.Exists(Path.Combine(unpacked, "plugin.json"))
                ? unpacked
                : Directory.GetDirectories(unpacked) is [var single] && File.Exists(Path.Combine(single, "plugin.json"))
                    ? single
                    : throw new InvalidDataException($"{Path.GetFileName(package)} has no plugin.json, so it isn't a plugin package.");
            var manifest = ManifestOf(top)
                ?? throw new InvalidDataException($"The plugin.json in {Path.GetFileName(package)} can't be read.");
            if (manifest.Id.Length == 0 || manifest.Id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || manifest.Id.StartsWith('.'))
                throw new InvalidDataException($"'{manifest.Id}' isn't a usable plugin id.");
            CancelPending(manifest.Id);
            Directory.Move(top, StagedDirectory(manifest.Id));
            return manifest;
        }
        finally
        {
            if (Directory.Exists(unpacked)) Directory.Delete(unpacked, true);
        }
    }

    /// <summary>Stages the removal of an installed plugin.</summary>
    public void StageRemoval(string id)
    {
        CancelPending(id);
        Directory.CreateDirectory(PendingRoot);
        File.WriteAllText(RemovalMarker(id), "");
    }

    /// <summary>Drops what waits for a plugin.</summary>
    public void CancelPending(string id)
    {
        if (Directory.Exists(StagedDirectory(id))) Directory.Delete(StagedDirectory(id), true);
        if (File.Exists(RemovalMarker(id))) File.Delete(RemovalMarker(id));
    }

    /// <summary>
    /// Applies what waits, for one plugin or (null) for all of them, and says what was done. A change that
    /// can't be applied yet (its files are in use) stays pending for the next start.
    /// </summary>
    public IReadOnlyList<string> ApplyPending(string? id)
    {
        var notes = new List<string>();
        if (!Directory.Exists(PendingRoot)) return notes;
        var ids = id is not null
            ? [id]
            : Directory.EnumerateFileSystemEntries(PendingRoot)
                .Select(Path.GetFileName).OfType<string>()
                .Where(name => !name.StartsWith('.'))
                .Select(name => name.EndsWith(".remove", StringComparison.Ordinal) ? name[..^".remove".Length] : name)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        foreach (var pluginId in ids)
        {
            var pending = PendingFor(pluginId);
            if (pending is null) continue;
            try
            {
                if (InstalledDirectory(pluginId) is { } installed)
                    Directory.Delete(installed, true);
                if (pending.Kind == PendingKind.Remove)
                {
                    File.Delete(RemovalMarker(pluginId));
                    notes.Add($"Plugin {pluginId} was uninstalled");
                }
                else
                {
                    Directory.Move(StagedDirectory(pluginId), Path.Combine(Root, pluginId));
                    notes.Add($"Plugin {pluginId} {pending.Version} was installed");
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                notes.Add($"Plugin {pluginId}: the change couldn't be applied yet ({ex.Message}); it's tried again at the next start");
            }
        }
        return notes;
    }

    private static PluginManifest? ManifestOf(string directory)
    {
        var path = Path.Combine(directory, "plugin.json");
        if (!File.Exists(path)) return null;
        try { return PluginManifests.Parse(File.ReadAllText(path)); }
        catch (Exception ex) when (ex is JsonException or IOException) { return null; }
    }
}
