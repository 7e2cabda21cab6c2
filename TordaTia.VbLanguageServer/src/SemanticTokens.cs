using Microsoft.CodeAnalysis.Classification;
using Microsoft.CodeAnalysis.Tags;
using Microsoft.CodeAnalysis.Text;

namespace TordaTia.VbLanguageServer;

/// <summary>
/// Server-side classification, so that extension methods and static members can be marked distinctly, which a VB grammar's
/// TextMate layer cannot tell apart.
/// </summary>
internal static class SemanticTokens
{
    /// <summary>Roslyn's classifications are open-ended; these are the ones worth a distinct colour in an editor.</summary>
    private static readonly Dictionary<string, string> ByClassification = new()
    {
        ["namespace name"] = "namespace",
        ["class name"] = "class",
        ["struct name"] = "struct",
        ["interface name"] = "interface",
        ["enum name"] = "enum",
        ["delegate name"] = "delegate",
        ["module name"] = "module",
        ["type parameter name"] = "typeParameter",
        ["method name"] = "method",
        ["extension method name"] = "extensionMethod",
        ["property name"] = "property",
        ["field name"] = "field",
        ["event name"] = "event",
        ["enum member name"] = "enumMember",
        ["constant name"] = "constant",
        ["parameter name"] = "parameter",
        ["local name"] = "variable",
        ["label name"] = "label",
    };

    /// <summary>
    /// The legend, in the order the encoded indices refer to.
    /// </summary>
    public static readonly string[] Types = ByClassification.Values.Distinct().ToArray();
    public static readonly string[] Modifiers = ["static"];

    /// <summary>The five-integer encoding, (lineDelta, characterDelta, length, type, modifiers), in document order.</summary>
    public static int[] Encode(SourceText text, IEnumerable<ClassifiedSpan> spans)
    {
        // Keyed by start so tokens come out in document order; a later span at the same start
        // replaces an earlier one.
        var classified = new SortedDictionary<int, (TextSpan Span, int Type, int Modifiers)>();
        var statics = new HashSet<TextSpan>();
        foreach (var span in spans)
        {
            // The static classification arrives as its own span; it only sets the modifier of the
            // token with that exact span, in whatever order they come.
            if (span.ClassificationType == "static symbol") { statics.Add(span.TextSpan); continue; }
            if (!ByClassification.TryGetValue(span.ClassificationType, out var type)) { continue; }
            // Empty spans produce no token.
            if (span.TextSpan.Length > 0) { classified[span.TextSpan.Start] = (span.TextSpan, Array.IndexOf(Types, type), 0); }
        }

        var data = new List<int>(classified.Count * 5);
        var line = 0; var character = 0;
        foreach (var (span, type, _) in classified.Values)
        {
            var start = text.Lines.GetLinePosition(span.Start);
            // A token cannot cross a line, so it is cut at its first line's end: a span from 10 to
            // 25 on a line ending at 18 gives length 8.
            var clipped = Math.Min(span.End, text.Lines[start.Line].End) - span.Start;
            if (clipped <= 0) { continue; }

            data.Add(start.Line - line);
            // Relative only on the same line: after (3, 4), a token at (3, 10) encodes 0, 6 and
            // one at (5, 2) encodes 2, 2.
            data.Add(start.Line == line ? start.Character - character : start.Character);
            data.Add(clipped);
            data.Add(type);
            data.Add(statics.Contains(span) ? 1 : 0);
            (line, character) = (start.Line, start.Character);
        }

        return data.ToArray();
    }
}
