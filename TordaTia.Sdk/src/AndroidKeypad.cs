using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace TordaTia.Sdk;

// Android: a keypad phone's nav buttons send the soft keys, the D-pad and Enter, but no touch, so
// an app needs a touch alternative for anything it drives by gesture or pointer.
public static partial class AndroidKeypad
{
    // What a keypad phone can't use, surfaced line by line.
    private static readonly Rule[] Rules =
    {
        // Surfaced, not judged: the app may still have a key alternative.
        new("AK002", Gesture(), "A touch gesture: a keypad phone has no touch screen, so give this a key alternative (a control the D-pad can reach, or a key)."),
        new("AK003", Unfocusable(), "This can't take focus, so a keypad phone's D-pad can't reach it."),
    };

    /// <summary>
    /// Only these extensions are read; any other file is never opened, whatever it holds.
    /// </summary>
    private static readonly string[] SourceExtensions = { ".kt", ".java", ".cs", ".xml", ".xaml" };
    /// <summary>
    /// Matched on a folder's own name at any depth, case-insensitively, so build output and test
    /// sources are never checked; "app/src/test" is skipped whole.
    /// </summary>
    private static readonly HashSet<string> SkippedFolders = new(StringComparer.OrdinalIgnoreCase) { "bin", "obj", "build", ".gradle", ".git", ".idea", ".vs", ".kotlin", "node_modules", "test", "androidTest" };

    /// <summary>
    /// Findings only for an app meant for a keypad phone; a missing folder gives an empty list
    /// rather than an exception.
    /// </summary>
    public static IReadOnlyList<BuildProblem> Check(string projectFolder)
    {
        if (!Directory.Exists(projectFolder))
        {
            return Array.Empty<BuildProblem>();
        }

        var files = new List<(string Path, string[] Lines)>();
        foreach (var file in SourceFiles(projectFolder))
        {
            try
            {
                // Splitting on '\n' keeps a trailing '\r' on CRLF lines, but line numbers still
                // count the same.
                files.Add((file, File.ReadAllText(file).Split('\n')));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
        }

        // The manifest decides whether touch is optional; an app that neither makes it so nor handles the soft keys isn't meant for a keypad phone.
        var manifests = files.Where(s => Path.GetFileName(s.Path).Equals("AndroidManifest.xml", StringComparison.OrdinalIgnoreCase)).ToList();
        // Lines are joined again so a uses-feature element spread over several lines still
        // matches.
        var optional = manifests.Any(m => OptionalTouch().IsMatch(string.Join('\n', m.Lines)));
        // The first soft-key use in enumeration order, which is ordinal and so the same on every
        // run; AK001 is placed there.
        var first = files.Select(s => Find(s.Path, s.Lines, SoftKey())).FirstOrDefault(f => f.HasValue);
        if (!optional && !first.HasValue)
        {
            return Array.Empty<BuildProblem>();
        }

        var issues = new List<BuildProblem>();
        // AK001 only when touch isn't optional: soft keys are handled, but Google Play would still
        // hide the app.
        if (!optional && first.HasValue)
        {
            var (manifestPath, line, column) = first.Value;
            issues.Add(new BuildProblem(manifestPath, line, column, BuildProblemSeverity.Warning, "This app handles a keypad phone's soft keys, but its manifest doesn't make the touch screen optional, so Google Play won't offer it to phones without one. Add <uses-feature android:name=\"android.hardware.touchscreen\" android:required=\"false\" /> to AndroidManifest.xml.") { Code = "AK001" });
        }

        foreach (var (path, lines) in files)
        {
            // Layout XML gets both checks, without double findings: the line rule needs false
            // right after '=', so a quoted android:focusable="false" is left to the layout check.
            if (Path.GetExtension(path).Equals(".xml", StringComparison.OrdinalIgnoreCase))
            {
                issues.AddRange(UnfocusableInLayout(path, string.Join('\n', lines)));
            }

            foreach (var rule in Rules)
            {
                for (var index = 0; index < lines.Length; index++)
                {
                    // Only whole comment lines are skipped; a trailing comment after code is still
                    // searched.
                    if (IsComment(lines[index]))
                    {
                        continue;
                    }

                    // Every match on a line is its own finding, so one line can give several.
                    foreach (Match match in rule.Pattern.Matches(lines[index]))
                    {
                        // Line and column are 1-based, as compiler output expects.
                        issues.Add(new BuildProblem(path, index + 1, match.Index + 1, BuildProblemSeverity.Warning, rule.Message) { Code = rule.Code });
                    }
                }
            }
        }

        return issues;
    }

    private static readonly XNamespace Android = "http://schemas.android.com/apk/res/android";
    private static readonly HashSet<string> Controls = new(new[]
    {
        "Button", "ImageButton", "MaterialButton", "EditText", "TextInputEditText", "AutoCompleteTextView", "CheckBox",
        "MaterialCheckBox", "RadioButton", "Switch", "SwitchCompat", "SwitchMaterial", "MaterialSwitch", "ToggleButton",
        "Spinner", "SeekBar", "RatingBar", "Chip", "FloatingActionButton", "ExtendedFloatingActionButton",
    }, StringComparer.Ordinal);

    // A layout element that can't take focus defeats a keypad phone's D-pad, which has no touch to reach it otherwise.
    private static IEnumerable<BuildProblem> UnfocusableInLayout(string file, string text)
    {
        XDocument document;
        try
        {
            // Line info, so a finding says where in the layout; without it every one says line 1.
            document = XDocument.Parse(text, LoadOptions.SetLineInfo);
        }
        catch (XmlException)
        {
            yield break;
        }

        foreach (var element in document.Descendants())
        {
            // Only an explicit focusable="false", in any case; an absent attribute is left alone.
            if (!string.Equals((string?)element.Attribute(Android + "focusable"), "false", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // A fully qualified tag keeps only its last part:
            // "com.google.android.material.button.MaterialButton" gives "MaterialButton"; with no
            // dot, LastIndexOf's -1 plus 1 keeps the whole name.
            var name = element.Name.LocalName[(element.Name.LocalName.LastIndexOf('.') + 1)..];
            // Focusable by default and made so by an action: focusable="false" there only says it can't be used.
            if (!Controls.Contains(name) && element.Attribute(Android + "onClick") is null && !string.Equals((string?)element.Attribute(Android + "clickable"), "true", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var info = (IXmlLineInfo)element;
            yield return new BuildProblem(file, info.LineNumber, info.LinePosition, BuildProblemSeverity.Warning, $"This {name} can't take focus (android:focusable=\"false\"), so a keypad phone's D-pad can't reach it.") { Code = "AK003" };
        }
    }

    /// <summary>
    /// The first match in one file, skipping comment lines; null when the file has none.
    /// </summary>
    private static (string Path, int Line, int Column)? Find(string file, string[] lines, Regex pattern)
    {
        for (var index = 0; index < lines.Length; index++)
        {
            if (IsComment(lines[index]))
            {
                continue;
            }

            var match = pattern.Match(lines[index]);
            if (match is { Success: true })
            {
                return (file, index + 1, match.Index + 1);
            }
        }

        return null;
    }

    // A remark often shows the call to avoid; a line that is one isn't a finding.
    private static bool IsComment(string line)
    {
        var trimmed = line.TrimStart();
        // A line starting with '*' is taken as the inside of a block comment.
        return trimmed.StartsWith("//", StringComparison.Ordinal) || trimmed.StartsWith("/*", StringComparison.Ordinal) || trimmed.StartsWith('*') || trimmed.StartsWith("<!--", StringComparison.Ordinal);
    }

    // Ordinal order and skipped build folders: set up the same on every platform.
    private static IEnumerable<string> SourceFiles(string folder)
    {
        // Subfolders are walked by hand so skipped folders are never entered; unreadable ones are
        // passed over.
        var options = new EnumerationOptions { IgnoreInaccessible = true };
        var pending = new Stack<string>(new[] { folder });
        while (pending.Count > 0)
        {
            var current = pending.Pop();
            foreach (var file in Directory.EnumerateFiles(current, "*", options).Order(StringComparer.Ordinal))
            {
                if (SourceExtensions.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase))
                {
                    yield return file;
                }
            }

            // Pushed in descending order so they pop in ascending order: "a" is walked, with all
            // its subfolders, before "b".
            foreach (var subFolder in Directory.EnumerateDirectories(current, "*", options).OrderDescending(StringComparer.Ordinal))
            {
                if (!SkippedFolders.Contains(Path.GetFileName(subFolder)))
                {
                    pending.Push(subFolder);
                }
            }
        }
    }

    // Compiler-style, so a finding opens where it is and Parse reads it back.
    public static string Format(BuildProblem problem) => $"{problem.Path}({problem.Line},{problem.Column}): {(problem.Severity == BuildProblemSeverity.Error ? "error" : "warning")} {problem.Code}: {problem.Message}";

    public static BuildProblem? Parse(string line)
    {
        // Null for any line not in Format's shape, including one whose code isn't AK and three
        // digits.
        var match = Formatted().Match(line);
        if (match is not { Success: true })
        {
            return null;
        }

        // A line or column too long for an int makes int.Parse throw rather than return null.
        return new BuildProblem(match.Groups["file"].Value, int.Parse(match.Groups["line"].Value, System.Globalization.CultureInfo.InvariantCulture), int.Parse(match.Groups["column"].Value, System.Globalization.CultureInfo.InvariantCulture), match.Groups["severity"].Value == "error" ? BuildProblemSeverity.Error : BuildProblemSeverity.Warning, match.Groups["message"].Value) { Code = match.Groups["code"].Value };
    }

    /// <summary>
    /// The lazy file group ends at the first "(digits,digits): " that lets the rest match, so
    /// "a(1).kt(3,4): ..." still reads as file "a(1).kt".
    /// </summary>
    [GeneratedRegex(@"^(?<file>.+?)\((?<line>\d+),(?<column>\d+)\): (?<severity>error|warning) (?<code>AK\d{3}): (?<message>.+)$")]
    private static partial Regex Formatted();

    // Kotlin/Java (KEYCODE_SOFT_LEFT/-_RIGHT) and Xamarin.Android (Keycode.SoftLeft/-_Right) both.
    [GeneratedRegex(@"\bKEYCODE_SOFT_(?:LEFT|RIGHT)\b|\bKeycode\.Soft(?:Left|Right)\b")]
    private static partial Regex SoftKey();

    // touchscreen declared, but not required: android:required="false" next to it, either order.
    [GeneratedRegex(@"android\.hardware\.touchscreen""[^>]*android:required\s*=\s*""false""|android:required\s*=\s*""false""[^>]*android\.hardware\.touchscreen""")]
    private static partial Regex OptionalTouch();

    // Touch surface: Compose's pointerInput, Android's setOnTouchListener/GestureDetector, DotNet's SwipeGestureRecognizer/TouchBehavior/SwipeView.
    [GeneratedRegex(@"\bpointerInput\s*\(|\b(?:draggable|anchoredDraggable|swipeable|transformable)\s*\(|\bSwipeToDismissBox\b|\bonLongClick\s*=|\bsetOnTouchListener\b|\bsetOnLongClickListener\b|\bGestureDetector(?:Compat)?\b|\.Touch\s*\+=|\.LongClick\s*\+=|\b(?:Swipe|Pan|Pinch|Drag|Drop)GestureRecognizer\b|<SwipeView\b")]
    private static partial Regex Gesture();

    // Nothing can take focus: Compose, Android's views in code, Kotlin property, and the layout and a view's own setting.
    [GeneratedRegex(@"\bisFocusable\s*=\s*false\b|\bsetFocusable\(\s*false\s*\)|\bFocusable\s*=\s*false\b|\bfocusable\(\s*(?:enabled\s*=\s*)?false\s*\)|\bcanFocus\s*=\s*false\b|\bIsTabStop\s*=\s*""False""", RegexOptions.IgnoreCase)]
    private static partial Regex Unfocusable();

    private sealed record Rule(string Code, Regex Pattern, string Message);
}
