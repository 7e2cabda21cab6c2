/*
 * Parses markup text into a tree of MarkupElement nodes that keep character offsets for names,
 * attributes, text runs and tag ends, so each node can be mapped back onto its exact span of the
 * source. Parse scans from one '<' to the next and passes the text between tags to AddText. It
 * skips comments, processing instructions and declarations, hands start tags to StartTag, which
 * pushes open elements onto a stack, and pops them at matching close tags. The top of that stack
 * is where children and text runs go. Malformed structure throws MarkupSyntaxException carrying an
 * offset, and Decode and Encode translate entities in values and text.
 */
using System.Text;

namespace TordaTia.Sdk;

/// <summary>
/// A thrown parse error, with the place.
/// </summary>
public sealed class MarkupSyntaxException(string message, int offset) : Exception(message)
{
    /// <summary>
    /// The character index in the parsed text where the problem was found, such as the '&lt;' of an
    /// unclosed tag or the start of a bad attribute's name.
    /// </summary>
    public int Offset { get; } = offset;
}

/// <summary>
/// One element of the parsed tree.
/// </summary>
public sealed class MarkupElement
{
    public required string Name { get; init; }
    /// <summary>
    /// Start is the offset of the '&lt;' and NameEnd is one past the name; for "&lt;a/&gt;" at
    /// offset 0, NameEnd is 2.
    /// </summary>
    public required int Start { get; init; }
    public required int NameEnd { get; init; }
    public List<MarkupAttribute> Attributes { get; } = [];
    public List<MarkupElement> Children { get; } = [];
    /// <summary>
    /// Each run's Start and End bound the raw span in the source, while Text is the decoded string;
    /// CDATA runs are kept undecoded.
    /// </summary>
    public List<(int Start, int End, string Text)> Texts { get; } = [];
    /// <summary>
    /// CloseStart is the offset of the '&gt;' or '/' that ends the start tag, and StartTagEnd is
    /// one past it; "&lt;a/&gt;" gives CloseStart 2 and StartTagEnd 4, and ContentEnd and End both
    /// become 4 because there is no close tag.
    /// </summary>
    public int StartTagEnd { get; set; }
    public int CloseStart { get; set; }
    public bool SelfClosing { get; set; }
    public int ContentEnd { get; set; }
    public int End { get; set; }
    public MarkupElement? Parent { get; set; }

    /// <summary>
    /// "x:" in <c>x:Class</c>, or "".
    /// </summary>
    public string Prefix => Name.Contains(':') ? Name[..Name.IndexOf(':')] : "";

    /// <summary>
    /// "Class" in <c>x:Class</c>; the whole name otherwise.
    /// </summary>
    public string LocalName => Name.Contains(':') ? Name[(Name.IndexOf(':') + 1)..] : Name;

    /// <summary>
    /// "Foo.Bar", a property element.
    /// </summary>
    public bool IsProperty => LocalName.Contains('.');

    /// <summary>
    /// Matches the first attribute whose full name, prefix included, is ordinally equal; null when
    /// there is none.
    /// </summary>
    public string? this[string attribute] => Attribute(attribute)?.Value;
    public MarkupAttribute? Attribute(string name) => Attributes.FirstOrDefault(a => a.Name == name);

    /// <summary>
    /// Child elements, minus the property elements.
    /// </summary>
    public IEnumerable<MarkupElement> Elements => Children.Where(c => !c.IsProperty);

    /// <summary>
    /// Every text run in here, in order, joined and trimmed.
    /// </summary>
    public string Text => string.Concat(Texts.Select(t => t.Text)).Trim();
}

/// <summary>
/// One name="value" pair, with the offsets of the pair and of its value.
/// </summary>
public sealed record MarkupAttribute(string Name, string Value, int Start, int End, int ValueStart, int ValueEnd);

/// <summary>
/// A small XML reader that keeps the offsets of what it reads. Not a general parser. An
/// entity it doesn't know comes through as it was written.
/// </summary>
public static class Markup
{
    /// <summary>
    /// Reads the text as one element with the ones inside it as children.
    /// </summary>
    public static MarkupElement Parse(string text)
    {
        var position = 0;
        MarkupElement? root = null;
        var open = new Stack<MarkupElement>();
        while (position < text.Length)
        {
            // Everything up to the next '<' is text for the innermost open element; with no '<'
            // left, the remainder is trailing text.
            var markup = text.IndexOf('<', position);
            if (markup < 0)
            {
                AddText(open, text, position, text.Length);
                break;
            }
            AddText(open, text, position, markup);

            if (Starts(text, markup, "<!--"))
                position = After(text, markup, "-->");
            else if (Starts(text, markup, "<![CDATA["))
            {
                var end = After(text, markup, "]]>");
                // CDATA outside any element is dropped; 9 is the length of "<![CDATA[" and end - 3
                // cuts off "]]>", so the stored span covers only the content.
                if (open.Count > 0)
                    open.Peek().Texts.Add((markup + 9, end - 3, text[(markup + 9)..(end - 3)]));
                position = end;
            }
            else if (Starts(text, markup, "<?") || Starts(text, markup, "<!"))
                position = After(text, markup, ">");
            else if (Starts(text, markup, "</"))
            {
                var nameStart = markup + 2;
                var nameEnd = NameEnd(text, nameStart);
                var name = text[nameStart..nameEnd];
                // Anything between the name and '>' is skipped without checks.
                var end = text.IndexOf('>', nameEnd);
                if (end < 0) throw new MarkupSyntaxException("</" + name + " isn't closed.", markup);
                // A close tag must match the innermost open element's name exactly, prefix
                // included, or parsing stops.
                if (open.Count == 0 || open.Peek().Name != name)
                    throw new MarkupSyntaxException($"</{name}> doesn't close {(open.Count == 0 ? "anything" : "<" + open.Peek().Name + ">")}.", markup);
                var element = open.Pop();
                element.ContentEnd = markup;
                element.End = end + 1;
                position = end + 1;
            }
            else
                position = StartTag(text, markup, open, ref root);
        }
        // Input that ends with elements still open is reported at the innermost one's '<'.
        if (open.Count > 0) throw new MarkupSyntaxException("<" + open.Peek().Name + "> isn't closed.", open.Peek().Start);
        // Input with no element at all, such as empty or text-only text, ends up here.
        return root ?? throw new MarkupSyntaxException("There's no element here.", 0);
    }

    /// <summary>
    /// Reads one start tag whose '&lt;' is at lessThan, attaches the element to the tree and
    /// returns the offset just past the tag.
    /// </summary>
    private static int StartTag(string text, int lessThan, Stack<MarkupElement> open, ref MarkupElement? root)
    {
        var nameStart = lessThan + 1;
        var nameEnd = NameEnd(text, nameStart);
        if (nameEnd == nameStart) throw new MarkupSyntaxException("A < isn't followed by a name.", lessThan);
        var element = new MarkupElement { Name = text[nameStart..nameEnd], Start = lessThan, NameEnd = nameEnd };
        var position = nameEnd;
        while (true)
        {
            position = SkipSpace(text, position);
            if (position >= text.Length) throw new MarkupSyntaxException("<" + element.Name + " isn't closed.", lessThan);
            // A '/' not followed by '>' is not a tag end; it falls through to NameEnd, gets an
            // empty name and throws.
            if (text[position] is '>' || Starts(text, position, "/>")) break;
            var attributeEnd = NameEnd(text, position);
            if (attributeEnd == position)
                throw new MarkupSyntaxException("<" + element.Name + " has something that isn't an attribute.", position);
            var attribute = text[position..attributeEnd];
            var equals = SkipSpace(text, attributeEnd);
            if (equals >= text.Length || text[equals] != '=')
                throw new MarkupSyntaxException(attribute + " has no value.", position);
            var quote = SkipSpace(text, equals + 1);
            if (quote >= text.Length || text[quote] is not '"' and not '\'')
                throw new MarkupSyntaxException(attribute + "'s value isn't quoted.", position);
            // The value runs to the next copy of the opening quote, so the other quote character
            // may appear inside it.
            var valueEnd = text.IndexOf(text[quote], quote + 1);
            if (valueEnd < 0) throw new MarkupSyntaxException(attribute + "'s value isn't closed.", position);
            // For ` id="a&amp;b"` with the name at 3, the quote is at 6 and valueEnd at 14, giving
            // Start 3, End 15, ValueStart 7, ValueEnd 14 and the decoded Value "a&b".
            element.Attributes.Add(new(attribute, Decode(text[(quote + 1)..valueEnd]), position, valueEnd + 1, quote + 1, valueEnd));
            position = valueEnd + 1;
        }
        element.CloseStart = position;
        element.SelfClosing = text[position] == '/';
        element.StartTagEnd = position + (element.SelfClosing ? 2 : 1);
        // Nested elements join the open parent; the first top-level element becomes the root and
        // any second top-level element throws.
        if (open.Count > 0)
        {
            element.Parent = open.Peek();
            open.Peek().Children.Add(element);
        }
        else if (root == null) root = element;
        else throw new MarkupSyntaxException("There's more than one root element.", lessThan);
        // Self-closing elements are never pushed, so no close tag is expected for them.
        if (element.SelfClosing) element.ContentEnd = element.End = element.StartTagEnd;
        else open.Push(element);
        return element.StartTagEnd;
    }

    private static void AddText(Stack<MarkupElement> open, string text, int start, int end)
    {
        // Runs that are outside every element, empty or whitespace-only are dropped.
        if (open.Count == 0 || end <= start || string.IsNullOrWhiteSpace(text.AsSpan(start, end - start).ToString())) return;
        open.Peek().Texts.Add((start, end, Decode(text[start..end])));
    }

    private static bool Starts(string text, int at, string value)
        => string.CompareOrdinal(text, at, value, 0, value.Length) == 0;

    private static int After(string text, int at, string end)
    {
        var found = text.IndexOf(end, at, StringComparison.Ordinal);
        if (found < 0) throw new MarkupSyntaxException("Nothing closes what starts here (with " + end + ").", at);
        return found + end.Length;
    }

    /// <summary>
    /// Letters, digits, '_', ':', '.' and '-' count as name characters, so "x:Class" and "Grid.Row"
    /// each read as one name; at is returned unchanged when no name starts there.
    /// </summary>
    private static int NameEnd(string text, int at)
    {
        while (at < text.Length && (char.IsLetterOrDigit(text[at]) || text[at] is '_' or ':' or '.' or '-'))
            at++;
        return at;
    }

    private static int SkipSpace(string text, int at)
    {
        while (at < text.Length && char.IsWhiteSpace(text[at])) at++;
        return at;
    }

    /// <summary>
    /// Decodes the entities: the five named ones, and numeric ones in either base. One it
    /// doesn't know comes through as it was written.
    /// </summary>
    public static string Decode(string text)
    {
        // Text without '&' is returned as the same string with no copying.
        if (!text.Contains('&')) return text;
        var result = new StringBuilder(text.Length);
        for (var i = 0; i < text.Length; i++)
        {
            // Each '&' pairs with the next ';' anywhere after it; "&lt;b&gt;" decodes to "<b>".
            var semi = text[i] == '&' ? text.IndexOf(';', i) : -1;
            if (semi < 0)
            {
                result.Append(text[i]);
                continue;
            }
            var name = text[(i + 1)..semi];
            string? decoded = name switch
            {
                "amp" => "&",
                "lt" => "<",
                "gt" => ">",
                "quot" => "\"",
                "apos" => "'",
                _ when name.StartsWith("#x", StringComparison.OrdinalIgnoreCase)
                       && int.TryParse(name[2..], System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var hex)
                    => char.ConvertFromUtf32(hex),
                _ when name.StartsWith('#')
                       && int.TryParse(name[1..], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var number)
                    => char.ConvertFromUtf32(number),
                _ => null
            };
            // An unknown entity such as "&nbsp;" keeps only its '&' here, and scanning resumes on
            // the next character, so the rest is copied as written; a numeric entity outside the
            // range char.ConvertFromUtf32 accepts throws ArgumentOutOfRangeException instead.
            if (decoded is null) result.Append(text[i]);
            else
            {
                result.Append(decoded);
                i = semi;
            }
        }
        return result.ToString();
    }

    /// <summary>
    /// The entities to write a value back as.
    /// </summary>
    public static string Encode(string value, bool attribute = true)
    {
        // '&' has to go first, or the '&' of each "&lt;" would be encoded again into "&amp;lt;".
        // Apostrophes aren't encoded, so an attribute written back this way needs double quotes.
        var encoded = value.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
        // Text content (attribute false) keeps double quotes as they are, since only attribute
        // values need them encoded.
        return attribute ? encoded.Replace("\"", "&quot;") : encoded;
    }

    /// <summary>
    /// The element and everything inside it.
    /// </summary>
    public static IEnumerable<MarkupElement> Walk(MarkupElement element)
        => element.Children.SelectMany(Walk).Prepend(element);
}
