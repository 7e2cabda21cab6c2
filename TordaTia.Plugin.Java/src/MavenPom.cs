using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace TordaTia.Plugin.Java;

/// <summary>
/// Minimal view of a maven <c>pom.xml</c>: just what MyCode needs to build a project (the
/// artifact, its packaging, which plugins and which dependencies) and to run it. Profile
/// contents, build plugins other than the well-known ones, and everything else a pom can
/// say, are ignored.
/// </summary>
internal sealed partial record MavenPom(
    string Path, string ArtifactId, string GroupId, string Version, string Packaging,
    string? Name, IReadOnlyList<string> Modules, IReadOnlyList<MavenDependency> Dependencies,
    IReadOnlyDictionary<string, string> Properties, IReadOnlyDictionary<string, string> ManagedVersions,
    IReadOnlyList<string> Profiles)
{
    public string? MainClass => Properties.GetValueOrDefault("exec.mainClass");

    /// <summary>True when the build runs <c>spring-boot-maven-plugin</c>: the app is a Spring
    /// Boot one, and its fat jar — not the plain <c>java</c> launcher — is what runs it.</summary>
    public bool IsSpringBoot { get; init; }

    /// <summary>The Spring Boot version the starter-parent / dependency management pins, when
    /// the pom sets one.</summary>
    public string? SpringBootVersion { get; init; }

    public string Directory => System.IO.Path.GetDirectoryName(Path)!;
    public string DisplayName => Name ?? ArtifactId;

    /// <summary>The poms of this pom's sub-modules, existing on disk or not.</summary>
    public IEnumerable<string> ModulePoms => Modules.Select(m =>
    {
        // A module that names an .xml file is used as is; otherwise it is taken as a directory
        // holding pom.xml.
        var path = System.IO.Path.GetFullPath(System.IO.Path.Combine(Directory, m.Replace('\\', '/')));
        return path.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)
            ? path : System.IO.Path.Combine(path, "pom.xml");
    });

    /// <summary>Reads a pom, folding in its parent's coordinates, properties and dependency
    /// management, resolving what was inherited along the way.</summary>
    public static MavenPom Read(string path) => Read(path, 0);

    /// <summary>How deep a <c>&lt;parent&gt;</c> chain is followed, so that a loop of parents
    /// ends.</summary>
    const int MaxParentDepth = 5;

    static MavenPom Read(string path, int depth) => Parse(
        File.ReadAllText(path), System.IO.Path.GetFullPath(path), depth);

    public static MavenPom Parse(string xml, string path) => Parse(xml, path, 0);

    static MavenPom Parse(string xml, string path, int depth)
    {
        var root = XDocument.Parse(xml).Root!;
        var directory = System.IO.Path.GetDirectoryName(path)!;

        // Inheritance comes from the parent pom on disk: what it knows, this pom inherits.
        MavenPom? parent = null;
        var parentElement = Child(root, "parent");
        // Past the depth limit the parent file is not read, but the coordinates below still fall
        // back to the parent element.
        if (parentElement is not null && depth < MaxParentDepth)
        {
            var relative = Text(parentElement, "relativePath") ?? "../pom.xml";
            var parentPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(directory, relative));
            // The relativePath may name a directory, in which case its pom.xml is used.
            if (System.IO.Directory.Exists(parentPath)) parentPath = System.IO.Path.Combine(parentPath, "pom.xml");
            if (File.Exists(parentPath))
                try
                {
                    var candidate = Read(parentPath, depth + 1);
                    // the pom found there counts only when it is the parent this pom names
                    if (candidate.ArtifactId == Text(parentElement, "artifactId")) parent = candidate;
                }
                catch (Exception e) when (e is IOException or XmlException) { }
        }

        // Missing coordinates come from the parent element's text, not from the parent pom that
        // was read.
        string? groupId = Text(root, "groupId") ?? (parentElement is null ? null : Text(parentElement, "groupId"));
        string? version = Text(root, "version") ?? (parentElement is null ? null : Text(parentElement, "version"));
        var artifactId = Text(root, "artifactId") ?? System.IO.Path.GetFileName(directory);

        var properties = new Dictionary<string, string>(
            parent?.Properties ?? new Dictionary<string, string>(), StringComparer.Ordinal);
        if (Child(root, "properties") is { } own)
            foreach (var p in own.Elements())
                properties[p.Name.LocalName] = p.Value.Trim();
        // These are set after the pom's own properties, so they override any property of the same
        // name.
        properties["project.artifactId"] = artifactId;
        if (groupId is not null) properties["project.groupId"] = groupId;
        version = Resolve(version, properties);
        if (version is not null) properties["project.version"] = version;

        // pinned versions: a child pom doesn't have to repeat what the parent manages
        var managed = new Dictionary<string, string>(
            parent?.ManagedVersions ?? new Dictionary<string, string>(), StringComparer.Ordinal);
        if (Child(root, "dependencyManagement") is { } dm &&
            Child(dm, "dependencies") is { } managedDeps)
            foreach (var d in managedDeps.Elements().Where(e => e.Name.LocalName == "dependency"))
            {
                // The key is "group:artifact". A missing groupId resolves to null and concatenates
                // as empty, giving ":artifact".
                var ga = Resolve(Text(d, "groupId"), properties) + ":" + Resolve(Text(d, "artifactId"), properties);
                // An entry without a version leaves the parent's pinned version in place.
                if (Resolve(Text(d, "version"), properties) is { } v) managed[ga] = v;
            }

        var dependencies = new List<MavenDependency>();
        if (Child(root, "dependencies") is { } deps)
            foreach (var d in deps.Elements().Where(e => e.Name.LocalName == "dependency"))
            {
                var group = Resolve(Text(d, "groupId"), properties) ?? "";
                var artifact = Resolve(Text(d, "artifactId"), properties) ?? "";
                // An explicit version wins over the managed one. Ver stays null when neither
                // exists.
                var ver = Resolve(Text(d, "version"), properties) ??
                          managed.GetValueOrDefault(group + ":" + artifact);
                dependencies.Add(new MavenDependency(group, artifact, ver, Text(d, "scope") ?? "compile"));
            }

        // Blank module entries are dropped.
        var modules = Child(root, "modules") is { } m
            ? m.Elements().Where(e => e.Name.LocalName == "module").Select(e => e.Value.Trim())
                .Where(module => module.Length > 0).ToList()
            : new List<string>();

        // Profiles without an id are dropped.
        var profiles = Child(root, "profiles") is { } pr
            ? pr.Elements().Where(e => e.Name.LocalName == "profile")
                .Select(e => Text(e, "id")).OfType<string>().ToList()
            : new List<string>();

        // the plugins the build declares
        var plugins = Child(root, "build") is { } build && Child(build, "plugins") is { } bp
            ? bp.Elements().Where(e => e.Name.LocalName == "plugin").ToList()
            : [];
        // This matches on artifactId alone, whatever the groupId.
        var springBoot = plugins.FirstOrDefault(e => Text(e, "artifactId") == "spring-boot-maven-plugin");

        // its version, wherever the pom — or the starter parent it inherits — pins it
        string? bootVersion = Child(root, "parent") is { } inheritedParent &&
            Text(inheritedParent, "artifactId") == "spring-boot-starter-parent"
                ? Resolve(Text(inheritedParent, "version"), properties) : null;
        var managedBoot = Child(root, "dependencyManagement") is { } managedBootParent &&
            Child(managedBootParent, "dependencies") is { } managedBootDeps
                ? managedBootDeps.Elements()
                    .FirstOrDefault(e => Text(e, "artifactId") == "spring-boot-dependencies")
                : null;
        var bootVersionManaged = managedBoot is null ? null
            : Resolve(Text(managedBoot, "version"), properties);

        return new MavenPom(
            path, artifactId, groupId, version, Text(root, "packaging") ?? "jar",
            Resolve(Text(root, "name"), properties), modules, dependencies, properties, managed,
            profiles)
        {
            // IsSpringBoot looks only at this pom's own plugins, never the parent's. The version
            // prefers the starter parent, then the plugin's own version, then a managed
            // spring-boot-dependencies entry, and finally the parent pom's value.
            IsSpringBoot = springBoot is not null,
            SpringBootVersion = bootVersion
                ?? (springBoot is null ? null : Resolve(Text(springBoot, "version"), properties))
                ?? bootVersionManaged ?? parent?.SpringBootVersion,
        };

        // fills in ${...} placeholders from the properties, a few rounds deep
        string? Resolve(string? value, Dictionary<string, string> scope)
        {
            if (value is null) return null;
            // Each round replaces every placeholder it can; unknown names stay as written, so the
            // loop ends after five rounds even when one never resolves. With a = "${b}" and b =
            // "1.0", "${a}" becomes "${b}" and then "1.0". The version names read the captured
            // version variable as it stands at the call, not the properties.
            for (var i = 0; i < 5 && value.Contains("${", StringComparison.Ordinal); i++)
                value = Placeholder().Replace(value, match =>
                    match.Groups[1].Value is "project.version" or "version" or "pom.version"
                        ? version ?? match.Value
                        : scope.TryGetValue(match.Groups[1].Value, out var found) ? found : match.Value);
            return value;
        }
    }

    /// <summary>
    /// Matching is by local name, so the pom's namespace is ignored. Only the first match counts.
    /// </summary>
    static XElement? Child(XElement element, string name) =>
        element.Elements().FirstOrDefault(e => e.Name.LocalName == name);

    static string? Text(XElement element, string name)
    {
        // Empty or whitespace-only text counts as absent.
        var value = Child(element, name)?.Value.Trim();
        return value is { Length: > 0 } ? value : null;
    }

    [GeneratedRegex(@"\$\{([^}]+)\}")]
    private static partial Regex Placeholder();
}
