/*
 * Checks a KaiOS app against the platform's rules and returns BuildProblem diagnostics, each with
 * a file, line, column, severity and KO code. Check runs the manifest.webapp checks when the app
 * targets KaiOS 2.5 and the manifest.webmanifest checks when it targets KaiOS 3, then always scans
 * the source files. The manifest checks read the manifest text only to place diagnostics with
 * LineOf, and parse its JSON separately through KaiOsApp.Parse. Both manifest checks hand launch
 * paths to CheckLaunch and icon paths to CheckIcon. The source scan runs the Gecko 48 regex rules
 * on each file and warns once, after all files, when cloud-phone key handling appears with no
 * KaiOS soft-key handling anywhere.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using TordaTia.Sdk;

namespace TordaTia.Plugin.FeaturePhone;

/// <summary>
/// KaiOS's own rules: KaiOS 2.5 reads manifest.webapp, KaiOS 3 reads
/// manifest.webmanifest, and KaiOS 2.5's browser, Gecko 48, doesn't run
/// what build tools ship.
/// </summary>
static partial class KaiOsChecks
{
    const string Gecko48 = "KaiOS 2.5 (Gecko 48)";

    /// <summary>
    /// Scripts includes .html and .htm so that inline scripts in pages are scanned, and Styles does
    /// the same for inline style blocks.
    /// </summary>
    static readonly string[] Scripts = [".js", ".mjs", ".cjs", ".html", ".htm"];
    static readonly string[] Styles = [".css", ".html", ".htm"];

    /// <summary>
    /// Each rule pairs a code with a regex, a severity, a message and the file extensions it
    /// applies to. The two KO301 entries share one code: the first finds module script tags in
    /// HTML, the second finds import or export lines in script files. CheckSources applies these
    /// rules only when the app targets KaiOS 2.5.
    /// </summary>
    internal static readonly WidgetChecks.Rule[] Gecko48Rules =
    [
        new(
            "KO301",
            ModuleScript(),
            BuildProblemSeverity.Warning,
            "KaiOS 2.5 (Gecko 48) doesn't run JavaScript modules; load plain scripts " +
            "(<script src=\"…\" defer>), or bundle the app for it.",
            [".html", ".htm"]),
        new(
            "KO301",
            ImportExport(),
            BuildProblemSeverity.Warning,
            "KaiOS 2.5 (Gecko 48) doesn't run JavaScript modules (import and export); " +
            "load plain scripts, or bundle the app for it.",
            [".js", ".mjs", ".cjs"]),
        new(
            "KO302",
            OptionalChaining(),
            BuildProblemSeverity.Warning,
            "KaiOS 2.5 (Gecko 48) doesn't have optional chaining (?.); check for null first.",
            Scripts),
        new(
            "KO303",
            NullishCoalescing(),
            BuildProblemSeverity.Warning,
            "KaiOS 2.5 (Gecko 48) doesn't have the ?? operator; use a conditional.",
            Scripts),
        new(
            "KO304",
            AsyncAwait(),
            BuildProblemSeverity.Warning,
            "KaiOS 2.5 (Gecko 48) doesn't have async functions or await (Gecko 52 does); " +
            "use promises with then().",
            [".js", ".mjs", ".cjs"]),
        new(
            "KO305",
            Exponent(),
            BuildProblemSeverity.Warning,
            "KaiOS 2.5 (Gecko 48) doesn't have the ** operator; use Math.pow().",
            [".js", ".mjs", ".cjs"]),
        new(
            "KO306",
            CatchWithoutBinding(),
            BuildProblemSeverity.Warning,
            "KaiOS 2.5 (Gecko 48) needs a name in catch: catch (error) { … }.",
            Scripts),
        new(
            "KO307",
            ObjectSpread(),
            BuildProblemSeverity.Warning,
            "KaiOS 2.5 (Gecko 48) doesn't have object spread ({ ...object }); " +
            "use Object.assign().",
            Scripts),
        new(
            "KO308",
            GridLayout(),
            BuildProblemSeverity.Warning,
            "KaiOS 2.5 (Gecko 48) doesn't have CSS grid or the gap property (Gecko 52 and 63); " +
            "lay out with flexbox and margins.",
            Styles),
    ];

    /// <summary>
    /// Keys reported together by KO205 when absent. The test is json[key] is null, so a key present
    /// with a JSON null value also counts as missing.
    /// </summary>
    static readonly string[] Required3 =
        ["description", "lang", "id", "theme_color", "background_color", "orientation"];

    /// <summary>Everything KaiOS's rules say about an app.</summary>
    public static List<BuildProblem> Check(KaiOsApp app)
    {
        // Both flags can be set, and then both manifests are checked. The manifest checks are
        // iterators, so AddRange is what runs them.
        var problems = new List<BuildProblem>();
        if (app.ForKaiOs2)
            problems.AddRange(CheckWebapp(app));
        if (app.ForKaiOs3)
            problems.AddRange(CheckWebmanifest(app));
        problems.AddRange(CheckSources(app));
        return problems;
    }

    static IEnumerable<BuildProblem> CheckSources(KaiOsApp app)
    {
        (string File, int Line, int Column)? cloudPhoneKey = null;
        // ORed over every file: a soft-key match in any one file silences KO309 for the whole app.
        var kaiOsKeys = false;
        // The app's bin and dist subfolders are passed to SourceFiles as a second argument
        // alongside the app folder.
        foreach (var file in WidgetChecks.SourceFiles(
            app.Folder, [Path.Combine(app.Folder, "bin"), Path.Combine(app.Folder, "dist")]))
        {
            string text;
            // A file that can't be read is skipped without a diagnostic; other exception types
            // still propagate.
            try { text = File.ReadAllText(file); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { continue; }

            if (app.ForKaiOs2)
                foreach (var problem in WidgetChecks.CheckText(file, text, Gecko48Rules))
                    yield return problem;

            // Once a position is stored, later files are no longer searched for cloud-phone keys.
            if (cloudPhoneKey is null)
            {
                var found = WidgetChecks.Find(text, WidgetChecks.CloudPhoneKeys());
                if (found is not null)
                    cloudPhoneKey = (file, found.Value.Line, found.Value.Column);
            }
            kaiOsKeys |= WidgetChecks.KaiOsSoftKey().IsMatch(text);
        }

        // Emitted only after the loop, because a file later in the order could still set
        // kaiOsKeys. At most one KO309 is produced per app.
        if (cloudPhoneKey is { } key && !kaiOsKeys)
            yield return new BuildProblem(
                    key.File, key.Line, key.Column, BuildProblemSeverity.Warning,
                    "KaiOS sends its soft keys as SoftLeft and SoftRight, not Escape " +
                    "or a 'back' event: handle those too.")
                { Code = "KO309" };
    }

    // ---------- KaiOS 2.5: manifest.webapp ----------

    internal static IEnumerable<BuildProblem> CheckWebapp(KaiOsApp app)
    {
        var file = app.Webapp;
        // SafeRead returns an empty string on failure, and LineOf then places every diagnostic at
        // 1,1.
        var text = SafeRead(file);
        var json = KaiOsApp.Parse(file);
        // When Parse gives no object, KO100 at 1,1 is the only result and no other manifest rule
        // runs.
        if (json is null)
        {
            yield return new BuildProblem(file, 1, 1, BuildProblemSeverity.Error,
                    "manifest.webapp isn't a JSON object, so KaiOS 2.5 can't install " +
                    "the app.")
                { Code = "KO100" };
            yield break;
        }

        // A missing name is an error and an overlong one a warning, both KO101; a 24-character
        // name yields "The name is 24 characters".
        if (KaiOsApp.Text(json, "name") is not { } name)
            yield return ProblemAt(
                "name", BuildProblemSeverity.Error, "KO101",
                "manifest.webapp needs a name.");
        else if (name.Length > 20)
            yield return ProblemAt(
                "name", BuildProblemSeverity.Warning, "KO101",
                $"The name is {name.Length} characters; KaiStore takes 20 at most.");

        if (KaiOsApp.Text(json, "description") is null)
            yield return ProblemAt(
                "description", BuildProblemSeverity.Error, "KO102",
                "manifest.webapp needs a description.");

        // launch_path defaults to /index.html, so a manifest without one still needs index.html at
        // the app root.
        foreach (var problem in CheckLaunch(
            app, file, text, "launch_path",
            KaiOsApp.Text(json, "launch_path") ?? "/index.html", "KO103"))
            yield return problem;

        // icons has to be an object keyed by size; an array falls into this same error.
        if (json["icons"] is not JsonObject icons)
            yield return ProblemAt(
                    "icons", BuildProblemSeverity.Error, "KO104",
                    "manifest.webapp needs icons: a 56×56 PNG at least, and 112×112 too, " +
                    "as \"icons\": { \"56\": \"/icons/56.png\", \"112\": \"/icons/112.png\" }.")
                ;
        else
        {
            if (!icons.ContainsKey("56"))
                yield return ProblemAt(
                    "icons", BuildProblemSeverity.Error, "KO104",
                    "KaiOS 2.5 needs a 56×56 icon (\"56\" in icons).");
            if (!icons.ContainsKey("112"))
                yield return ProblemAt(
                    "icons", BuildProblemSeverity.Message, "KO104",
                    "A 112×112 icon (\"112\" in icons) is recommended, and KaiStore asks for one.");

            // A { "56": "/icons/56.png" } map names its size by the key.
            foreach (var (size, icon) in icons)
            {
                // Entries whose value isn't a string or whose key isn't an integer are skipped.
                // For "56": "/icons/56.png", CheckIcon expects a 56×56 PNG; a key such as "56x56"
                // is never checked.
                if (icon is not JsonValue value || !value.TryGetValue<string>(out var src) ||
                    !int.TryParse(size, out var px))
                    continue;
                foreach (var problem in CheckIcon(app, file, text, src, px, px, "KO105"))
                    yield return problem;
            }
        }

        // A developer that is missing, isn't an object, or has no name all give the same KO106.
        var developer = json["developer"] as JsonObject;
        if (developer is null || KaiOsApp.Text(developer, "name") is null)
            yield return ProblemAt(
                "developer", BuildProblemSeverity.Warning, "KO106",
                "manifest.webapp should have a developer with a name: " +
                "\"developer\": { \"name\": \"…\", \"url\": \"…\" }.");

        var version = KaiOsApp.Text(json, "version");
        // For example, 1.0.0 and 2 pass DottedVersion, while v1 or 1.0-beta give the second
        // warning.
        if (version is null)
            yield return ProblemAt(
                "version", BuildProblemSeverity.Warning, "KO107",
                "manifest.webapp should have a version, such as 1.0.0: KaiStore needs one, " +
                "and updates compare it.");
        else if (!DottedVersion().IsMatch(version))
            yield return ProblemAt(
                "version", BuildProblemSeverity.Warning, "KO107",
                $"The version ({version}) should be integers separated by dots, such as 1.0.0.");

        // An absent type is treated as web and passes.
        var type = KaiOsApp.Text(json, "type") ?? "web";
        // Any other value, such as hosted, is an error; certified is accepted but warned about.
        if (type is not "web" and not "privileged" and not "certified")
            yield return ProblemAt(
                "type", BuildProblemSeverity.Error, "KO108",
                $"The type ({type}) has to be web, privileged or certified.");
        else if (type == "certified")
            yield return ProblemAt(
                "type", BuildProblemSeverity.Warning, "KO108",
                "Certified apps are for the phone's own apps: KaiOS installs them only on " +
                "developer devices, and KaiStore doesn't take them.");

        var locale = KaiOsApp.Text(json, "default_locale");
        // Locale rules run only when locales is an object; a default_locale without locales is
        // never checked.
        if (json["locales"] is JsonObject locales)
        {
            if (locale is null)
                yield return ProblemAt(
                    "locales", BuildProblemSeverity.Warning, "KO109",
                    "manifest.webapp has locales but no default_locale: name the language " +
                    "its own fields are in.");
            else if (!locales.ContainsKey(locale))
                yield return ProblemAt(
                    "default_locale", BuildProblemSeverity.Warning, "KO109",
                    $"default_locale ({locale}) isn't one of the locales.");

            foreach (var (_, entry) in locales)
            {
                var subtitle = KaiOsApp.Text(entry as JsonObject, "subtitle");
                // Each locale's subtitle is limited to 40 characters, the same limit as the
                // top-level subtitle checked below.
                if (subtitle is not null && subtitle.Length > 40)
                    yield return ProblemAt(
                        "subtitle", BuildProblemSeverity.Warning, "KO110",
                        $"A subtitle is {subtitle.Length} characters; KaiOS takes 40 at most.");
            }
        }

        var subtitleBase = KaiOsApp.Text(json, "subtitle");
        if (subtitleBase is not null && subtitleBase.Length > 40)
            yield return ProblemAt(
                "subtitle", BuildProblemSeverity.Warning, "KO110",
                $"The subtitle is {subtitleBase.Length} characters; KaiOS takes 40 at most.");

        // A problem at the place where its manifest line declares a value.
        BuildProblem ProblemAt(
            string key, BuildProblemSeverity severity, string code, string message)
        {
            // Captures file and text from the enclosing method. The position is the first
            // occurrence of the quoted key anywhere in the text, so "name" can land inside
            // developer if that object comes first.
            var (line, column) = LineOf(text, key);
            return Problem(file, line, column, severity, code, message);
        }
    }

    // ---------- KaiOS 3.0: manifest.webmanifest ----------

    internal static IEnumerable<BuildProblem> CheckWebmanifest(KaiOsApp app)
    {
        var file = app.Webmanifest;
        var text = SafeRead(file);
        var json = KaiOsApp.Parse(file);
        // As with manifest.webapp, an unparsable manifest stops with one error at 1,1.
        if (json is null)
        {
            yield return new BuildProblem(file, 1, 1, BuildProblemSeverity.Error,
                    "manifest.webmanifest isn't a JSON object, so KaiOS 3 can't install " +
                    "the app.")
                { Code = "KO200" };
            yield break;
        }

        // name or short_name, and short_name at most 12 characters.
        if (KaiOsApp.Text(json, "name") is null && KaiOsApp.Text(json, "short_name") is null)
            yield return ProblemAt(
                "name", BuildProblemSeverity.Error, "KO201",
                "manifest.webmanifest needs a name or a short_name.");
        // Checked independently of the rule above: a 15-character short_name warns even when name
        // is present.
        if (KaiOsApp.Text(json, "short_name") is { } shortName && shortName.Length > 12)
            yield return ProblemAt(
                "short_name", BuildProblemSeverity.Warning, "KO201",
                $"The short_name is {shortName.Length} characters; KaiOS says 12 at most.");

        // Unlike launch_path, start_url has no default, so its absence is an error and CheckLaunch
        // isn't called.
        if (KaiOsApp.Text(json, "start_url") is not { } startUrl)
            yield return ProblemAt(
                    "start_url", BuildProblemSeverity.Error, "KO202",
                    "manifest.webmanifest needs a start_url, such as /index.html.")
                ;
        else
            foreach (var problem in CheckLaunch(app, file, text, "start_url", startUrl, "KO202"))
                yield return problem;

        // A missing icons value, a non-array and an empty array all give the same KO203 error.
        if (json["icons"] is not JsonArray icons || icons.Count == 0)
            yield return ProblemAt(
                    "icons", BuildProblemSeverity.Error, "KO203",
                    "manifest.webmanifest needs icons: " +
                    "[{ \"src\": \"/icons/56.png\", \"type\": \"image/png\", \"sizes\": \"56x56\" }, …], " +
                    "with 56×56 and 112×112.")
                ;
        else
        {
            // Case-insensitive, so "56X56" satisfies the 56x56 check below.
            var sizes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var icon in icons.OfType<JsonObject>())
            {
                var src = KaiOsApp.Text(icon, "src");
                // Sizes are collected before the src check, so an icon without src still counts
                // toward the 56x56 and 112x112 checks.
                var declared = KaiOsApp.Text(icon, "sizes") ?? "";
                foreach (var token in declared.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                    sizes.Add(token);
                if (src is null)
                    continue;
                // IconSize is anchored to the whole string, so "56x56 112x112" doesn't match; the
                // size becomes (0, 0) and CheckIcon skips the dimension comparison.
                var match = IconSize().Match(declared);
                var (w, h) = match.Success
                    ? (int.Parse(match.Groups[1].Value), int.Parse(match.Groups[2].Value))
                    : (0, 0);
                foreach (var problem in CheckIcon(app, file, text, src, w, h, "KO204"))
                    yield return problem;
            }

            // Missing 56x56 is a warning here, not the error that KaiOS 2.5 gets.
            if (!sizes.Contains("56x56"))
                yield return ProblemAt(
                    "icons", BuildProblemSeverity.Warning, "KO203",
                    "KaiOS 3 shows a 56×56 icon: add one with \"sizes\": \"56x56\".");
            if (!sizes.Contains("112x112"))
                yield return ProblemAt(
                    "icons", BuildProblemSeverity.Message, "KO203",
                    "A 112×112 icon (\"sizes\": \"112x112\") is recommended too.");
        }

        // Missing keys are listed in Required3 order in a single warning at 1,1 instead of one per
        // key.
        var missing = Required3.Where(key => json[key] is null).ToList();
        if (missing.Count > 0)
            yield return new BuildProblem(
                    file, 1, 1, BuildProblemSeverity.Warning,
                    "KaiOS 3.0's manifest page lists these as required, and they're missing: " +
                    string.Join(", ", missing) + ".")
                { Code = "KO205" };

        if (json["b2g_features"] is not JsonObject features)
            yield return ProblemAt(
                "b2g_features", BuildProblemSeverity.Warning, "KO206",
                "manifest.webmanifest should have b2g_features, KaiOS's own settings, " +
                "with the developer's name.");
        else
        {
            // Only developer inside b2g_features is checked; a top-level developer doesn't satisfy
            // this.
            var developer = features["developer"] as JsonObject;
            if (developer is null || KaiOsApp.Text(developer, "name") is null)
                yield return ProblemAt(
                    "b2g_features", BuildProblemSeverity.Warning, "KO206",
                    "b2g_features should have a developer with a name: \"developer\": " +
                    "{ \"name\": \"…\", \"url\": \"…\" }.");
        }

        // A problem at the place where its manifest line declares a value.
        BuildProblem ProblemAt(
            string key, BuildProblemSeverity severity, string code, string message)
        {
            var (line, column) = LineOf(text, key);
            return Problem(file, line, column, severity, code, message);
        }
    }

    // ---------- shared ----------

    static IEnumerable<BuildProblem> CheckLaunch(
        KaiOsApp app, string file, string text, string key, string path, string code)
    {
        // Every problem from this method sits where the key is declared, not where the path value
        // is.
        var (line, column) = LineOf(text, key);
        // Any path containing :// is treated as a URL; after that error no further checks run.
        if (path.Contains("://"))
        {
            yield return Problem(
                file, line, column, BuildProblemSeverity.Error, code,
                $"{key} ({path}) has to be a path in the app's package, such as /index.html.");
            yield break;
        }
        // A relative path only warns and is still resolved and checked below.
        if (!path.StartsWith('/'))
            yield return Problem(
                file, line, column, BuildProblemSeverity.Warning, code,
                $"{key} ({path}) should start with /: it's absolute from the app's origin.");
        var target = app.Resolve(path);
        // A directory resolves to its index.html, so "/app/" must contain app/index.html.
        if (Directory.Exists(target))
            target = Path.Combine(target, "index.html");
        if (!File.Exists(target))
            yield return Problem(
                file, line, column, BuildProblemSeverity.Error, code,
                $"{key} ({path}) isn't in the app's folder.");
    }

    static IEnumerable<BuildProblem> CheckIcon(
        KaiOsApp app, string file, string text, string path, int width, int height, string code)
    {
        // Searches for the path text in quotes, so the diagnostic sits on the icon's value; when
        // the same path appears twice, the first occurrence wins.
        var (line, column) = LineOf(text, path);
        if (!path.StartsWith('/'))
            yield return Problem(
                file, line, column, BuildProblemSeverity.Warning, code,
                $"The icon's path ({path}) should start with /: it's absolute from the app's " +
                "origin.");
        var target = app.Resolve(path);
        // When the file is missing, the PNG and size checks are skipped.
        if (!File.Exists(target))
        {
            yield return Problem(
                file, line, column, BuildProblemSeverity.Error, code,
                $"The icon {path} isn't in the app's folder.");
            yield break;
        }
        // Png.SizeOf gives no size for files it can't read as PNG, and this ends the check.
        if (Png.SizeOf(target) is not { } size)
        {
            yield return Problem(
                file, line, column, BuildProblemSeverity.Warning, code,
                $"The icon {path} isn't a PNG; KaiOS's icons are PNGs.");
            yield break;
        }
        // A width of 0 means no size was declared, so nothing is compared. A manifest entry of 56
        // on a 60×60 file gives "is 60×60, not the 56×56".
        if (width > 0 && (size.Width != width || size.Height != height))
            yield return Problem(
                file, line, column, BuildProblemSeverity.Warning, code,
                $"The icon {path} is {size.Width}×{size.Height}, not the {width}×{height} " +
                "the manifest says.");
    }

    /// <summary>
    /// Sets Code through an initializer because the BuildProblem constructor used here has no code
    /// parameter.
    /// </summary>
    static BuildProblem Problem(
        string file, int line, int column, BuildProblemSeverity severity, string code, string message) =>
        new(file, line, column, severity, message) { Code = code };

    /// <summary>
    /// Catches only IO and permission errors; the empty result makes LineOf fall back to 1,1.
    /// </summary>
    static string SafeRead(string file)
    {
        try { return File.ReadAllText(file); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return ""; }
    }

    // Where a key is declared, to put a diagnostic on the line that needs the
    // change rather than at the top of the file.
    static (int Line, int Column) LineOf(string text, string key)
    {
        // Ordinal search for the key wrapped in double quotes; it matches a value equal to the key
        // just as well as a property name.
        var placement = text.IndexOf("\"" + key + "\"", StringComparison.Ordinal);
        if (placement < 0)
            return (1, 1);
        var line = 1;
        var start = 0;
        for (var i = 0; i < placement; i++)
            if (text[i] == '\n') { line++; start = i + 1; }
        return (line, placement - start + 1);
    }

    /// <summary>
    /// Matches "1" and "1.0.0"; "1.", ".1" and an empty string fail.
    /// </summary>
    [GeneratedRegex(@"^\d+(\.\d+)*$")]
    private static partial Regex DottedVersion();

    /// <summary>
    /// Case-insensitive and whole-string, so "56X56" matches and yields 56 and 56 from its two
    /// groups.
    /// </summary>
    [GeneratedRegex(@"^(\d+)x(\d+)$", RegexOptions.IgnoreCase)]
    private static partial Regex IconSize();

    /// <summary>
    /// Looks for type=module inside one opening script tag, quoted or not, since [^&gt;]* can't
    /// cross the tag's end.
    /// </summary>
    [GeneratedRegex(
        @"<script\b[^>]*\btype\s*=\s*[""']?module\b",
        RegexOptions.IgnoreCase)]
    private static partial Regex ModuleScript();

    // A line that starts an import or export statement.
    [GeneratedRegex(
        @"^\s*(?:import\s*[\w{*'""]|export\s+(?:default\b|const\b|let\b|var\b|function\b|" +
        @"class\b|async\b|\{|\*))")]
    private static partial Regex ImportExport();

    // ?. not followed by a digit (x?.5:b is a ternary with a number).
    [GeneratedRegex(@"\?\.(?!\d)")]
    private static partial Regex OptionalChaining();

    /// <summary>
    /// Matches any two question marks in a row, including those in ??=.
    /// </summary>
    [GeneratedRegex(@"\?\?")]
    private static partial Regex NullishCoalescing();

    // async function, async (…) => or async x => as well as await.
    [GeneratedRegex(
        @"\basync\s+(?:function\b|\(|[A-Za-z_$][\w$]*\s*=>)|\bawait\s+[\w$([]")]
    private static partial Regex AsyncAwait();

    [GeneratedRegex(@"(?<![/*])\*\*(?![/*])")]
    private static partial Regex Exponent();

    /// <summary>
    /// Matches catch followed directly by a brace; catch (e) { doesn't match.
    /// </summary>
    [GeneratedRegex(@"\bcatch\s*\{")]
    private static partial Regex CatchWithoutBinding();

    /// <summary>
    /// Requires a brace before the three dots, so { ...a } matches, while [...a] and f(...a) don't.
    /// </summary>
    [GeneratedRegex(@"\{\s*\.\.\.[A-Za-z_$]")]
    private static partial Regex ObjectSpread();

    // Standalone grid and gap: grid-template-columns already usually has
    // a display: grid sibling rule, and row-gap implies gap.
    [GeneratedRegex(
        @"\bdisplay\s*:\s*(?:inline-)?grid\b|" +
        @"(?<![\w-])(?:row-|column-)?gap\s*:",
        RegexOptions.IgnoreCase)]
    private static partial Regex GridLayout();
}
