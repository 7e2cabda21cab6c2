using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace TordaTia.Plugin.DotNet;

// The .csproj / .fsproj / .vbproj load, edit, and serialize path.
//
// The project file stays the source of truth: nothing is cached or translated. Values are read
// from and written to the *unconditional* PropertyGroups only. The formatting of the loaded text
// is remembered: its whitespace, its newline style, whether it had a declaration and whether it
// escaped `>` as `&gt;`.
sealed class ProjectFile
{
    readonly XDocument _document;
    readonly bool _hasDeclaration;
    readonly string _newline;
    readonly bool _writesGreaterThanAsEntity;

    ProjectFile(XDocument document, bool hasDeclaration, string newline, bool writesGreaterThanAsEntity)
    {
        _document = document;
        _hasDeclaration = hasDeclaration;
        _newline = newline;
        _writesGreaterThanAsEntity = writesGreaterThanAsEntity;
    }

    XElement Project => _document.Root!;

    /// <summary>
    /// XML parsing turns every "\r\n" into "\n", so the newline style is recorded here and restored
    /// on output; one "\r\n" anywhere makes the whole file CRLF.
    /// </summary>
    public static ProjectFile Parse(string text) => new(
        XDocument.Parse(text, LoadOptions.PreserveWhitespace),
        text.TrimStart().StartsWith("<?xml", StringComparison.Ordinal),
        text.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n",
        text.Contains("&gt;", StringComparison.Ordinal));

    /// <summary>
    /// The last definition across unconditional groups is the one MSBuild keeps, so it is the one
    /// read; absent gives null.
    /// </summary>
    public string? Get(string name) =>
        Unconditional().SelectMany(g => g.Elements()).LastOrDefault(e => e.Name.LocalName == name)?.Value.Trim();

    // Remove when the value is null, rewrite the last occurrence when it exists, and otherwise
    // append it to the first unconditional PropertyGroup (adding one when there is none).
    public void Set(string name, string? value)
    {
        var existing = Unconditional()
            .SelectMany(g => g.Elements())
            .Where(e => e.Name.LocalName == name)
            .ToList();

        if (value is null)
        {
            foreach (var element in existing)
                RemoveWithIndentation(element);
            return;
        }

        if (existing.Count > 0)
        {
            // Earlier duplicates are left in place, since the last one decides the value.
            existing[^1].Value = value;
            return;
        }

        var group = Unconditional().FirstOrDefault() ?? AddPropertyGroup();
        var added = new XElement(group.Name.Namespace + name, value);
        var last = group.Elements().LastOrDefault();
        if (last is not null)
        {
            // Reuse the indentation in front of the last element so the new one lines up with it.
            if (last.PreviousNode is XText { Value: var indent } && string.IsNullOrWhiteSpace(indent))
                last.AddAfterSelf(new XText(indent), added);
            else
                last.AddAfterSelf(added);
        }
        else
        {
            // The group's own leading whitespace is the base indent. A group preceded by "\n  "
            // gets its child at "\n    " and its closing tag at "\n  ".
            var indent = group.PreviousNode is XText { Value: var t } && string.IsNullOrWhiteSpace(t) ? t : "\n";
            // Drops the whitespace-only text before the closing tag, such as a line break between
            // the tags, so it is not doubled; a comment in the group stays where it is.
            if (group.LastNode is XText { Value: var end } gap && string.IsNullOrWhiteSpace(end))
                gap.Remove();
            group.Add(new XText(indent + "  "), added, new XText(indent));
        }
    }

    // What goes to disk. Whitespace stays as it was loaded, and the newline style, the declaration
    // and the use of `&gt;` follow the original file. Empty elements are written as `" />"`.
    public string Text
    {
        get
        {
            var builder = new StringWriter();
            var settings = new XmlWriterSettings
            {
                OmitXmlDeclaration = true,
                NewLineHandling = NewLineHandling.None,
                Indent = false
            };
            using (var writer = XmlWriter.Create(builder, settings))
                _document.Root!.WriteTo(writer);

            var body = builder.ToString();
            // XmlWriter always escapes '>' as "&gt;", so the entity is turned back into '>' unless
            // the loaded text used it.
            if (!_writesGreaterThanAsEntity)
                body = body.Replace("&gt;", ">", StringComparison.Ordinal);

            var declaration = _hasDeclaration ? _document.Declaration?.ToString() ?? "" : "";
            var before = string.Concat(_document.Nodes().TakeWhile(n => n != _document.Root).OfType<XText>().Select(t => t.Value));
            var comments = string.Concat(_document.Nodes().TakeWhile(n => n != _document.Root)
                .Where(n => n is not XText).Select(n => n.ToString()));
            var after = string.Concat(_document.Nodes().SkipWhile(n => n != _document.Root).Skip(1)
                .Select(n => n is XText t ? t.Value : n.ToString()));

            var text = declaration + comments + before + body + after;
            // Text nodes hold only "\n" after parsing, so this replacement restores CRLF
            // everywhere.
            return _newline == "\n" ? text : text.Replace("\n", _newline, StringComparison.Ordinal);
        }
    }

    public static ProjectFile Load(string path) => Parse(File.ReadAllText(path));

    // The byte-order mark is the only information the text does not carry: it is what the file was
    // loaded as, and writing it back without it would be a change the user did not ask for.
    public void Save(string path)
    {
        // The file must already exist, because its first bytes are read to detect the UTF-8
        // byte-order mark.
        var original = File.ReadAllBytes(path);
        var hadBom = original.Length >= 3 && original[0] == 0xEF && original[1] == 0xBB && original[2] == 0xBF;
        File.WriteAllText(path, Text, new UTF8Encoding(hadBom));
    }

    IEnumerable<XElement> Unconditional() =>
        Project.Elements().Where(e => e.Name.LocalName == "PropertyGroup" && e.Attribute("Condition") is null);

    // A project need not have an unconditional PropertyGroup; one is added as the first child.
    XElement AddPropertyGroup()
    {
        var group = new XElement(Project.Name.Namespace + "PropertyGroup");
        var indent = Project.Elements().FirstOrDefault()?.PreviousNode is XText { Value: var t } && string.IsNullOrWhiteSpace(t)
            ? t
            : "\n  ";
        Project.AddFirst(new XText(indent), group);
        return group;
    }

    static void RemoveWithIndentation(XElement element)
    {
        // Removing the whitespace in front takes the element's whole line with it.
        if (element.PreviousNode is XText blankLine && string.IsNullOrWhiteSpace(blankLine.Value))
            blankLine.Remove();
        element.Remove();
    }
}
