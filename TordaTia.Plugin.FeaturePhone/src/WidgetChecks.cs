using System.Buffers.Binary;
using System.Text.RegularExpressions;
using TordaTia.Sdk;

namespace TordaTia.Plugin.FeaturePhone;

/// <summary>
/// What a Cloud Phone widget can and can't use (cloudphone.tech): what to say about http://, the soft
/// keys, Web Audio, MSE, DRM, WebRTC, range inputs, and the media playbackRate/volume.
/// </summary>
internal static partial class WidgetChecks
{
    // Cloud Phone's soft keys arrive as Escape (left) and a 'back' event on window (right), so a KaiOS
    // widget's SoftLeft/SoftRight handling never fires.
    private const string SoftKeysCode = "CP109";

    // Markup only, checked as is (not quote-aware), so CP105's type={'range'} templates still match.
    internal static readonly string[] Markup = [ ".html", ".htm", ".vue", ".svelte", ".jsx", ".tsx" ];

    internal static readonly Rule[] Rules =
    [
        // AudioContext is Web Audio, which Cloud Phone doesn't support (cloudphone.tech/docs/api). Word
        // boundaries keep longer names such as myAudioContext from firing.
        new("CP101",
            WebAudio(),
            BuildProblemSeverity.Warning,
            "Cloud Phone doesn't support Web Audio (AudioContext); play sound with an <audio> element."),
        // MSE plays MP4 (H.264/AAC) and HLS (cloudphone.tech/docs/api).
        new("CP102",
            MediaSource(),
            BuildProblemSeverity.Warning,
            "Cloud Phone doesn't support Media Source Extensions; play MP4 (H.264 and AAC) or HLS in a <video> or <audio> element."),
        new("CP103",
            Drm(),
            BuildProblemSeverity.Warning,
            "Cloud Phone doesn't support Encrypted Media Extensions (DRM)."),
        // Only the microphone's getUserMedia, from Cloud Phone 3.0 (cloudphone.tech/docs/api).
        new("CP104",
            WebRtc(),
            BuildProblemSeverity.Warning,
            "Cloud Phone doesn't support WebRTC connections (only the microphone's getUserMedia, from Cloud Phone 3.0)."),
        // The D-pad moves focus between interactive elements only (cloudphone.tech/docs/design).
        new("CP105",
            RangeInput(),
            BuildProblemSeverity.Warning,
            "Cloud Phone doesn't support <input type=\"range\">; use buttons the D-pad can reach.",
            Markup),
        // Media elements ignore playbackRate everywhere in Cloud Phone (cloudphone.tech/docs/api).
        new("CP106",
            PlaybackRate(),
            BuildProblemSeverity.Warning,
            "Cloud Phone ignores a media element's playbackRate."),
        // Nor its volume: volumeManager changes the device's (cloudphone.tech/docs/api).
        new("CP107",
            Volume(),
            BuildProblemSeverity.Warning,
            "Cloud Phone ignores a media element's volume; navigator.volumeManager.requestUp() and requestDown() change the phone's."),
        new("CP108",
            Persist(),
            BuildProblemSeverity.Message,
            "navigator.storage.persist() is always false on Cloud Phone, and users can clear a widget's data."),
        // Cloud Phone doesn't load HTTP (cloudphone.tech): TLS 1.2 or 1.3 only.
        new("CP110",
            PlainHttp(),
            BuildProblemSeverity.Warning,
            "Cloud Phone loads only HTTPS (TLS 1.2 or 1.3); an http:// address won't load."),
        // Dark-scheme styles, which the engine never applies.
        new("CP111",
            DarkScheme(),
            BuildProblemSeverity.Message,
            "Cloud Phone always reports prefers-color-scheme: light, so these styles never apply there."),
    ];

    [GeneratedRegex(@"\b(?:webkit)?AudioContext\b")]
    private static partial Regex WebAudio();

    /// <summary>
    /// Matches MediaSource and ManagedMediaSource, but not longer identifiers that start with them.
    /// </summary>
    [GeneratedRegex(@"\b(?:Managed)?MediaSource\b(?!Handle)")]
    private static partial Regex MediaSource();

    [GeneratedRegex(@"\brequestMediaKeySystemAccess\b")]
    private static partial Regex Drm();

    [GeneratedRegex(@"\bRTC(?:PeerConnection|DataChannel)\b")]
    private static partial Regex WebRtc();

    /// <summary>
    /// Matches type="range", type='range', type=range and type={'range'}, in any case.
    /// </summary>
    [GeneratedRegex(@"\btype\s*=\s*[""'{]?\s*[""']?range\b", RegexOptions.IgnoreCase)]
    private static partial Regex RangeInput();

    /// <summary>
    /// The lookahead leaves out == and === comparisons; only assignments are reported.
    /// </summary>
    [GeneratedRegex(@"\.playbackRate\s*=(?!=)")]
    private static partial Regex PlaybackRate();

    [GeneratedRegex(@"\.volume\s*=(?!=)")]
    private static partial Regex Volume();

    [GeneratedRegex(@"\bnavigator\.storage\.persist\s*\(")]
    private static partial Regex Persist();

    [GeneratedRegex(@"\bhttp://(?!localhost\b|127\.0\.0\.1\b|\[::1\]|www\.w3\.org/)", RegexOptions.IgnoreCase)]
    private static partial Regex PlainHttp();

    [GeneratedRegex(@"prefers-color-scheme\s*:\s*dark", RegexOptions.IgnoreCase)]
    private static partial Regex DarkScheme();

    // The string keys naming KaiOS's soft keys ("SoftLeft"/"SoftRight"), and Cloud Phone's: "Escape" for
    // the left key and the 'back' event on window for the right one (cloudphone.tech/docs/api).
    [GeneratedRegex(@"[""'`]Soft(?:Left|Right)[""'`]")]
    internal static partial Regex KaiOsSoftKey();

    [GeneratedRegex(@"[""'`](?:Escape|back)[""'`]")]
    internal static partial Regex CloudPhoneKeys();

    // The files to check: a widget's source when it has a package.json, the whole served folder when it
    // doesn't (cloudphone.tech/docs/getting-started) -- that's what's compiled, or what's shipped. (The
    // feature phone plugin's job, so the SDK doesn't know about widgets.)
    public static List<BuildProblem> Check(Widget widget)
    {
        // The icon rules are about what's shipped: the developer console's 80×80 and 1 MB
        // (cloudphone.tech/docs/getting-started). The URL's warning rides along here.
        var results = new List<BuildProblem>();

        (string Path, int Line, int Column)? softKeys = null;
        bool cloudPhoneKeys = false;
        foreach (var file in SourceFiles(widget))
        {
            string text;
            try
            {
                text = File.ReadAllText(file);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // An unreadable file gives no finding and is simply left out.
                continue;
            }

            results.AddRange(CheckText(file, text));

            // ??= stops calling Find once a hit is kept, so the warning points at the first KaiOS
            // soft-key name in walk order.
            softKeys ??= Find(text, KaiOsSoftKey()) is { } position ? (file, position.Line, position.Column) : null;
            // One Escape or 'back' string in any file is enough to drop the soft-key warning for
            // the whole widget.
            cloudPhoneKeys |= CloudPhoneKeys().IsMatch(text);
        }

        // The warning needs a KaiOS soft-key name and no Cloud Phone key name anywhere.
        if (softKeys is (var naming, var line, var column) && !cloudPhoneKeys)
        {
            results.Add(new(naming, line, column, BuildProblemSeverity.Warning,
                "Cloud Phone has no SoftLeft or SoftRight keys: its left soft key arrives as the Escape key, and its right one as a 'back' event on window.")
            { Code = SoftKeysCode });
        }

        results.AddRange(CheckWidget(widget));
        return results;
    }

    // The rules that apply to the file's extension, line by line, skipping comment lines.
    internal static IEnumerable<BuildProblem> CheckText(string file, string text, IEnumerable<Rule> rules)
    {
        string extension = Path.GetExtension(file).ToLowerInvariant();
        // With CRLF files each line keeps a trailing '\r', which doesn't move a match's column.
        string[] lines = text.Split('\n');
        // Findings come out grouped by rule in Rules order, then by line.
        foreach (var rule in rules.Where(rule => rule.Extensions is null || rule.Extensions.Contains(extension)))
        {
            for (int index = 0; index < lines.Length; index++)
            {
                if (IsComment(lines[index]))
                {
                    continue;
                }

                foreach (Match match in rule.Pattern.Matches(lines[index]))
                {
                    // Line and column are 1-based; the column counts leading whitespace.
                    yield return new(file, index + 1, match.Index + 1, rule.Severity, rule.Message) { Code = rule.Code };
                }
            }
        }
    }

    // With the default rules.
    internal static IEnumerable<BuildProblem> CheckText(string file, string text) => CheckText(file, text, Rules);

    // The first match of what names the soft keys, so a KaiOS-only widget can point at the string.
    internal static (int Line, int Column)? Find(string text, Regex pattern)
    {
        string[] lines = text.Split('\n');
        for (int index = 0; index < lines.Length; index++)
        {
            if (!IsComment(lines[index]) && pattern.Match(lines[index]) is { Success: true } found)
            {
                return (index + 1, found.Index + 1);
            }
        }

        return null;
    }

    // Comments are prose (a banner comment naming the soft keys, say), so their text can't show "missing".
    internal static bool IsComment(string line)
    {
        string trimmed = line.TrimStart();
        return trimmed.StartsWith("//", StringComparison.Ordinal)
                    || trimmed.StartsWith("/*", StringComparison.Ordinal)
                    || trimmed.StartsWith('*')
                    || trimmed.StartsWith("<!--", StringComparison.Ordinal);
    }

    // The widget setup problems Check folds in, against the widget alone.
    internal static IEnumerable<BuildProblem> CheckWidget(Widget widget)
    {
        string icon = widget.IconPath;
        if (!File.Exists(icon))
        {
            yield return new(widget.File, 1, 1, BuildProblemSeverity.Warning,
                $"The widget's icon ({widget.Icon}) wasn't found; the developer console needs an 80×80 PNG of 1 MB or less.")
            { Code = "CP120" };
        }
        else if (IconProblem(icon) is { } wrong)
        {
            yield return new(icon, 0, 0, BuildProblemSeverity.Warning, wrong) { Code = "CP121" };
        }

        if (widget.Url is null)
        {
            yield return new(widget.File, 1, 1, BuildProblemSeverity.Message,
                "The widget has no URL yet: register it at https://www.cloudphone.tech/my with the HTTPS address it's served at, and put that address in cloudphone.json.")
            { Code = "CP122" };
        }
        else if (!widget.Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            yield return new(widget.File, 1, 1, BuildProblemSeverity.Error,
                $"The widget's URL ({widget.Url}) has to be HTTPS: Cloud Phone doesn't load HTTP.")
            { Code = "CP122" };
        }
    }

    // What's wrong with a PNG as the developer console wants one: 80×80, 1 MB or less.
    internal static string? IconProblem(string path)
    {
        var file = new FileInfo(path);
        // 1 MB here is 1,000,000 bytes, so a 1,048,576-byte icon is reported, as 1048 KB after the
        // integer division.
        if (file.Length > 1_000_000)
        {
            return $"The widget's icon is {file.Length / 1000} KB; the developer console takes 1 MB or less.";
        }

        // 24 bytes covers the signature and the IHDR width and height, and nothing past them is
        // read.
        Span<byte> header = stackalloc byte[24];
        int size;
        using (var stream = file.OpenRead())
        {
            // A file shorter than 24 bytes returns a short count instead of throwing, and is
            // reported as not a PNG.
            if (stream.ReadAtLeast(header, header.Length, throwOnEndOfStream: false) != header.Length
                || !header[..8].SequenceEqual(Png.Signature))
            {
                return "The widget's icon isn't a PNG; the developer console takes an 80×80 PNG.";
            }
        }

        // A PNG's 8-byte signature is followed by the IHDR chunk's 4-byte length and 4-byte type,
        // so the width is the big-endian int at byte 16 and the height the one at 20; an 80-pixel
        // width reads 00 00 00 50.
        int width = BinaryPrimitives.ReadInt32BigEndian(header[16..]);
        int height = BinaryPrimitives.ReadInt32BigEndian(header[20..]);
        size = width;
        return size == height && size == 80
            ? null
            : $"The widget's icon is {size}×{height}; the developer console takes 80×80.";
    }

    // The widget's source: the whole folder without a package.json (it's served as it is), and with one
    // all of it but the served folder (cloudphone.tech/docs/getting-started).
    private static IEnumerable<string> SourceFiles(Widget widget)
    {
        return SourceFiles(widget.Folder, widget.HasPackage ? [widget.ServedFolder] : []);
    }

    internal static readonly string[] SourceExtensions = [ ".html", ".htm", ".css", ".js", ".mjs", ".cjs", ".ts", ".mts", ".tsx", ".jsx", ".vue", ".svelte" ];

    private static readonly string[] SkippedFolders = [ "node_modules", ".git", ".vite", ".svelte-kit", "coverage", "build" ];

    // The source files under root, skipping SkippedFolders, alsoSkipped and hidden folders, walked with a
    // stack of its own rather than by recursion.
    internal static IEnumerable<string> SourceFiles(string root, IEnumerable<string> alsoSkipped)
    {
        // SkippedFolders are matched only directly under root, so a nested node_modules is still
        // walked; alsoSkipped entries must be written the same way as root for the comparison
        // below to match.
        List<string> skipped =
        [
            .. SkippedFolders.Select(folder => Path.Combine(root, folder)),
            .. alsoSkipped,
        ];

        // The stack does the descent, so enumeration stays one level deep; inaccessible entries
        // are passed over rather than throwing.
        var options = new EnumerationOptions { RecurseSubdirectories = false, IgnoreInaccessible = true };
        var pending = new Stack<string>([ root ]);
        while (pending.Count > 0)
        {
            string folder = pending.Pop();
            foreach (string file in Directory.EnumerateFiles(folder, "*", options).Order(StringComparer.Ordinal))
            {
                if (SourceExtensions.Contains(Path.GetExtension(file).ToLowerInvariant())
                    && !file.EndsWith(".d.ts", StringComparison.OrdinalIgnoreCase))
                {
                    yield return file;
                }
            }

            // Subfolders are pushed in descending order so they pop ascending: a folder's files
            // come first, then its subfolders in ordinal order, which keeps findings and the first
            // soft-key hit stable between runs.
            foreach (string child in Directory.EnumerateDirectories(folder, "*", options).OrderDescending(StringComparer.Ordinal))
            {
                // Trimming the separator lets "dist/" match the enumerated "dist".
                if (!skipped.Any(skip => string.Equals(Path.TrimEndingDirectorySeparator(skip), child, StringComparison.OrdinalIgnoreCase))
                    && !Path.GetFileName(child).StartsWith('.'))
                {
                    pending.Push(child);
                }
            }
        }
    }

    // The compiler's layout: path(line,column): severity code: message.
    public static string Format(BuildProblem problem)
    {
        string where = problem.Line > 0 ? $"({problem.Line},{problem.Column})" : "";
        string kind = problem.Severity switch
        {
            BuildProblemSeverity.Error => "error",
            BuildProblemSeverity.Warning => "warning",
            _ => "message",
        };

        return $"{problem.Path}{where}: {kind} {problem.Code}: {problem.Message}";
    }

    // One rule: its code, what it matches, the severity, and what to say; Extensions scopes a rule to
    // file extensions (all of them when null).
    internal sealed record Rule(
        string Code,
        Regex Pattern,
        BuildProblemSeverity Severity,
        string Message,
        string[]? Extensions = null);
}
