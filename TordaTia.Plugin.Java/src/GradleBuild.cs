using System.Text.RegularExpressions;

namespace TordaTia.Plugin.Java;

/// <summary>
/// The shape of a Gradle build: which folders hold modules, which plugins they
/// apply and what they depend on.
/// </summary>
internal static partial class GradleBuild
{
    /// <summary>
    /// The .kts file is tried first, so it wins when both exist.
    /// </summary>
    public static readonly string[] SettingsFiles = [ "settings.gradle.kts", "settings.gradle" ];
    /// <summary>
    /// Likewise, build.gradle.kts wins over build.gradle.
    /// </summary>
    public static readonly string[] BuildFiles = [ "build.gradle.kts", "build.gradle" ];

    /// <summary>
    /// True when <paramref name="folder"/> declares a Gradle build itself — root or module alike.
    /// </summary>
    public static bool IsBuildRoot(string folder)
        => SettingsFiles.Concat(BuildFiles).Any(f => File.Exists(Path.Combine(folder, f)));

    /// <summary>
    /// The whole build of one root folder: its name, its own module and every
    /// included subproject. A module without a build file is still listed, with
    /// no dependencies.
    /// </summary>
    public static (string Name, GradleModule Root, IReadOnlyList<GradleModule> Modules) Read(string root)
    {
        // A full path gives Path.GetFileName a folder name for the fallback project name even when
        // root is ".".
        root = Path.GetFullPath(root);
        var settings = SettingsFiles.Select(f => Path.Combine(root, f)).FirstOrDefault(File.Exists);
        // Without a settings file the text is empty, so no modules are included and the name falls
        // back to the folder.
        var text = settings is null ? "" : File.ReadAllText(settings);

        // The version catalogue fixes every dependency written as libs.foo.bar.
        var catalogPath = Path.Combine(root, "gradle", "libs.versions.toml");
        // A missing catalogue yields empty maps, so catalogue references are skipped.
        var catalog = ReadCatalog(catalogPath);
        var plugins = File.Exists(catalogPath) ? ParsePluginCatalog(File.ReadAllText(catalogPath)) : [];

        var name = RootName().Match(text) is { Success: true } m ? m.Groups[1].Value : Path.GetFileName(root);
        // ":libs:core" is read from root/libs/core.
        var modules = IncludedProjects(text)
            .Select(path => ReadModule(path, Path.Combine(root, path.TrimStart(':').Replace(':', Path.DirectorySeparatorChar)), catalog, plugins))
            .ToList();
        // The root module has path ":" and is returned apart from the included modules.
        return (name, ReadModule(":", root, catalog, plugins), modules);
    }

    /// <summary>The project paths a settings file includes, Gradle's own notation (":app").</summary>
    public static List<string> IncludedProjects(string settings) =>
        [.. Include().Matches(StripComments(settings))
            .SelectMany(m => Quoted().Matches(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value)
                .Select(p => p.Groups[1].Value))
            .Select(p => p.StartsWith(':') ? p : ":" + p)
            .Distinct()];

    private static GradleModule ReadModule(string path, string directory, IReadOnlyDictionary<string, (string, string?)> catalog,
        IReadOnlyDictionary<string, string> plugins)
    {
        var file = BuildFiles.Select(f => Path.Combine(directory, f)).FirstOrDefault(File.Exists);
        if (file is null)
        {
            // No build file means no dependencies, no application plugin and no main class; the
            // init-only properties are left unset.
            return new GradleModule(path, directory, null, [], false, null);
        }

        // Comments are stripped first, so commented-out dependencies and plugins are not read.
        var text = StripComments(File.ReadAllText(file));
        return new GradleModule(path, directory, file,
            ParseDependencies(text, catalog),
            ApplicationPlugin().IsMatch(text),
            MainClass().Match(text) is { Success: true } main ? main.Groups[1].Value : null)
        {
            Android = ParseAndroid(text, plugins),
            IsWar = WarPlugin().IsMatch(text), IsSpringBoot = SpringBoot(text) is not null,
            SpringBootVersion = SpringBoot(text)
        };
    }

    /// <summary>
    /// The version of the Spring Boot plugin the build applies: empty when it is applied
    /// without a version, null when it is not applied (or only with apply false).
    /// </summary>
    internal static string? SpringBoot(string text)
        => SpringBootLines(text).Where(m => !ApplyFalse().IsMatch(m.Value)).Select(VersionOf).FirstOrDefault();

    /// <summary>
    /// The first version written on a Spring Boot plugin line, whether or not the line
    /// says apply false; null when no such line carries a version.
    /// </summary>
    internal static string? SpringBootDeclared(string text)
        => SpringBootLines(text).Select(VersionOf).FirstOrDefault(v => v.Length > 0);

    /// <summary>
    /// Every plugin line — id(…) or apply plugin: — that names org.springframework.boot.
    /// </summary>
    private static IEnumerable<Match> SpringBootLines(string text)
        => PluginLines().Matches(StripComments(text)).Where(
            m => m.Groups["id"].Value == "org.springframework.boot");

    /// <summary>
    /// Returning "" rather than null lets SpringBoot tell applied-without-version from not applied.
    /// </summary>
    private static string VersionOf(Match line)
        => PluginVersion().Match(line.Value) is { Success: true } v ? v.Groups[1].Value : "";

    /// <summary>
    /// The android block of an application or library module: namespace, sdk levels,
    /// build types and flavors. Only literals are read — anything else merely leaves
    /// the field null. Plugin references count when they name com.android.application/library
    /// on a line that does not say false.
    /// </summary>
    internal static AndroidModule? ParseAndroid(string text, IReadOnlyDictionary<string, string> plugins)
    {
        // Any line containing "false" is skipped, not only apply false. Catalogue aliases are
        // normalized before lookup. The text is searched as given; ReadModule passes it with
        // comments already stripped.
        bool AppliesPlugin(string id) =>
            PluginLines().Matches(text).Any(m => !m.Value.Contains("false", StringComparison.Ordinal) && m.Groups["id"].Value == id) ||
            CatalogPlugin().Matches(text).Any(m => !m.Value.Contains("false", StringComparison.Ordinal) &&
                plugins.TryGetValue(Normalize(m.Groups[1].Value), out var plugin) && plugin == id);
        if (!AppliesPlugin("com.android.application") && !AppliesPlugin("com.android.library"))
        {
            return null;
        }

        // The name is spliced into the pattern unescaped, and the first match anywhere in the text
        // wins. namespace "x", namespace = "x" and namespace("x") all read x.
        string? ReadStringSetting(string name)
        {
            var m = new Regex(@"\b" + name + @"\s*=?\s*\(?\s*[""']([^""']+)[""']").Match(text);
            return m.Success ? m.Groups[1].Value : null;
        }

        // Both build-tool vocabularies in one: android { compileSdkVersion … } (Groovy)
        // and android { compileSdk … } / defaultConfig { minSdk … } (Kotlin DSL, numeric).
        // A miss stays null.
        int? ReadIntSetting(params string[] names) =>
            names.Select(n => new Regex(@"\b" + n + @"\b\s*(?:=\s*)?(?:\{[^}]*?release\(\s*)?(\d+)").Match(text))
                .FirstOrDefault(m => m.Success) is { Success: true } m
            ? int.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) : null;

        // debug and release stay first and in order; every other build type named
        // in the text follows — buildTypes in Groovy, create(x)/x {} in the Kotlin DSL.
        var buildTypes = new List<string> { "debug", "release" };
        // The list starts with debug and release, so repeats of those are skipped and the rest
        // keep text order.
        foreach (var type in BlockNames(text, "buildTypes").Where(t => !buildTypes.Contains(t)))
        {
            buildTypes.Add(type);
        }

        // All flavors form a single dimension. With none, an empty dimension list is passed.
        var flavors = BlockNames(text, "productFlavors");
        // The first argument is true only for com.android.application, so a library module passes
        // false. ReadIntSetting tries names in order, minSdk before minSdkVersion. "compileSdk =
        // 34" and "compileSdk { version = release(34) }" both give 34. A digit run beyond int
        // range makes int.Parse throw.
        return new AndroidModule(AppliesPlugin("com.android.application"),
            ReadStringSetting("namespace"), ReadStringSetting("applicationId"),
            ReadIntSetting("minSdk", "minSdkVersion"), ReadIntSetting("targetSdk", "targetSdkVersion"), ReadIntSetting("compileSdk", "compileSdkVersion"),
            AndroidModule.VariantsOf(buildTypes, flavors.Count > 0 ? [flavors] : []));
    }

    /// <summary>
    /// Every named block inside android { <paramref name="block"/> {} }: Groovy's
    /// name { } and the Kotlin DSL's create("name") / register("name") / maybeCreate /
    /// getByName. Repeats keep their first spelling; Gradle's own APIs are not names of ours.
    /// </summary>
    private static List<string> BlockNames(string text, string block)
    {
        // Only the first block of that name is read.
        var open = new Regex(@"\b" + block + @"\s*\{").Match(text);
        if (!open.Success)
        {
            return [];
        }

        // Every '{' and '}' counts, including ones inside string literals. Without a matching '}'
        // the scan runs to the end of the text.
        var depth = 1;
        var end = open.Index + open.Length;
        while (end < text.Length && depth > 0)
        {
            depth += text[end] == '{' ? 1 : text[end] == '}' ? -1 : 0;
            end++;
        }

        // The body stops just before the matching '}'. Math.Max keeps the range from going
        // negative when the match ends the text. For "buildTypes { a {} }" the body is " a {} ".
        var body = text[(open.Index + open.Length)..Math.Max(open.Index + open.Length, end - 1)];
        var names = new List<string>();
        foreach (Match m in NamedBlock().Matches(body))
        {
            var name = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
            // Only blocks directly inside the body count; ones nested in a named block are skipped.
            var depthAt = body[..m.Index].Count(c => c == '{') - body[..m.Index].Count(c => c == '}');
            // Gradle container calls and defaultConfig are not taken as names; duplicates keep
            // their first occurrence.
            if (depthAt == 0 && !names.Contains(name) && name is not ("all" or "configureEach" or "named" or "defaultConfig"))
            {
                names.Add(name);
            }
        }
        return names;
    }

    /// <summary>The plugin aliases a libs.versions.toml catalogues (alias to plugin id).</summary>
    public static Dictionary<string, string> ParsePluginCatalog(string toml)
    {
        var plugins = new Dictionary<string, string>(StringComparer.Ordinal);
        var section = "";
        foreach (var raw in toml.Split('\n'))
        {
            // Everything after the first '#' is dropped, even inside quotes. Trim also removes the
            // '\r' left by splitting on '\n'.
            var line = raw.Split('#')[0].Trim();
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                section = line[1..^1].Trim();
                continue;
            }

            if (section != "plugins" || TomlEntry().Match(line) is not { Success: true } entry)
            {
                continue;
            }

            var value = entry.Groups["value"].Value.Trim();
            // A string value is "id:version", so "com.example.plugin:1.0" gives
            // com.example.plugin. A table value needs a double-quoted id field.
            var id = value.StartsWith('"') ? Quoted().Match(value).Groups[1].Value.Split(':')[0]
                : InlineField("id").Match(value) is { Success: true } f ? f.Groups[1].Value : null;
            if (id?.Length > 0)
            {
                // Keys are normalized, and a later duplicate overwrites an earlier one.
                plugins[Normalize(entry.Groups["key"].Value.Trim('"'))] = id;
            }
        }
        return plugins;
    }

    // The configurations whose dependencies are read.
    private static readonly HashSet<string> Configurations = new(StringComparer.Ordinal)
        { "implementation", "api", "compileOnly", "runtimeOnly", "compileOnlyApi",
          "annotationProcessor", "kapt", "ksp", "testImplementation", "testCompileOnly",
          "testRuntimeOnly", "testAnnotationProcessor", "androidTestImplementation",
          "debugImplementation", "releaseImplementation", "compile", "testCompile" };

    /// <summary>
    /// The dependencies a module declares, reduced to what the build tools need:
    /// project paths as Gradle itself writes them (":core"), coordinates as
    /// group:name[:version], catalog references resolved through the catalog.
    /// Anything shaped differently is skipped, never guessed.
    /// </summary>
    public static List<GradleDependency> ParseDependencies(string text, IReadOnlyDictionary<string, (string Group, string? Version)> catalog)
    {
        var result = new List<GradleDependency>();
        // One dependency per physical line; a trailing ')' is left out of the argument.
        foreach (Match m in DependencyLine().Matches(text))
        {
            var configuration = m.Groups["configuration"].Value;
            // Configurations outside the set add nothing.
            if (!Configurations.Contains(configuration))
            {
                continue;
            }

            var argument = m.Groups["argument"].Value;
            // Forms are tried in order: project, map, quoted, catalogue. An argument none of them
            // matches, including an unknown catalogue alias, adds nothing.
            if (ProjectReference().Match(argument) is { Success: true } project)
            {
                var path = project.Groups[1].Value;
                // project("core") is recorded as ":core".
                result.Add(new GradleDependency(path.StartsWith(':') ? path : ":" + path, null, configuration));
            }
            else if (MapNotation().Match(argument) is { Success: true } map)
            {
                // Group must come before name; a missing version gives null.
                result.Add(new GradleDependency($"{map.Groups["group"].Value}:{map.Groups["name"].Value}",
                    map.Groups["version"].Success ? map.Groups["version"].Value : null, configuration));
            }
            else if (Quoted().Match(argument) is { Success: true } q
                && q.Groups[1].Value.Split(':') is [var group, var name, ..] notation)
            {
                // "g:n" gives no version, and "g:n:v:c" keeps v. For example,
                // "com.google.guava:guava:33.0-jre" becomes com.google.guava:guava with version
                // 33.0-jre.
                result.Add(new GradleDependency($"{group}:{name}", notation.Length > 2 ? notation[2] : null, configuration));
            }
            else if (CatalogAccessor().Match(argument) is { Success: true } c
                && catalog.TryGetValue(Normalize(c.Groups[1].Value), out var entry))
            {
                result.Add(new GradleDependency(entry.Group, entry.Version, configuration));
            }
        }
        return result;
    }

    /// <summary>
    /// The [libraries] entries of a version catalog as alias → (group:name, version?),
    /// with version.ref indirection resolved against [versions]. Reads only what
    /// dependency resolution needs — plugins and bundles are ignored.
    /// </summary>
    public static Dictionary<string, (string Group, string? Version)> ParseCatalog(string toml)
    {
        var versions = new Dictionary<string, string>(StringComparer.Ordinal);
        var libraries = new Dictionary<string, (string, string?)>(StringComparer.Ordinal);
        var section = "";
        foreach (var raw in toml.Split('\n'))
        {
            var line = raw.Split('#')[0].Trim();
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                section = line[1..^1].Trim();
                continue;
            }
            if (TomlEntry().Match(line) is not { Success: true } entry)
            {
                continue;
            }

            var key = entry.Groups["key"].Value.Trim('"');
            var value = entry.Groups["value"].Value.Trim();
            // Only quoted version strings are kept.
            if (section == "versions" && Quoted().Match(value) is { Success: true } quoted)
            {
                versions[key] = quoted.Groups[1].Value;
            }
            else if (section == "libraries")
            {
                // module = "g:n:v" shorthand, or { module | group+name, version | version.ref }.
                if (value.StartsWith('"') && Quoted().Match(value).Groups[1].Value.Split(':') is [var group, var name, ..] notation)
                {
                    // Shorthand splits like a dependency string; fewer than two parts adds
                    // nothing.
                    libraries[Normalize(key)] = ($"{group}:{name}", notation.Length > 2 ? notation[2] : null);
                }
                else if (value.StartsWith('{')
                    && (Field("module") ?? (Field("group") is { } g && Field("name") is { } n ? $"{g}:{n}" : null)) is { } coords)
                {
                    // A literal version wins over version.ref. A ref resolves only against
                    // [versions] entries already read, so a [versions] table placed after
                    // [libraries] leaves the version null.
                    var version = Field("version") ?? (Field("version\\.ref") is { } r ? versions.GetValueOrDefault(r) : null);
                    libraries[Normalize(key)] = (coords, version);
                }

                string? Field(string name) => InlineField(name).Match(value) is { Success: true } f ? f.Groups[1].Value : null;
            }
        }
        return libraries;
    }

    private static Dictionary<string, (string, string?)> ReadCatalog(string path)
        => File.Exists(path) ? ParseCatalog(File.ReadAllText(path)) : [];

    /// <summary>Catalog aliases use - and _ interchangeably: two.three equals two-three.</summary>
    private static string Normalize(string alias) => alias.Replace('-', '.').Replace('_', '.').ToLowerInvariant();

    private static string StripComments(string text) => BlockComment().Replace(LineComment().Replace(text, ""), "");

    [GeneratedRegex(@"rootProject\.name\s*=\s*[""']([^""']+)[""']")]
    private static partial Regex RootName();
    /// <summary>
    /// One include's rest of the physical line — a comment ending in ')' or a left-over
    /// ')' must not join it. Multiline, so ^ holds at every physical line break.
    /// </summary>
    [GeneratedRegex(@"^\s*include\b\s*(?:\(([^)]*)\)|([^\r\n]*))", RegexOptions.Multiline)]
    private static partial Regex Include();
    [GeneratedRegex(@"[""']([^""']*)[""']")]
    private static partial Regex Quoted();
    /// <summary>A dependency line: configuration then its single argument, no brace of its own.</summary>
    [GeneratedRegex(@"^\s*(?<configuration>[A-Za-z]+)\s*[\(\s]\s*(?<argument>.+?)\s*\)?\s*$", RegexOptions.Multiline)]
    private static partial Regex DependencyLine();
    /// <summary>
    /// Accepts project(":a") and project(path: ":a").
    /// </summary>
    [GeneratedRegex(@"project\(\s*(?:path\s*[:=]\s*)?[""']([^""']+)[""']")]
    private static partial Regex ProjectReference();
    [GeneratedRegex(@"group\s*[:=]\s*[""'](?<group>[^""']+)[""']\s*,\s*name\s*[:=]\s*[""'](?<name>[^""']+)[""'](?:\s*,\s*version\s*[:=]\s*[""'](?<version>[^""']+)[""'])?")]
    private static partial Regex MapNotation();
    /// <summary>
    /// Anchored at the end of the argument, so libs.foo.bar and libs.foo.bar.get() both yield
    /// foo.bar.
    /// </summary>
    [GeneratedRegex(@"\blibs\.([A-Za-z0-9_.\-]+?)(?:\.get\(\))?\s*\)?$")]
    private static partial Regex CatalogAccessor();
    /// <summary>
    /// A bare application or `application` alone on a line is the Kotlin DSL plugins-block form.
    /// </summary>
    [GeneratedRegex(@"\bid\s*\(?\s*[""']application[""']|apply\s+plugin\s*:\s*[""']application[""']|^\s*application\s*$|^\s*`application`\s*$", RegexOptions.Multiline)]
    private static partial Regex ApplicationPlugin();
    [GeneratedRegex(@"\bid\s*\(?\s*[""']war[""']|apply\s+plugin\s*:\s*[""']war[""']|^\s*war\s*$|^\s*`war`\s*$", RegexOptions.Multiline)]
    private static partial Regex WarPlugin();
    /// <summary>
    /// Covers mainClass = "…", mainClass.set("…") and mainClassName = "…".
    /// </summary>
    [GeneratedRegex(@"mainClass(?:Name)?(?:\.set\()?\s*=?\s*\(?\s*[""']([^""']+)[""']")]
    private static partial Regex MainClass();
    /// <summary>
    /// The value is the rest of one line, so only single-line entries are read. The key is bare or
    /// double-quoted.
    /// </summary>
    [GeneratedRegex(@"^(?<key>""[^""]+""|[\w.\-]+)\s*=\s*(?<value>.+)$")]
    private static partial Regex TomlEntry();
    /// <summary>
    /// The name is a pattern fragment, which is why callers escape version\.ref. Requiring start,
    /// '{', ',' or whitespace before it keeps "version" from matching inside a longer key.
    /// </summary>
    private static Regex InlineField(string name) => new(@"(?:^|[{,\s])" + name + "\\s*=\\s*\"([^\"]+)\"");
    [GeneratedRegex(@"//[^\r\n]*")]
    private static partial Regex LineComment();
    /// <summary>A plugins-block line: `id("…")` with anything after it (version / apply false) stays on the line.</summary>
    [GeneratedRegex(@"(?:\bid\s*\(?\s*[""'](?<id>[\w.\-]+)[""'][ \t]*\)?|apply\s+plugin\s*:\s*[""'](?<id>[\w.\-]+)[""'])[^\r\n]*")]
    private static partial Regex PluginLines();
    /// <summary>`… apply false` on the same line as an id(…).</summary>
    [GeneratedRegex(@"\bapply\s*\(?\s*false\b")]
    private static partial Regex ApplyFalse();
    [GeneratedRegex(@"\bversion\s*\(?\s*[""']([^""']+)[""']")]
    private static partial Regex PluginVersion();
    /// <summary>A catalogued plugin alias: libs.plugins.&lt;id…&gt; inside a plugins block or expression.</summary>
    [GeneratedRegex(@"\balias\s*\(\s*libs\.plugins\.([A-Za-z0-9_.\-]+?)\s*\)[^\r\n]*")]
    private static partial Regex CatalogPlugin();
    /// <summary>One named build type or flavor: Groovy's debug { } and the Kotlin DSL's create("debug").</summary>
    [GeneratedRegex(@"(?:\b(?:create|register|maybeCreate|getByName)\s*\(\s*[""'](\w+)[""']|^\s*(\w+)\s*\{)", RegexOptions.Multiline)]
    private static partial Regex NamedBlock();
    [GeneratedRegex(@"/\*.*?\*/", RegexOptions.Singleline)]
    private static partial Regex BlockComment();
}
