using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TordaTia.Plugin.Node;

/// <summary>
/// A parsed package.json - the manifest of an npm style package.
/// Immutable: parsed once per scan and shared across the plugin.
/// </summary>
internal sealed record NodePackage(string Path, string Name, string Version, IReadOnlyList<KeyValuePair<string, string>> Scripts, IReadOnlyList<NodeDependency> Dependencies, IReadOnlyList<string> Workspaces, string? Engine, string? PackageManager, string? Main)
{
    public const string FileName = "package.json";

    /// <summary>
    /// package.json allows comments and trailing commas, and plenty of real
    /// manifests carry both.
    /// </summary>
    private static readonly JsonDocumentOptions Lenient = new()
    {
        CommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true
    };

    /// <summary>
    /// This order is the order of Dependencies. Section is the manifest key stored on each
    /// dependency.
    /// </summary>
    public static readonly (string Section, string Label)[] DependencyKinds =
    [
        ("dependencies", "Dependencies"),
        ("devDependencies", "Dev Dependencies"),
        ("peerDependencies", "Peer Dependencies"),
        ("optionalDependencies", "Optional Dependencies")
    ];

    public string Directory => System.IO.Path.GetDirectoryName(Path)!;

    /// <summary>
    /// The script to run for a web task, or null when the package is not one.
    /// </summary>
    private static readonly HashSet<string> WebTools = new(StringComparer.Ordinal)
    {
        "@angular/core", "react", "vue", "svelte", "solid-js", "preact", "vite", "webpack",
        "next", "nuxt", "@sveltejs/kit", "parcel"
    };

    /// <summary>
    /// Requires a web tool in any dependency section, dev and peer included. "start" wins over
    /// "dev", and the result is null when neither script exists.
    /// </summary>
    public string? DevServerScript => Dependencies.Any(d => WebTools.Contains(d.Name))
        ? Scripts.Select(s => s.Key).FirstOrDefault(s => s == "start")
          ?? Scripts.Select(s => s.Key).FirstOrDefault(s => s == "dev")
        : null;

    /// <summary>
    /// Reads a package.json. Throws when it is not valid JSON.
    /// </summary>
    public static NodePackage Read(string path)
    {
        using var document = JsonDocument.Parse(File.ReadAllText(path), Lenient);
        var root = document.RootElement;

        // npm style workspaces are a list of globs under "workspaces";
        // yarn's can be nested under workspaces.packages
        var workspaces = new List<string>();
        if (root.TryGetProperty("workspaces", out var declared))
        {
            // Handles the object form {"packages": [...]}. An object without "packages" is not an
            // array, so it yields nothing.
            var globs = declared.ValueKind == JsonValueKind.Object && declared.TryGetProperty("packages", out var nested)
                ? nested
                : declared;
            if (globs.ValueKind == JsonValueKind.Array)
                workspaces.AddRange(globs.EnumerateArray()
                    .Where(w => w.ValueKind == JsonValueKind.String)
                    .Select(w => w.GetString()!));
        }
        // pnpm keeps its own file instead
        var pnpmFile = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(path)!, "pnpm-workspace.yaml");
        // pnpm-workspace.yaml is read only when package.json declared no workspaces.
        if (workspaces.Count == 0 && File.Exists(pnpmFile))
            workspaces.AddRange(ReadPnpmWorkspaces(File.ReadAllText(pnpmFile)));

        return new NodePackage(
            path,
            Element(root, "name"),
            Element(root, "version"),
            [.. Entries("scripts")],
            [.. DependencyKinds.SelectMany(kind => Entries(kind.Section)
                .Select(pair => new NodeDependency(pair.Key, pair.Value, kind.Section)))],
            workspaces,
            root.TryGetProperty("engines", out var engines) ? Element(engines, "node") : null,
            Element(root, "packageManager"),
            Element(root, "main"));

        IEnumerable<KeyValuePair<string, string>> Entries(string name)
        {
            // A missing section, a non-object section, or non-string values are skipped rather
            // than failing the read.
            return root.TryGetProperty(name, out var section) && section.ValueKind == JsonValueKind.Object
                ? section.EnumerateObject()
                    .Where(p => p.Value.ValueKind == JsonValueKind.String)
                    .Select(p => new KeyValuePair<string, string>(p.Name, p.Value.GetString()!))
                : [];
        }
    }

    /// <summary>
    /// Returns null for a non-object element, so an "engines" value that is not an object gives no
    /// engine.
    /// </summary>
    internal static string? Element(JsonElement element, string name)
    {
        return element.ValueKind == JsonValueKind.Object
               && element.TryGetProperty(name, out var value)
               && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
    }

    /// <summary>
    /// Reads the "packages" list from a pnpm-workspace.yaml. Lines starting
    /// with "- " under the packages key; comments and other keys are ignored.
    /// </summary>
    internal static List<string> ReadPnpmWorkspaces(string yaml)
    {
        var patterns = new List<string>();
        var inPackages = false;
        foreach (var raw in yaml.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            // Everything after the first '#' is dropped as a comment.
            var code = line.Split('#')[0].Trim();
            if (code.Length == 0)
                continue;
            // An unindented line that is not a list item starts a new top-level key. Only items
            // under "packages:" are collected, so items under any other key are skipped.
            if (!char.IsWhiteSpace(line[0]) && !code.StartsWith('-'))
            {
                inPackages = code.StartsWith("packages:", StringComparison.Ordinal);
                continue;
            }
            if (inPackages && code.StartsWith('-'))
                patterns.Add(code[1..].Trim().Trim('\'', '"'));
        }
        return patterns;
    }

    /// <summary>
    /// The workspace folders (this one included) the npm and yarn glob syntax
    /// resolves to: "*" is one path segment, "**" any number, a trailing "/" or
    /// no pattern at all is that folder.
    /// </summary>
    public List<string> WorkspaceFolders()
    {
        var folders = new List<string>();
        var excluded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pattern in Workspaces)
        {
            var negative = pattern.StartsWith('!');
            // A leading '!' marks an exclusion. Backslashes are normalised and outer slashes
            // trimmed, so "packages/" splits to ["packages"] and an empty pattern to [""].
            foreach (var folder in Expand(Directory, (negative ? pattern[1..] : pattern).Replace('\\', '/').Trim('/').Split('/'), 0)
                         .Where(folder => File.Exists(System.IO.Path.Combine(folder, FileName))))
            {
                if (negative)
                    excluded.Add(folder);
                else if (!folders.Contains(folder, StringComparer.OrdinalIgnoreCase))
                    folders.Add(folder);
            }
        }
        // Exclusions apply whatever their position in the list. The package's own folder is always
        // dropped, even when a pattern such as "." or "" resolves to it.
        return folders.Where(f => !excluded.Contains(f) && !string.Equals(f, Directory, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    private static IEnumerable<string> Expand(string folder, string[] segments, int index)
    {
        if (index == segments.Length)
            return [folder];
        var segment = segments[index];
        if (segment is "" or ".")
            return Expand(folder, segments, index + 1);
        // "**" is zero or more levels, so recurse both without it and deeper
        if (segment == "**")
            return Expand(folder, segments, index + 1)
                .Concat(Subfolders(folder)
                    .Where(f => System.IO.Path.GetFileName(f) != "node_modules")
                    .SelectMany(f => Expand(f, segments, index)));
        if (!segment.Contains('*') && !segment.Contains('?'))
        {
            var child = System.IO.Path.Combine(folder, segment);
            return System.IO.Directory.Exists(child) ? Expand(child, segments, index + 1) : [];
        }
        // Only '*' and '?' are wildcards, and neither crosses a '/'. For example, "pkg-*" becomes
        // ^pkg-.*$.
        var pattern = new Regex("^" + Regex.Escape(segment).Replace("\\*", ".*").Replace("\\?", ".") + "$",
            RegexOptions.IgnoreCase);
        return Subfolders(folder)
            .Where(f => System.IO.Path.GetFileName(f) != "node_modules" && pattern.IsMatch(System.IO.Path.GetFileName(f)))
            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
            .SelectMany(f => Expand(f, segments, index + 1));
    }

    private static IEnumerable<string> Subfolders(string folder)
    {
        try
        {
            return System.IO.Directory.GetDirectories(folder);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    /// <summary>
    /// The package manager a package is built with: the "packageManager" field
    /// when set ("pnpm@9.1.0"), otherwise the lockfile beside it. A lockfile is
    /// looked for at the package, its workspace folder and the root, since
    /// that is where the managers write theirs.
    /// </summary>
    public static string PackageManagerFor(NodePackage package, string? workspaceRoot)
    {
        if (!string.IsNullOrEmpty(package.PackageManager))
            return package.PackageManager.Split('@')[0];

        for (var folder = package.Directory; folder is not null; folder = System.IO.Path.GetDirectoryName(folder))
        {
            if (LockfileManager(folder) is { } manager)
                return manager;
            // Stops at the workspace root. With no root given, only the package's own folder is
            // searched. A root that is not an ancestor lets the walk run up to the drive root.
            if (workspaceRoot is null || string.Equals(folder.TrimEnd(System.IO.Path.DirectorySeparatorChar),
                    workspaceRoot.TrimEnd(System.IO.Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                break;
        }
        return "npm";
    }

    private static string? LockfileManager(string folder)
    {
        // Checked in this order, so a folder holding several lockfiles reports pnpm before yarn,
        // yarn before bun, and bun before npm.
        return Present("pnpm-lock.yaml") ? "pnpm"
            : Present("yarn.lock") ? "yarn"
            : Present("bun.lock") || Present("bun.lockb") ? "bun"
            : Present("package-lock.json") || Present("npm-shrinkwrap.json") ? "npm"
            : null;

        bool Present(string name) => File.Exists(System.IO.Path.Combine(folder, name));
    }

    /// <summary>
    /// The version a dependency resolved to from here up: this package's own
    /// node_modules, then its workspace root's. null when nothing is installed.
    /// </summary>
    public string? InstalledVersion(string dependency, string? workspaceRoot)
    {
        for (var folder = Directory; folder is not null; folder = System.IO.Path.GetDirectoryName(folder))
        {
            var manifest = System.IO.Path.Combine(folder, "node_modules", dependency, FileName);
            if (File.Exists(manifest))
            {
                try
                {
                    using var document = JsonDocument.Parse(File.ReadAllText(manifest), Lenient);
                    // A manifest with no "version" property gives null.
                    return document.RootElement.TryGetProperty("version", out var version) ? version.GetString() : null;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
                {
                    return null;
                }
            }
            // Same stopping rule as PackageManagerFor: only this folder when no root is given,
            // otherwise every folder up to and including the root.
            if (workspaceRoot is null || string.Equals(folder.TrimEnd(System.IO.Path.DirectorySeparatorChar),
                    workspaceRoot.TrimEnd(System.IO.Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                break;
        }
        return null;
    }
}
