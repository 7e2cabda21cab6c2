/*
 * Builds an in-memory schema of Android resource attributes, styleable groups and widget class
 * chains from a platform data directory. Load passes each attribute XML file to Read, which fills
 * Attributes and Styleables and uses Comment to turn the XML comment before each attr into plain
 * text. Load then fills Widgets from the widget list. Read merges into existing entries, so the
 * order in which files are read decides which definition is kept.
 */
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Net;

namespace TordaTia.Plugin.Java;

/// <summary>
/// Android SDK resource schema read from the attribute definitions and the
/// widget list in an Android platform data directory.
/// </summary>
internal sealed class AndroidPlatformData
{
    public static AndroidPlatformData Load(string dataDirectory)
    {
        var data = new AndroidPlatformData();
        // Missing files are skipped, and attrs.xml is read before attrs_manifest.xml.
        foreach (var file in new[] { "attrs.xml", "attrs_manifest.xml" }.Select(name => Path.Combine(dataDirectory, "res", "values", name)).Where(File.Exists))
        {
            // A malformed file is ignored, and whatever earlier files added is kept.
            try { data.Read(XDocument.Load(file)); }
            catch (System.Xml.XmlException) { }
        }
        var widgets = Path.Combine(dataDirectory, "widgets.txt");
        if (File.Exists(widgets)) foreach (var line in File.ReadLines(widgets))
        {
            if (line.Length < 2) continue;
            // Only lines starting with L or W count, and each class is cut to its simple name. For
            // example, "Wandroid.widget.Button android.widget.TextView java.lang.Object" gives
            // [Button, TextView].
            var names = line[0] is 'L' or 'W' ? line[1..].Split(' ', StringSplitOptions.RemoveEmptyEntries).Where(c => c != "java.lang.Object").Select(c => c[(c.LastIndexOf('.') + 1)..]).ToList() : null;
            // The first simple name is the key, and the whole chain, that name included, is the
            // value. A later line with the same key overwrites it.
            if (names is { Count: > 0 }) data.Widgets[names[0]] = names;
        }
        return data;
    }

    internal void Read(XDocument document)
    {
        foreach (var attr in document.Descendants("attr"))
        {
            var name = attr.Attribute("name")?.Value;
            // Namespaced references such as android:x are skipped.
            if (name is null || name.Contains(':')) continue;
            var values = attr.Elements().Where(e => e.Name.LocalName is "enum" or "flag").Select(e => e.Attribute("name")?.Value).OfType<string>().ToList();
            // An existing entry is replaced only when it has neither a format nor values and the
            // new one has either. The documentation then falls back to the old entry's text.
            var format = attr.Attribute("format")?.Value;
            // Framework attrs.xml may expose the format or documentation that
            // attrs_manifest omitted.
            if (!Attributes.TryGetValue(name, out var old) || (old.Format is null && old.Values.Count == 0 && (format is not null || values.Count > 0)))
                Attributes[name] = new(name, format, values, Comment(attr) ?? old?.Documentation);
        }
        foreach (var styleable in document.Descendants("declare-styleable"))
        {
            var name = styleable.Attribute("name")?.Value;
            if (name is null) continue;
            // Repeated declarations of a styleable append to one list. The android: prefix is
            // removed, and names already present are skipped.
            var names = Styleables.TryGetValue(name, out var old) ? old : Styleables[name] = [];
            names.AddRange(styleable.Elements("attr").Select(a => a.Attribute("name")?.Value?.Replace("android:", "")).Where(n => !names.Contains(n!)).OfType<string>());
        }
    }

    internal static string? Comment(XElement element)
    {
        // Only a comment node directly before the element counts.
        if (element.PreviousNode is not XComment comment) return null;
        // Whitespace is collapsed before tags become newlines. Entities are decoded after tag
        // stripping, so "&lt;b&gt;" survives as text.
        return Regex.Replace(WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(Regex.Replace(Regex.Replace(Regex.Replace(comment.Value, "\\s+", " "), "\\{@(?:link|code) ([^}]+)\\}", "$1"), "<li\\b[^>]*>", "\n• ", RegexOptions.IgnoreCase), "</?(?:p|ul|ol|aside|br)\\b[^>]*>", "\n", RegexOptions.IgnoreCase), "<[^>]*>", "")), " *\\n\\s*", "\n").Trim();
    }

    public Dictionary<string, AndroidAttribute> Attributes { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, List<string>> Styleables { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, List<string>> Widgets { get; } = new(StringComparer.Ordinal);
}

internal sealed record AndroidAttribute(string Name, string? Format, IReadOnlyList<string> Values, string? Documentation);
