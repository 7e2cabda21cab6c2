using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace TordaTia.Sdk;

/// <summary>
/// A solution member — a project, or a solution folder grouping. Folders nest (<c>.sln</c>
/// NestedProjects, <c>.slnx</c> folder paths).
/// </summary>
public abstract record SolutionEntry(string Name);

public sealed record SolutionProjectEntry(string Name, string Path) : SolutionEntry(Name);
public sealed record SolutionFolderEntry(string Name, List<SolutionEntry> Children) : SolutionEntry(Name);
public sealed record SolutionItemEntry(string Name, string Path) : SolutionEntry(Name);

/// <summary>
/// Reads solutions in both formats. <c>.sln</c> (classic) gets the folder structure from the
/// NestedProjects global map; <c>.slnx</c> (the newer XML format) names its folders by path
/// in <c>&lt;Folder&gt;</c> elements.
/// </summary>
public static partial class SolutionFile
{
    /// <summary>
    /// The solution last chosen for a folder, so later lookups in that folder resolve to it
    /// rather than to whichever solution sorts first.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> Preferred =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Keyed by the solution's own directory, which has no trailing separator, so it matches the
    /// trimmed folder path that Find looks up.
    /// </summary>
    public static void Prefer(string solution)
    {
        var full = Path.GetFullPath(solution);
        Preferred[Path.GetDirectoryName(full)!] = full;
    }

    /// <summary>
    /// Project type id that marks a solution folder in a .sln. It is written without braces because
    /// the ProjectLine pattern strips them, and it is compared case-insensitively.
    /// </summary>
    private const string SolutionFolderType = "2150E333-8FDC-42A3-9474-1A3956D46DE8";

    /// <summary>
    /// Whether this path is a solution file of either format.
    /// </summary>
    public static bool IsSolution(string path) =>
        path.EndsWith(".slnx", StringComparison.OrdinalIgnoreCase)
     || path.EndsWith(".sln", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The solution a project/folder rolls up to: .slnx wins when both formats are present,
    /// alphabetical otherwise (deterministic either way).
    /// </summary>
    public static string? Find(string folder)
    {
        // An unreadable or missing folder yields null instead of throwing.
        try
        {
            // The solution last preferred for this folder, if it still exists.
            if (Preferred.TryGetValue(Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), out var preferred)
                && File.Exists(preferred)) return preferred;

            var candidates = Directory.EnumerateFiles(folder).Where(IsSolution).ToList();
            // .slnx sorts before .sln, then by name. For example, {b.sln, a.sln, z.slnx} gives
            // z.slnx.
            return candidates.OrderBy(f => f.EndsWith(".slnx", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                .ThenBy(f => f, StringComparer.OrdinalIgnoreCase).FirstOrDefault();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Buildable project members, walking through folders.</summary>
    public static IEnumerable<SolutionProjectEntry> Projects(IEnumerable<SolutionEntry> entries) =>
        entries.SelectMany(e => e switch
        {
            SolutionFolderEntry f => Projects(f.Children),
            SolutionProjectEntry p => [p],
            _ => [],
        });

    /// <summary>Parses either solution format.</summary>
    public static List<SolutionEntry> Read(string path)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
        var text = File.ReadAllText(path);
        return path.EndsWith(".slnx", StringComparison.OrdinalIgnoreCase)
            ? ParseSlnx(text, directory)
            : ParseSln(text, directory);
    }

    /// <summary>
    /// .slnx: plain XML, folders are <c>&lt;Folder&gt;</c> elements, projects are
    /// <c>&lt;Project&gt;</c>, loose items are <c>&lt;File&gt;</c>.
    /// </summary>
    public static List<SolutionEntry> ParseSlnx(string xml, string directory)
    {
        var root = new List<SolutionEntry>();
        // Keyed by the full slash-joined path, ignoring case, so "App/Core" and "app/core" share
        // one entry.
        var folders = new Dictionary<string, SolutionFolderEntry>(StringComparer.OrdinalIgnoreCase);

        // `App/Core` → a nested folder entry, created on first sight.
        List<SolutionEntry> FolderAt(string name)
        {
            // "/App/Core/" splits to [App, Core]. An empty or missing Name gives no parts, so that
            // folder's contents land at the root.
            var parts = name.Split('/', StringSplitOptions.RemoveEmptyEntries);
            var current = root;
            var key = "";
            foreach (var part in parts)
            {
                // The key carries its ancestors, so "/App/Core" and "/Lib/Core" stay separate
                // folders.
                key += "/" + part;
                if (!folders.TryGetValue(key, out var folder))
                {
                    folder = new SolutionFolderEntry(part, []);
                    folders[key] = folder;
                    current.Add(folder);
                }
                current = folder.Children;
            }
            return current;
        }

        void AddContents(XElement container, List<SolutionEntry> target)
        {
            foreach (var element in container.Elements())
            {
                // A Project or File element without a Path attribute is skipped.
                var path = (string?)element.Attribute("Path");
                switch (element.Name.LocalName)
                {
                    case "Project":
                        if (path is null) break;
                        var resolved = Resolve(directory, path);
                        target.Add(new SolutionProjectEntry(Path.GetFileNameWithoutExtension(resolved), resolved));
                        break;
                    case "File":
                        // Solution-level items (global.json, .github/workflows/...).
                        if (path is not null)
                        {
                            var itemPath = Resolve(directory, path);
                            target.Add(new SolutionItemEntry(Path.GetFileName(itemPath), itemPath));
                        }
                        break;
                }
            }
        }

        var rootElement = XDocument.Parse(xml).Root!;
        // Folders are added before the root-level projects and files, so they list first.
        // AddContents ignores Folder elements, so the root pass adds only Project and File
        // elements.
        foreach (var folder in rootElement.Elements("Folder"))
            AddContents(folder, FolderAt((string?)folder.Attribute("Name") ?? ""));
        AddContents(rootElement, root);
        return root;
    }

    /// <summary>Classic .sln. Folders are SolutionFolder projects parented via NestedProjects.</summary>
    public static List<SolutionEntry> ParseSln(string text, string directory)
    {
        var byId = new Dictionary<string, SolutionEntry>(StringComparer.OrdinalIgnoreCase);
        var order = new List<string>();                                // declaration order, for the final listing
        var parent = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // The folder whose Project block is still open. Item lines inside that block attach to it.
        SolutionFolderEntry? openFolder = null;
        var inNested = false;

        // Trim also strips the '\r' left by CRLF line endings.
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            var project = ProjectLine().Match(line);
            if (project.Success)
            {
                var id = project.Groups["id"].Value;
                var name = project.Groups["name"].Value;
                if (project.Groups["type"].Value.Equals(SolutionFolderType, StringComparison.OrdinalIgnoreCase))
                {
                    byId[id] = openFolder = new SolutionFolderEntry(name, []);
                }
                else
                {
                    // Items inside a non-folder project's sections are never attached to a folder.
                    openFolder = null;
                    var path = project.Groups["path"].Value;
                    // Not buildable: entries without an extension, or URL-like paths.
                    if (!Path.HasExtension(path) || path.Contains("://", StringComparison.Ordinal)) continue;
                    byId[id] = new SolutionProjectEntry(name, Resolve(directory, path));
                }
                order.Add(id);
                continue;
            }

            // "EndProjectSection" also starts with "EndProject", so it must be excluded, or the
            // folder would close too early.
            if (line.StartsWith("EndProject", StringComparison.Ordinal)
                && !line.StartsWith("EndProjectSection", StringComparison.Ordinal))
                openFolder = null;
            else if (openFolder is not null
                     && !line.StartsWith("ProjectSection", StringComparison.Ordinal)
                     && !line.StartsWith("EndProjectSection", StringComparison.Ordinal)
                     && SolutionItem().Match(line) is { Success: true } item)
            {
                // Loose items directly under the solution folder (global.json, README, ...).
                var resolved = Resolve(directory, item.Groups["path"].Value);
                // Loose items are added while parsing and nested members only afterwards, so a
                // folder lists its items before its child projects and folders.
                openFolder.Children.Add(new SolutionItemEntry(Path.GetFileName(resolved), resolved));
            }
            else if (line.StartsWith("GlobalSection(NestedProjects)", StringComparison.Ordinal))
                inNested = true;
            else if (line.StartsWith("EndGlobalSection", StringComparison.Ordinal))
                inNested = false;
            else if (inNested && Nested().Match(line) is { Success: true } n)
                parent[n.Groups["child"].Value] = n.Groups["parent"].Value;
        }

        var root = new List<SolutionEntry>();
        foreach (var id in order)
        {
            if (!byId.TryGetValue(id, out var entry)) continue;
            // Entries are shared references, so nesting works at any depth and regardless of
            // declaration order. An unknown or non-folder parent leaves the entry at the root.
            if (parent.TryGetValue(id, out var owner) && byId.GetValueOrDefault(owner) is SolutionFolderEntry folder)
                folder.Children.Add(entry);
            else
                root.Add(entry);
        }
        return root;
    }

    // ── Configurations ────────────────────────────────────────────────────
    // The product of solution build types and platforms, collapsed to build types alone
    // when the platform dimension is trivial.

    public static List<string> ReadConfigurations(string path)
    {
        var text = File.ReadAllText(path);
        return path.EndsWith(".slnx", StringComparison.OrdinalIgnoreCase)
            ? SlnxConfigurations(text) : SlnConfigurations(text);
    }

    public static List<string> SlnxConfigurations(string xml)
    {
        var configurations = XDocument.Parse(xml).Root!.Element("Configurations");
        var types = configurations?.Elements("BuildType").Select(e => (string?)e.Attribute("Name")).OfType<string>().ToList()
            ?? new List<string>();
        var platforms = configurations?.Elements("Platform").Select(e => (string?)e.Attribute("Name")).OfType<string>().ToList()
            ?? new List<string>();
        // With no BuildType declared, Debug and Release are assumed.
        if (types.Count == 0) types = ["Debug", "Release"];
        return Combine(types, platforms);
    }

    /// <summary>Classic .sln: the SolutionConfigurationPlatforms global section.</summary>
    public static List<string> SlnConfigurations(string text)
    {
        var pairs = new List<(string Type, string Platform)>();
        var inSection = false;
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.StartsWith("GlobalSection(SolutionConfigurationPlatforms)", StringComparison.Ordinal))
                inSection = true;
            else if (line.StartsWith("EndGlobalSection", StringComparison.Ordinal))
                inSection = false;
            else if (inSection)
            {
                // "Debug|Any CPU = Debug|Any CPU" gives the left side "Debug|Any CPU", which
                // becomes the pair ("Debug", "Any CPU").
                var left = line.Split('=')[0].Trim();
                var parts = left.Split('|');
                // Lines without exactly one '|' are ignored.
                if (parts.Length == 2) pairs.Add((parts[0].Trim(), parts[1].Trim()));
            }
        }
        if (pairs.Count == 0) return ["Debug", "Release"];

        // AnyCPU-only: collapse to the build-type axis.
        var anyCpuOnly = pairs.All(p => IsAnyCpu(p.Platform));
        // Order follows first appearance. For example, {Debug|Any CPU, Release|Any CPU} gives
        // [Debug, Release]. Adding Debug|x64 keeps every entry as "Type|Platform", with the
        // platform written as in the file.
        return pairs.Select(p => anyCpuOnly ? p.Type : p.Type + "|" + p.Platform).Distinct().ToList();
    }

    /// <summary>Cross product, dropping the trivial dimensions (one AnyCPU, or none at all).</summary>
    private static List<string> Combine(List<string> types, List<string> platforms) =>
        platforms.Count == 0 || platforms.All(IsAnyCpu) ? types
        : types.SelectMany(t => platforms.Select(p => t + "|" + p)).ToList();

    /// <summary>
    /// Spaces are removed, so both "Any CPU" and "AnyCPU" match.
    /// </summary>
    private static bool IsAnyCpu(string platform) =>
        platform.Replace(" ", "").Equals("AnyCPU", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Backslashes from solution files are converted, so the paths resolve on Unix. GetFullPath
    /// collapses "..", and a rooted path replaces the directory.
    /// </summary>
    private static string Resolve(string directory, string relative)
        => Path.GetFullPath(Path.Combine(directory, relative.Replace('\\', Path.DirectorySeparatorChar)));

    /// <summary>
    /// Captures type, name, path and id. The braces around type and id stay outside the groups.
    /// </summary>
    [GeneratedRegex(@"^Project\(""\{(?<type>[^}]+)\}""\)\s*=\s*""(?<name>[^""]*)"",\s*""(?<path>[^""]*)"",\s*""\{(?<id>[^}]+)\}""\s*$")]
    private static partial Regex ProjectLine();

    /// <summary>Loose solution-folder items: `path = path`.</summary>
    [GeneratedRegex(@"^(?<path>[^=]+?)\s*=\s*(?<same>.+)$")]
    private static partial Regex SolutionItem();

    /// <summary>
    /// Child and parent ids are captured without their braces, in the same form as the ids from
    /// ProjectLine.
    /// </summary>
    [GeneratedRegex(@"^\{(?<child>[^}]+)\}\s*=\s*\{(?<parent>[^}]+)\}$")]
    private static partial Regex Nested();
}
