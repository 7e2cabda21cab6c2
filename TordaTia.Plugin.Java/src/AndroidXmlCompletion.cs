/*
 * Offers completions while editing Android resource XML and AndroidManifest.xml, based on the text
 * before the cursor. Context scans backwards from the offset to decide whether the cursor is in an
 * element name, an attribute name or an attribute value, and records the element, its open parent
 * and the partial word. Complete then picks the source for that position. Tags and attributes come
 * from platform data found through the module's compileSdk and the installed SDKs. @ references
 * come from scanning the res folders of every source set under the module's src directory. Loaded
 * platform data is cached per data directory behind a lock, because completions run on thread-pool
 * tasks.
 */
using System.Text.RegularExpressions;

namespace TordaTia.Plugin.Java;

/// <summary>
/// Completion for Android resource XML: widget tags, attributes with their value sets,
/// @ references into the resource files of every source set of the module.
/// </summary>
internal sealed partial class AndroidXmlCompletion : TordaTia.Sdk.ICompletionProvider
{
    /// <summary>
    /// Kind says where the cursor sits; Element and Attribute are empty when not applicable, Parent
    /// is null when no element is open above the tag, and WordStart is the offset where Word
    /// begins.
    /// </summary>
    internal sealed record CompletionContext(Position Kind, string Element, string Parent, string Attribute, string Value, string Word, int WordStart);
    internal enum Position { None, ElementName, AttributeName, AttributeValue }

    /// <summary>
    /// Keyed by the platform data directory path, so modules sharing an SDK platform share one
    /// loaded instance; only read or written while holding _gate.
    /// </summary>
    private readonly Dictionary<string, AndroidPlatformData> _platforms = new(StringComparer.OrdinalIgnoreCase);
    private readonly Lock _gate = new();

    public IReadOnlyList<string> LanguageIds { get; } = ["msbuild", "xml"];
    public IReadOnlyList<string> TriggerCharacters { get; } = ["<", ":", "/", "@"];

    public Task<IReadOnlyList<TordaTia.Sdk.CompletionItem>> GetCompletionsAsync(TordaTia.Sdk.CompletionRequest request, CancellationToken cancellationToken)
    {
        var path = request.Document.FilePath;
        // Files that are not Android XML get an empty list at once, without queuing work.
        if (path == null || !IsAndroidXml(path)) return Task.FromResult<IReadOnlyList<TordaTia.Sdk.CompletionItem>>(Array.Empty<TordaTia.Sdk.CompletionItem>());
        return Task.Run<IReadOnlyList<TordaTia.Sdk.CompletionItem>>(() => Complete(path, request.Text, request.Offset), cancellationToken);
    }

    /// <summary>The manifest and every XML file one folder below a res directory count as Android resource XML.</summary>
    internal static bool IsAndroidXml(string path)
        => Path.GetFileName(path).Equals("AndroidManifest.xml", StringComparison.OrdinalIgnoreCase)
           || (path.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) && Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(path))) == "res");

    internal IReadOnlyList<TordaTia.Sdk.CompletionItem> Complete(string path, string text, int offset)
    {
        var module = ModuleDirectory(path);
        var context = Context(text, offset);
        var platform = module == null ? null : Platform(module);
        switch (context.Kind)
        {
            case Position.ElementName:
                if (platform == null || IsManifest(path)) break;
                var tags = new List<TordaTia.Sdk.CompletionItem>();
                // Each widget's Detail shows its chain minus the first entry, so a chain of
                // Button, TextView, View reads "TextView → View".
                tags.AddRange(platform.Widgets.Keys.Order(StringComparer.Ordinal).Select(w => new TordaTia.Sdk.CompletionItem(w, TordaTia.Sdk.CompletionItemKind.Class)
                {
                    Detail = string.Join(" → ", platform.Widgets[w].Skip(1))
                }));
                return tags;

            case Position.AttributeName:
                return platform == null ? Array.Empty<TordaTia.Sdk.CompletionItem>() : AttributeItems(platform, path, context, text);

            // Case order matters: any value starting with @ goes to resource references, even on
            // an android: attribute that also has an enum value set.
            case Position.AttributeValue when context.Value.StartsWith('@'):
                return module == null ? Array.Empty<TordaTia.Sdk.CompletionItem>() : ReferenceItems(module, context.Value);

            // The android: prefix is cut off before lookup, so android:orientation is looked up as
            // orientation.
            case Position.AttributeValue when platform != null && context.Attribute.StartsWith("android:", StringComparison.Ordinal)
                                              && platform.Attributes.TryGetValue(context.Attribute["android:".Length..], out var attribute):
                var values = new List<TordaTia.Sdk.CompletionItem>();
                values.AddRange(attribute.Values.Select(v => new TordaTia.Sdk.CompletionItem(v, TordaTia.Sdk.CompletionItemKind.Value) { Detail = attribute.Name }));
                return values;
        }
        return Array.Empty<TordaTia.Sdk.CompletionItem>();
    }

    /// <summary>Manifest elements take the attrs of their AndroidManifest styleable; resource files take those of their widget hierarchy and the layout params of every ancestor of the parent.</summary>
    private IReadOnlyList<TordaTia.Sdk.CompletionItem> AttributeItems(AndroidPlatformData platform, string path, CompletionContext context, string text)
    {
        var names = new List<string>();
        // Adds a styleable's attributes and skips names already collected, so the first styleable
        // to list a name decides its position.
        void Add(string styleable)
        {
            if (platform.Styleables.TryGetValue(styleable, out var attributes))
                names.AddRange(attributes.Where(a => !names.Contains(a)));
        }
        // Element names are split on dashes and each part passed through Capitalize before being
        // appended to AndroidManifest; the Replace folds the doubled name produced for the root
        // manifest element back to AndroidManifest.
        if (IsManifest(path))
            Add(("AndroidManifest" + string.Concat(context.Element.Split('-', StringSplitOptions.RemoveEmptyEntries).Select(AndroidModule.Capitalize)))
                                            .Replace("AndroidManifestManifest", "AndroidManifest"));
        else
        {
            foreach (var styleable in Hierarchy(platform, context.Element)) Add(styleable);
            // With no open parent, the root element is offered ViewGroup's layout params.
            foreach (var ancestor in Hierarchy(platform, context.Parent ?? "ViewGroup"))
            {
                Add(ancestor + "_Layout");
                Add(ancestor + "_MarginLayout");
            }
        }
        // Word never contains a colon, so after typing "<Button android:te" the word is "te" and
        // the text before it ends with android:; the item then inserts only "text" to avoid
        // doubling the prefix.
        var afterPrefix = context.Word.StartsWith("android:", StringComparison.Ordinal)
                          || text[..context.WordStart].EndsWith("android:", StringComparison.Ordinal);
        var items = new List<TordaTia.Sdk.CompletionItem>();
        // Names missing from the attribute table still appear, as bare items with no format,
        // values or documentation.
        items.AddRange(names.Select(n => platform.Attributes.GetValueOrDefault(n) ?? new AndroidAttribute(n, null, Array.Empty<string>(), null))
                            .Select(a => new TordaTia.Sdk.CompletionItem("android:" + a.Name, TordaTia.Sdk.CompletionItemKind.Property)
                            {
                                FilterText = afterPrefix ? a.Name : "android:" + a.Name,
                                InsertText = afterPrefix ? a.Name : "android:" + a.Name,
                                Detail = a.Format ?? (a.Values.Count > 0 ? string.Join(" | ", a.Values) : null),
                                Documentation = a.Documentation
                            }));
        return items;
    }

    private static IEnumerable<string> Hierarchy(AndroidPlatformData platform, string element)
    {
        // Strips a package qualifier, so androidx.constraintlayout.widget.ConstraintLayout becomes
        // ConstraintLayout; an unknown tag is treated as a direct subclass of View.
        var tag = element[(element.LastIndexOf('.') + 1)..];
        return platform.Widgets.TryGetValue(tag, out var inheritance) ? inheritance : new[] { tag, "View" };
    }

    private static readonly string[] ReferenceTypes =
        ["string", "color", "dimen", "drawable", "mipmap", "layout", "style", "id", "integer", "bool", "array", "anim", "xml", "raw", "menu", "font"];

    private static IReadOnlyList<TordaTia.Sdk.CompletionItem> ReferenceItems(string module, string value)
    {
        // Only "@" typed so far: offer the type folders, each inserted with a trailing slash but
        // filtered on the bare type.
        var slash = value.IndexOf('/');
        if (slash < 0)
        {
            var types = new List<TordaTia.Sdk.CompletionItem>();
            types.AddRange(ReferenceTypes.Select(t => new TordaTia.Sdk.CompletionItem(t + "/", TordaTia.Sdk.CompletionItemKind.Folder) { FilterText = t }));
            return types;
        }
        // Skips the leading @, then drops a + and an android: qualifier, so @+id/ and @android:id/
        // both look up id.
        var type = value[1..slash].TrimStart('+').Replace("android:", "");
        var items = new List<TordaTia.Sdk.CompletionItem>();
        items.AddRange(Resources(module, type).Order(StringComparer.Ordinal)
            .Select(n => new TordaTia.Sdk.CompletionItem(n, TordaTia.Sdk.CompletionItemKind.Value) { Detail = "@" + type }));
        return items;
    }

    /// <summary>Names of one resource type across every source set of the module: values entries, resource files and @+id definitions.</summary>
    internal static HashSet<string> Resources(string module, string type)
    {
        var result = new HashSet<string>(StringComparer.Ordinal);
        var sources = Path.Combine(module, "src");
        if (!Directory.Exists(sources)) return result;
        // Every directory directly under src is a source set, and only those with a res folder are
        // scanned.
        foreach (var resources in Directory.EnumerateDirectories(sources).Select(s => Path.Combine(s, "res")).Where(Directory.Exists))
        foreach (var directory in Directory.EnumerateDirectories(resources))
        {
            // Qualifiers are dropped, so values-night counts as values and drawable-hdpi as
            // drawable.
            var folder = Path.GetFileName(directory).Split('-')[0];
            if (folder == "values")
            {
                foreach (var file in Directory.EnumerateFiles(directory, "*.xml"))
                    foreach (Match match in ValueEntry().Matches(File.ReadAllText(file)))
                    {
                        var kind = match.Groups["kind"].Value;
                        // string-array and integer-array entries count as array, an item counts as
                        // its type attribute, and every other tag is its own type.
                        var resourceType = kind.EndsWith("-array", StringComparison.Ordinal) ? "array"
                                           : kind == "item" ? match.Groups["type"].Value : kind;
                        if (resourceType == type) result.Add(match.Groups["name"].Value);
                    }
                continue;
            }
            // File-based resources are named by the text before the first dot, so ic_launcher.png
            // yields ic_launcher.
            if (folder == type)
                result.UnionWith(Directory.EnumerateFiles(directory).Select(f => Path.GetFileName(f).Split('.')[0]));
            // @+id/ definitions double as reference completions in layouts, menus and navigation graphs
            if (type == "id" && folder is "layout" or "menu" or "navigation")
                foreach (var file in Directory.EnumerateFiles(directory, "*.xml"))
                    result.UnionWith(NewId().Matches(File.ReadAllText(file)).Select(m => m.Groups[1].Value));
        }
        return result;
    }

    /// <summary>
    /// Returns the same analysis as Context, with Kind rendered as its name.
    /// </summary>
    internal static (string Kind, string Element, string Parent, string Attribute, string Value) Describe(string text, int offset)
    {
        var context = Context(text, offset);
        return (context.Kind.ToString(), context.Element, context.Parent, context.Attribute, context.Value);
    }
    internal static CompletionContext Context(string text, int offset)
    {
        // An offset past either end is pulled into range, so a stale offset cannot throw.
        offset = Math.Clamp(offset, 0, text.Length);
        var wordStart = offset;
        while (wordStart > 0 && (char.IsLetterOrDigit(text[wordStart - 1]) || text[wordStart - 1] == '_')) wordStart--;
        var word = text[wordStart..offset];
        // Both searches start at the character just before the cursor, so a < typed at the cursor
        // itself is included.
        var openAngle = text.LastIndexOf('<', Math.Max(0, offset - 1));
        var openComment = text.LastIndexOf("<!--", Math.Max(0, offset - 1), StringComparison.Ordinal);
        // A comment opened before the cursor and not closed between it and the cursor puts the
        // cursor inside the comment, where nothing is offered.
        if (openComment >= 0 && text.IndexOf("-->", openComment, offset - openComment, StringComparison.Ordinal) < 0)
            return new CompletionContext(Position.None, "", null, "", "", word, wordStart);
        // No < before the cursor, or a > after the last <, means the cursor is between tags;
        // comments and processing instructions are also excluded.
        if (openAngle < 0 || text.LastIndexOf('>', Math.Max(0, offset - 1)) > openAngle
            || text.AsSpan(openAngle).StartsWith("<!--") || text.AsSpan(openAngle).StartsWith("<?"))
            return new CompletionContext(Position.None, "", null, "", "", word, wordStart);
        var tag = text[openAngle..offset];
        var element = ElementName().Match(tag) is { Success: true } nameMatch ? nameMatch.Groups[1].Value : "";
        var parent = Parent(text, openAngle);
        if (tag.StartsWith("</", StringComparison.Ordinal)) return new CompletionContext(Position.None, element, parent, "", "", word, wordStart); // closing tag: nothing inside
        // Only name characters after <, as in "<Line", means the element name is still being
        // typed.
        if (Regex.IsMatch(tag, @"^<[\w.:\-]*$")) return new CompletionContext(Position.ElementName, element, parent, "", "", word, wordStart);
        // A still-open double-quoted value at the end of the tag text, as in android:gravity="cen,
        // gives attribute android:gravity and value cen.
        if (OpenValue().Match(tag) is { Success: true } attribute)
            return new CompletionContext(Position.AttributeValue, element, parent, attribute.Groups["name"].Value, attribute.Groups["value"].Value, word, wordStart);
        // Inside a tag but not in its name or an open value, so an attribute name is expected.
        return new CompletionContext(Position.AttributeName, element, parent, "", "", word, wordStart);
    }

    /// <summary>Innermost open element, quoted attribute values skipped, self-closed and ended tags balanced out.</summary>
    internal static string? Parent(string text, int tagStart)
    {
        var stack = new List<string>();
        foreach (Match match in Tag().Matches(text[..tagStart]))
        {
            var name = match.Groups["name"].Value;
            if (match.Groups["end"].Success)
            {
                // An end tag pops its most recent matching open tag along with anything left open
                // inside it; an end tag with no match is ignored.
                var open = stack.LastIndexOf(name);
                if (open >= 0) stack.RemoveRange(open, stack.Count - open);
            }
            else if (!match.Groups["self"].Success) stack.Add(name);
        }
        return stack.LastOrDefault();
    }

    private static bool IsManifest(string path) => Path.GetFileName(path).Equals("AndroidManifest.xml", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The module is the parent of the nearest ancestor named src, so
    /// app/src/main/res/layout/main.xml gives app.
    /// </summary>
    private static string? ModuleDirectory(string path)
    {
        for (var directory = Path.GetDirectoryName(path); directory != null; directory = Path.GetDirectoryName(directory))
            if (Path.GetFileName(directory) == "src") return Path.GetDirectoryName(directory);
        return null;
    }

    private AndroidPlatformData? Platform(string module)
    {
        var gradleFile = GradleBuild.BuildFiles.Select(f => Path.Combine(module, f)).FirstOrDefault(File.Exists);
        // Without a build file, or when ParseAndroid returns null, compileSdk stays null and the
        // newest installed platform is used.
        var compileSdk = gradleFile == null ? null : GradleBuild.ParseAndroid(File.ReadAllText(gradleFile), new Dictionary<string, string>())?.CompileSdk;
        var data = FindPlatform(module, compileSdk);
        if (data == null) return null;
        // The check and the Load run under one lock, so concurrent requests load each data
        // directory only once.
        using (_gate.EnterScope())
        {
            if (!_platforms.TryGetValue(data, out var platform)) _platforms[data] = platform = AndroidPlatformData.Load(data);
            return platform;
        }
    }

    /// <summary>Exact API level first, otherwise the newest platform installed.</summary>
    internal static string? FindPlatform(string module, int? compileSdk, IReadOnlyList<string>? sdks = null)
    {
        // Callers may pass SDK roots directly; otherwise they are discovered from the module.
        sdks ??= Sdks(module);
        foreach (var sdk in sdks)
        {
            var platforms = Path.Combine(sdk, "platforms");
            if (!Directory.Exists(platforms)) continue;
            var installed = Directory.EnumerateDirectories(platforms).Where(p => Directory.Exists(Path.Combine(p, "data", "res"))).ToList();
            if (compileSdk is { } level)
            {
                // Accepts android-34 as well as dotted names such as android-34.1 for level 34.
                var exact = installed.FirstOrDefault(p => Path.GetFileName(p) == $"android-{level}" || Path.GetFileName(p).StartsWith($"android-{level}.", StringComparison.Ordinal));
                if (exact != null) return Path.Combine(exact, "data");
            }
        }
        // Fallback across every SDK root: the highest numeric level wins, and names whose level
        // does not parse rank as 0.
        return sdks.Where(s => Directory.Exists(Path.Combine(s, "platforms")))
            .SelectMany(s => Directory.EnumerateDirectories(Path.Combine(s, "platforms")))
            .Where(p => Directory.Exists(Path.Combine(p, "data", "res")))
            .OrderByDescending(p => int.TryParse(Path.GetFileName(p)["android-".Length..].Split('.')[0], out var level) ? level : 0)
            .Select(p => Path.Combine(p, "data")).FirstOrDefault();
    }

    private static List<string> Sdks(string module)
    {
        var result = new List<string>();
        // Walks up from the module; the first local.properties with an sdk.dir line wins, and the
        // search stops there.
        for (var directory = module; directory != null; directory = Path.GetDirectoryName(directory))
        {
            var localProperties = Path.Combine(directory, "local.properties");
            if (!File.Exists(localProperties)) continue;
            var match = File.ReadLines(localProperties).Select(l => SdkDir().Match(l)).FirstOrDefault(m => m.Success);
            // Undoes properties-file escaping, so C\:\\Android\\Sdk becomes C:\Android\Sdk.
            if (match != null) { result.Add(match.Groups[1].Value.Replace("\\:", ":").Replace("\\\\", "\\")); break; }
        }
        // Environment roots follow local.properties, and FindPlatform tries roots in list order.
        foreach (var variable in new[] { "ANDROID_HOME", "ANDROID_SDK_ROOT" })
            if (Environment.GetEnvironmentVariable(variable) is { Length: > 0 } v) result.Add(v);
        // defaults Android Studio and the SDK command line tools install to
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        result.AddRange(OperatingSystem.IsWindows()
            ? [Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Android", "Sdk"),
               Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Android", "android-sdk")]
            : OperatingSystem.IsMacOS() ? [Path.Combine(profile, "Library", "Android", "sdk")]
            : [Path.Combine(profile, "Android", "Sdk")]);
        return result;
    }

    [GeneratedRegex("^<([\\w.:\\-]+)")] private static partial Regex ElementName();
    [GeneratedRegex("(?<name>[\\w.:\\-]+)\\s*=\\s*\"(?<value>[^\"]*)$")] private static partial Regex OpenValue();
    /// <summary>
    /// Quoted attribute values are consumed whole, so a &gt; inside quotes does not end a tag.
    /// </summary>
    [GeneratedRegex("<(?<end>/)?(?<name>[\\w.:\\-]+)(?:\"[^\"]*\"|'[^']*'|[^'\">])*?(?<self>/)?>")] private static partial Regex Tag();
    /// <summary>
    /// The lookahead captures a type attribute written before name; the trailing group captures one
    /// written after it.
    /// </summary>
    [GeneratedRegex("<(?<kind>string-array|integer-array|string|color|dimen|style|integer|bool|array|plurals|item)\\b(?:(?=[^>]*?\\btype\\s*=\\s*\"(?<type>[^\"]+)\"))?[^>]*?\\bname\\s*=\\s*\"(?<name>[^\"]+)\"(?:[^>]*?\\btype\\s*=\\s*\"(?<type>[^\"]+)\")?")] private static partial Regex ValueEntry();
    [GeneratedRegex("@\\+id/([\\w.]+)")] private static partial Regex NewId();
    /// <summary>
    /// Captures the value of an sdk.dir line with surrounding whitespace trimmed.
    /// </summary>
    [GeneratedRegex(@"^\s*sdk\.dir\s*=\s*(.+?)\s*$")] private static partial Regex SdkDir();
}
