using AvaloniaEdit.Document;
using TordaTia.Sdk;

namespace TordaTia.Studio.Services;

/// <summary>An open element, for close-tag completion and tag matching.</summary>
/// <param name="Name">The element's name, as written.</param>
/// <param name="Start">Offset of its open tag's '&lt;'.</param>
/// <param name="NameOffset">Offset of the name.</param>
internal sealed record OpenElement(string Name, int Start, int NameOffset);

/// <summary>The scanner's state at an offset.</summary>
/// <param name="TagStart">Where the tag it is inside begins — '&lt;' of a start or end tag.</param>
/// <param name="TagName">That tag's name.</param>
/// <param name="TagNameOffset">Where that name begins.</param>
/// <param name="Open">Elements open at that point, outermost first.</param>
/// <param name="LastInTag">The last non-whitespace character inside the tag.</param>
internal sealed class MarkupState
{
    public MarkupContext Context { get; set; }
    /// <summary>
    /// -1 until a '&lt;' has been read.
    /// </summary>
    public int TagStart { get; set; } = -1;
    public string TagName { get; set; } = "";
    public int TagNameOffset { get; set; } = -1;
    public List<OpenElement> Open { get; } = [];
    /// <summary>
    /// '\0' until something is seen. A '/' here when '&gt;' arrives marks the tag as self-closing.
    /// </summary>
    public char LastInTag { get; set; }
}

/// <summary>
/// Markup tag awareness: close-tag completion, the Tag completion setting, and
/// matched open/close name highlighting.
/// </summary>
internal static class MarkupTags
{
    // How far a scan reaches, bounding the cost on very large documents.
    private const int MaxScan = 2000000;

    /// <summary>
    /// In HTML, these never go on the open stack and never get a partner. The comparison ignores
    /// case.
    /// </summary>
    private static readonly HashSet<string> VoidElements =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "area", "base", "br", "col", "embed", "hr", "img", "input", "link", "meta",
            "param", "source", "track", "wbr",
        };

    // -- Policy --

    /// <summary>The mode for a document: its language's assertion, else its extension.</summary>
    public static TagCompletion ModeFor(LanguageDefinition? language, string path)
    {
        // A declared mode wins over the extension, even when it is None.
        if (language?.TagCompletion is { } declared)
        {
            return declared;
        }

        // A null path gives no extension and so None. Lower-casing lets ".XAML" match.
        return Path.GetExtension(path ?? "").ToLowerInvariant() switch
        {
            ".xaml" or ".axaml" or ".xml" or ".xsd" or ".xsl" or ".xslt" or ".svg" or ".xhtml"
                or ".csproj" or ".vbproj" or ".fsproj" or ".sqlproj" or ".props" or ".targets"
                or ".nuspec" or ".slnx" or ".resx" or ".config" or ".fxml"
                => TagCompletion.Xml,
            ".html" or ".htm" => TagCompletion.Html,
            _ => TagCompletion.None,
        };
    }

    /// <summary>True when the element has no close tag in HTML.</summary>
    public static bool IsVoid(string name) => VoidElements.Contains(name);

    /// <summary>True where a character may begin an element or attribute name.</summary>
    public static bool IsNameStart(char c) => char.IsLetter(c) || c is ':' or '_';

    /// <summary>True where a character may continue a name.</summary>
    public static bool IsNameChar(char c)
        => char.IsLetterOrDigit(c) || c is '-' or '_' or '.' or ':';

    /// <summary>True for a script or style element, whose content is not markup.</summary>
    private static bool IsRawTextElement(string name)
        => name.Equals("script", StringComparison.OrdinalIgnoreCase)
        || name.Equals("style", StringComparison.OrdinalIgnoreCase);

    /// <summary>Names compare case-insensitively in HTML, not in XML.</summary>
    public static bool SameName(string a, string b, bool html)
        => string.Equals(a, b, html ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    // -- Scanning --

    /// <summary>
    /// Scans markup up to <paramref name="end"/> — the open tags still unclosed
    /// there — and the context the scan ends in.
    /// </summary>
    /// <param name="end">
    /// The offset to answer for. The scan stops there rather than at the end of
    /// the document: the answer is looked up as the user types, when text
    /// after the caret is whatever it last was.
    /// </param>
    public static MarkupState Scan(ITextSource text, int end, bool html)
    {
        var state = new MarkupState();

        // Starts at most MaxScan characters back, so tags opened earlier are not seen. For
        // example, end 2,500,000 starts the scan at 500,000.
        new Scanner(text, html, state).Run(
            from: Math.Max(0, end - MaxScan),
            to: Math.Min(end, text.TextLength),
            onStart: (name, start, nameOffset, selfClosing) =>
            {
                // Self-closing tags, and HTML void elements, never open anything.
                if (!selfClosing && (!html || !IsVoid(name)))
                {
                    state.Open.Add(new OpenElement(name, start, nameOffset));
                }

                return true;
            },
            onEnd: (name, _, _) =>
            {
                // Pops the innermost element of that name and everything opened inside it. With
                // [div, p, span] open, "</p>" leaves [div]. An unmatched close changes nothing.
                var index = state.Open.FindLastIndex(e => SameName(e.Name, name, html));
                if (index >= 0)
                {
                    state.Open.RemoveRange(index, state.Open.Count - index);
                }

                return true;
            });

        return state;
    }

    /// <summary>Where the element whose content begins at <paramref name="from"/> closes.</summary>
    /// <returns>Offset of the close tag's name, or null when it has none.</returns>
    /// <param name="from">Where the element's content begins.</param>
    /// <param name="ancestors">
    /// Elements still open at that point, outermost first; a close tag for one
    /// of them ends the search.
    /// </param>
    public static int? FindEndTag(
        ITextSource text, int from, string name, IReadOnlyList<OpenElement> ancestors, bool html)
    {
        // Counts the element whose content is being scanned. Nested elements of the same name add
        // to it.
        var depth = 1;
        int? found = null;

        // The scan begins in content. For HTML script or style that content is raw text, so only
        // its own close tag ends it.
        var state = new MarkupState
        {
            Context = html && IsRawTextElement(name) ? MarkupContext.RawText : MarkupContext.Text,
            TagName = name,
        };

        new Scanner(text, html, state).Run(from, Math.Min(text.TextLength, from + MaxScan),
            onStart: (startName, _, _, selfClosing) =>
            {
                if (!selfClosing && SameName(startName, name, html)
                    && (!html || !IsVoid(startName)))
                {
                    depth++;
                }

                return true;
            },
            onEnd: (endName, _, nameOffset) =>
            {
                if (SameName(endName, name, html))
                {
                    // The result is the offset of the close tag's name, not of its '<'.
                    if (--depth == 0)
                    {
                        found = nameOffset;
                        return false;
                    }
                }
                else if (ancestors.Any(b => SameName(b.Name, endName, html)))
                {
                    return false;   // a close for an element above this one ends it instead
                }

                return true;
            });

        // Null when the scan reaches its limit, or when an ancestor closes first.
        return found;
    }

    // -- Highlighting --

    /// <summary>
    /// The element name at the caret and whether it is a close tag, or null
    /// when the caret is not on one.
    /// </summary>
    public static (int Start, string Name, bool IsEnd)? TagNameAt(
        ITextSource text, int offset, bool html)
    {
        var start = offset;
        while (start > 0 && IsNameChar(text.GetCharAt(start - 1)))
        {
            start--;
        }

        // A name at offset zero has no room for the '<' before it.
        if (start >= text.TextLength || start == 0 || !IsNameStart(text.GetCharAt(start)))
        {
            return null;
        }

        var isEnd = text.GetCharAt(start - 1) == '/';
        var angle = isEnd ? start - 2 : start - 1;
        // The scan up to the '<' must end in content. A '<' inside a comment, attribute value or
        // script is not taken as a tag.
        if (angle < 0 || text.GetCharAt(angle) != '<' || Scan(text, angle, html).Context != MarkupContext.Text)
        {
            return null;
        }

        // Extends forward from the caret, so a caret inside a name still yields the whole name.
        var end = offset;
        while (end < text.TextLength && IsNameChar(text.GetCharAt(end)))
        {
            end++;
        }

        return (start, text.GetText(start, end - start), isEnd);
    }

    /// <summary>The offset of the matching name for the element at nameOffset, or null.</summary>
    public static int? FindPartner(
        ITextSource text, int nameOffset, string name, bool isEnd, bool html)
    {
        // The scan stops just before "</", so the close tag itself does not pop its partner.
        if (isEnd)
        {
            // The innermost element of that name still open before the close
            // tag is its partner.
            return Scan(text, nameOffset - 2, html).Open
                .LastOrDefault(e => SameName(e.Name, name, html))?.NameOffset;
        }

        if (html && IsVoid(name))
        {
            return null;
        }

        var tagStart = nameOffset - 1;
        // Elements open before this start tag. A close tag for any of them ends the search.
        var ancestors = Scan(text, tagStart, html).Open;

        // Resumes inside the start tag, just after its name, so the attributes and its '>' are
        // read.
        var state = new MarkupState
        {
            Context = MarkupContext.StartTag, TagStart = tagStart, TagName = name, TagNameOffset = nameOffset,
        };

        // Stays -1 until the tag's '>' is seen. onTagEnd sets it before onStart runs, so onStart
        // can still withdraw it.
        var afterTag = -1;
        var selfClosed = false;

        new Scanner(text, html, state).Run(nameOffset + name.Length, Math.Min(text.TextLength, nameOffset + MaxScan),
            onStart: (_, start, _, selfClosing) =>
            {
                if (start != tagStart)
                {
                    afterTag = -1;   // not the same tag — nowhere credible to look
                }

                // A self-closed start tag has no partner.
                selfClosed = selfClosing;
                return false;
            },
            onEnd: (_, _, _) => { afterTag = -1; return false; },
            onTagEnd: position => afterTag = position);

        return afterTag >= 0 && !selfClosed ? FindEndTag(text, afterTag, name, ancestors, html) : null;
    }

    /// <summary>
    /// Walks markup behind a caret.
    /// </summary>
    private sealed class Scanner(ITextSource text, bool html, MarkupState state)
    {
        /// <summary>
        /// Only the quote that opened a value closes it, so "it's" inside double quotes stays in
        /// the value.
        /// </summary>
        private char _quote;

        /// <summary>
        /// Calls back once per element opened, with whether its tag closed in
        /// place, and once per close tag. A callback returning false stops the
        /// scan; onTagEnd, when given, sees '>' as it closes any tag.
        /// </summary>
        public void Run(int from, int to,
            Func<string, int, int, bool, bool> onStart,
            Func<string, int, int, bool> onEnd,
            Action<int>? onTagEnd = null)
        {
            var i = from;
            while (i < to)
            {
                var current = text.GetCharAt(i);

                switch (state.Context)
                {
                    case MarkupContext.Text:
                        if (current == '<')
                        {
                            i = OpenTag(i, to);
                            // OpenTag returns where to resume, so the index must not also advance.
                            continue;
                        }

                        break;

                    case MarkupContext.StartTag:
                    {
                        if (current == '>')
                        {
                            // Only a '/' directly before '>', ignoring whitespace, makes a tag
                            // self-closing, as in "<br />".
                            var selfClosing = state.LastInTag == '/';
                            var name = state.TagName;
                            state.Context = html && !selfClosing && IsRawTextElement(name)
                                ? MarkupContext.RawText
                                : MarkupContext.Text;

                            // Runs before onStart with the offset just past '>', so onStart can
                            // still override what it recorded.
                            onTagEnd?.Invoke(i + 1);
                            // A tag without a name is never reported.
                            if (name.Length > 0 && !onStart(name, state.TagStart, state.TagNameOffset, selfClosing))
                            {
                                return;
                            }
                        }
                        else if (current is '"' or '\'')
                        {
                            _quote = current;
                            state.Context = MarkupContext.AttributeValue;
                        }
                        else if (current == '<')
                        {
                            // Unclosed — the next element wins rather than swallowing it.
                            state.Context = MarkupContext.Text;
                            // Not advancing lets the Text case read this '<' as the next tag.
                            continue;
                        }
                        else if (!char.IsWhiteSpace(current))
                        {
                            state.LastInTag = current;
                        }

                        break;
                    }

                    case MarkupContext.AttributeValue:
                        if (current == _quote)
                        {
                            state.Context = MarkupContext.StartTag;
                            // After a quoted value, a '/' earlier in the tag no longer counts as
                            // the last character.
                            state.LastInTag = current;   // a closing quote, not a '/', is now last
                        }

                        break;

                    case MarkupContext.EndTag:
                        if (current == '>')
                        {
                            state.Context = MarkupContext.Text;
                            onTagEnd?.Invoke(i + 1);
                            if (state.TagName.Length > 0 && !onEnd(state.TagName, state.TagStart, state.TagNameOffset))
                            {
                                return;
                            }
                        }
                        else if (current == '<')
                        {
                            state.Context = MarkupContext.Text;
                            // The same: the '<' is read again as a new tag.
                            continue;
                        }

                        break;

                    case MarkupContext.Comment:
                        // The closing "--" must come after the opening "<!--", so "<!-->" does not
                        // end the comment, but "<!---->" does.
                        if (current == '>' && i >= 2 && text.GetCharAt(i - 1) == '-'
                            && text.GetCharAt(i - 2) == '-' && i - 2 >= state.TagStart + 4)
                        {
                            state.Context = MarkupContext.Text;
                        }

                        break;

                    case MarkupContext.CData:
                        // "<![CDATA[" takes nine characters, so "]]" must begin at least nine past
                        // the '<'. "<![CDATA[]]>" ends at its '>'.
                        if (current == '>' && i >= 2 && text.GetCharAt(i - 1) == ']'
                            && text.GetCharAt(i - 2) == ']' && i - 2 >= state.TagStart + 9)
                        {
                            state.Context = MarkupContext.Text;
                        }

                        break;

                    case MarkupContext.Instruction:
                        // The '?' must come after the opening "<?", so "<?>" does not end the
                        // instruction.
                        if (current == '>' && text.GetCharAt(i - 1) == '?' && i - 1 > state.TagStart + 1)
                        {
                            state.Context = MarkupContext.Text;
                        }

                        break;

                    case MarkupContext.Declaration:
                        // A declaration such as a doctype ends at its first '>'.
                        if (current == '>')
                        {
                            state.Context = MarkupContext.Text;
                        }

                        break;

                    case MarkupContext.RawText:
                        // Case-insensitive, so "</SCRIPT" ends a script element.
                        if (current == '<' && Matches(i + 1, to, "/" + state.TagName, ignoreCase: true))
                        {
                            // Only the whole name ends the element, not a longer one starting with it.
                            if (i + 2 + state.TagName.Length >= to
                                || !IsNameChar(text.GetCharAt(i + 2 + state.TagName.Length)))
                            {
                                // The '<' is read again in Text, where it becomes the close tag
                                // and reaches onEnd.
                                state.Context = MarkupContext.Text;
                                continue;
                            }
                        }

                        break;
                }

                i++;
            }
        }

        /// <summary>Reads what a '&lt;' opens and returns where scanning resumes.</summary>
        private int OpenTag(int i, int to)
        {
            // Recorded for every '<', comments included, because the end checks measure from it.
            state.TagStart = i;
            // Cleared so that a '/' left over from an earlier tag can't make this one
            // self-closing.
            state.LastInTag = '\0';

            if (Matches(i + 1, to, "!--"))
            {
                state.Context = MarkupContext.Comment;
                // Skips the four characters of "<!--".
                return i + 4;
            }

            if (Matches(i + 1, to, "![CDATA["))
            {
                state.Context = MarkupContext.CData;
                // Skips the nine characters of "<![CDATA[".
                return i + 9;
            }

            if (i + 1 < to && text.GetCharAt(i + 1) == '?')
            {
                state.Context = MarkupContext.Instruction;
                return i + 2;
            }

            if (i + 1 < to && text.GetCharAt(i + 1) == '!')
            {
                state.Context = MarkupContext.Declaration;
                return i + 2;
            }

            var isEnd = i + 1 < to && text.GetCharAt(i + 1) == '/';
            var nameStart = isEnd ? i + 2 : i + 1;
            if (nameStart >= to || !IsNameStart(text.GetCharAt(nameStart)))
            {
                // '<' alone — a comparison, or "</" still being typed at the caret.
                if (nameStart >= to)
                {
                    // A '<' or "</" at the very end of the scan leaves a nameless tag as the
                    // state, so callers see that the caret is inside a tag. Returning to ends the
                    // scan.
                    state.Context = isEnd ? MarkupContext.EndTag : MarkupContext.StartTag;
                    state.TagName = "";
                    state.TagNameOffset = nameStart;
                    return to;
                }

                // A '<' that isn't followed by a name is plain text, and scanning continues after
                // it.
                return i + 1;
            }

            var nameEnd = nameStart;
            while (nameEnd < to && IsNameChar(text.GetCharAt(nameEnd)))
            {
                nameEnd++;
            }

            state.Context = isEnd ? MarkupContext.EndTag : MarkupContext.StartTag;
            state.TagName = text.GetText(nameStart, nameEnd - nameStart);
            state.TagNameOffset = nameStart;
            // Scanning resumes after the name, inside the tag.
            return nameEnd;
        }

        private bool Matches(int at, int to, string expected, bool ignoreCase = false)
        {
            // Text at or beyond to is never read, so a match can't run past the scan's end.
            if (at + expected.Length > to)
            {
                return false;
            }

            for (var k = 0; k < expected.Length; k++)
            {
                var c = text.GetCharAt(at + k);
                var same = ignoreCase
                    ? char.ToLowerInvariant(c) == char.ToLowerInvariant(expected[k])
                    : c == expected[k];

                if (!same)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
