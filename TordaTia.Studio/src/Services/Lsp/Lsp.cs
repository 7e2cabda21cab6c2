using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using AvaloniaEdit.Document;

namespace TordaTia.Studio.Services.Lsp;

/// <summary>
/// Pure helpers for the Language Server Protocol client: coordinate and URI conversion, parsing
/// of server results into plain records, and applying <see cref="LspTextEdit"/>s. Nothing here
/// touches the UI thread or the network, so each piece is straightforward to unit test.
/// </summary>
internal static partial class Lsp
{
    /// <summary>The LSP wire form of a position.</summary>
    public static object ToLsp(LspPosition position) => new { line = position.Line, character = position.Character };

    /// <summary>The LSP position of a text offset.</summary>
    public static LspPosition PositionAt(TextDocument document, int offset)
    {
        // The offset is clamped into the document first. AvaloniaEdit lines and columns are
        // 1-based while protocol positions are 0-based, hence the minus one. Example: offset 0
        // gives (0, 0).
        TextLocation location = document.GetLocation(Math.Clamp(offset, 0, document.TextLength));
        return new LspPosition(location.Line - 1, location.Column - 1);
    }

    /// <summary>The text offset of an LSP position, clamped to the line it falls on.</summary>
    public static int OffsetOf(TextDocument document, LspPosition position)
    {
        if (document.LineCount == 0)
        {
            return 0;
        }
        // The line is clamped to the document, so a position below the last line maps into the
        // last line.
        DocumentLine line = document.GetLineByNumber(Math.Clamp(position.Line + 1, 1, document.LineCount));
        // The character is clamped to the line's length without its line break, so a position past
        // the end lands at the end of that line rather than on the next. Example: character 9 on a
        // 5-character line gives line.Offset + 5.
        return line.Offset + Math.Clamp(position.Character, 0, line.Length);
    }

    /// <summary>A document URI for an absolute path.</summary>
    public static string ToUri(string path) => new Uri(Path.GetFullPath(path)).AbsoluteUri;

    /// <summary>The absolute path behind a <c>file://</c> URI, or <see langword="null"/>.</summary>
    public static string? ToPath(string? uri)
    {
        // Anything other than an absolute file URI, including null, gives null.
        if (uri is null || !Uri.TryCreate(uri, UriKind.Absolute, out Uri? parsed) || !parsed.IsFile)
        {
            return null;
        }
        if (!string.IsNullOrEmpty(parsed.Host))
        {
            return parsed.LocalPath; // UNC
        }
        // AbsolutePath stays percent-escaped, so escapes such as %20 are decoded here.
        string path = Uri.UnescapeDataString(parsed.AbsolutePath);
        if (OperatingSystem.IsWindows())
        {
            // A drive-letter URI has a path like "/C:/dir"; the leading slash is not part of the
            // Windows path.
            if (path.Length >= 3 && path[0] == '/' && char.IsAsciiLetter(path[1]) && path[2] == ':')
            {
                path = path[1..]; // /C:/dir → C:/dir
            }
            if (path.Length >= 2 && char.IsAsciiLetter(path[0]) && path[1] == ':')
            {
                // The drive letter is upper-cased so that one file reached through URIs differing
                // in drive case yields the same path string.
                path = char.ToUpperInvariant(path[0]) + path[1..]; // normalise drive case
            }
            path = path.Replace('/', '\\');
        }
        // GetFullPath also resolves "." and ".." segments.
        return Path.GetFullPath(path);
    }

    /// <summary>Read a position out of a JSON object.</summary>
    public static LspPosition ParsePosition(JsonElement element) => new(
        element.GetProperty("line").GetInt32(),
        element.GetProperty("character").GetInt32());

    /// <summary>Read a range out of a JSON object.</summary>
    public static LspRange ParseRange(JsonElement element) =>
        new(ParsePosition(element.GetProperty("start")), ParsePosition(element.GetProperty("end")));

    /// <summary>Parse a <c>Diagnostic[]</c>.</summary>
    public static List<LspDiagnostic> ParseDiagnostics(JsonElement items)
    {
        List<LspDiagnostic> diagnostics = [];
        if (items.ValueKind != JsonValueKind.Array)
        {
            return diagnostics;
        }
        foreach (JsonElement item in items.EnumerateArray())
        {
            // A missing or non-numeric severity is treated as an error.
            DiagnosticSeverity severity = item.TryGetProperty("severity", out JsonElement severityElement)
                && severityElement.ValueKind == JsonValueKind.Number
                    ? (DiagnosticSeverity)severityElement.GetInt32()
                    : DiagnosticSeverity.Error;
            // A numeric code is kept as its JSON text, so 42 becomes "42".
            string? code = item.TryGetProperty("code", out JsonElement codeElement)
                ? codeElement.ValueKind switch { JsonValueKind.String => codeElement.GetString(), JsonValueKind.Number => codeElement.GetRawText(), _ => null }
                : null;
            // A zero or a long all-digit code is opaque and useless in a one-line squiggle
            // tooltip, so such diagnostics carry no code.
            if (code == "0" || code is not null && code.Length >= 7 && code.All(char.IsAsciiDigit))
            {
                code = null;
            }
            JsonElement source;
            // range and message are required: GetProperty throws when either is absent, which ends
            // the whole parse.
            diagnostics.Add(new LspDiagnostic(
                ParseRange(item.GetProperty("range")),
                severity,
                item.GetProperty("message").GetString() ?? "",
                code,
                item.TryGetProperty("source", out source) ? source.GetString() : null,
                item.GetRawText()));
        }
        return diagnostics;
    }

    /// <summary>-1, 0 or 1 comparing two positions, JavaScript-style.</summary>
    public static int Compare(LspPosition a, LspPosition b)
    {
        // Lines decide first; characters only break a tie on the same line.
        return a.Line == b.Line ? a.Character.CompareTo(b.Character) : a.Line.CompareTo(b.Line);
    }

    /// <summary>Whether <paramref name="range"/> contains <paramref name="position"/>, inclusively.</summary>
    public static bool Contains(LspRange range, LspPosition position)
    {
        // Both ends are inclusive, so a cursor right after the last character of a range still
        // counts. Example: range (2,0)–(2,5) contains (2,5).
        return Compare(range.Start, position) <= 0 && Compare(position, range.End) <= 0;
    }

    private static readonly Comparer<LspPosition> PositionComparer = Comparer<LspPosition>.Create(Compare);

    /// <summary>
    /// Both ends are inclusive, so two symbols with identical ranges nest, the later one under the
    /// earlier.
    /// </summary>
    private static bool Contains(LspRange outer, LspRange inner)
    {
        return Compare(outer.Start, inner.Start) <= 0 && Compare(inner.End, outer.End) <= 0;
    }

    /// <summary>
    /// Parse a <c>textDocument/documentSymbol</c> result. Both shapes a server may answer with are
    /// accepted: the hierarchical <c>DocumentSymbol[]</c>, and the older flat
    /// <c>SymbolInformation[]</c>, where nesting is recovered from range containment.
    /// </summary>
    public static List<LspDocumentSymbol> ParseDocumentSymbols(JsonElement result)
    {
        if (result.ValueKind != JsonValueKind.Array)
        {
            return [];
        }
        var items = result.EnumerateArray().ToList();
        if (items.Count is 0)
        {
            return [];
        }
        // The shape is decided from the first element only. A "location" property marks
        // SymbolInformation, and the rest of the array is read the same way.
        if (!items[0].TryGetProperty("location", out _))
        {
            // OrderBy is stable, so symbols with equal starts keep the server's order.
            return items.Select(ParseDocumentSymbol).OrderBy(s => s.Range.Start, PositionComparer).ToList();
        }
        return NestSymbolInformation(items);
    }

    private static LspDocumentSymbol ParseDocumentSymbol(JsonElement item)
    {
        LspRange range = ParseRange(item.GetProperty("range"));
        // Children are sorted the same way at every level.
        List<LspDocumentSymbol> children = item.TryGetProperty("children", out JsonElement children2) && children2.ValueKind == JsonValueKind.Array
            ? [.. children2.EnumerateArray().Select(ParseDocumentSymbol).OrderBy(s => s.Range.Start, PositionComparer)]
            : [];
        JsonElement detail, kind, selection;
        // A missing kind becomes 0, and a missing selectionRange falls back to the full range.
        return new LspDocumentSymbol(
            item.GetProperty("name").GetString() ?? "",
            item.TryGetProperty("detail", out detail) && detail.ValueKind == JsonValueKind.String ? detail.GetString() : null,
            item.TryGetProperty("kind", out kind) && kind.ValueKind == JsonValueKind.Number ? kind.GetInt32() : 0,
            range,
            item.TryGetProperty("selectionRange", out selection) ? ParseRange(selection) : range,
            children);
    }

    private static List<LspDocumentSymbol> NestSymbolInformation(List<JsonElement> items)
    {
        var entries = items
            .Select(item =>
            {
                JsonElement kindElement;
                return (Name: item.GetProperty("name").GetString() ?? "",
                        Kind: item.TryGetProperty("kind", out kindElement) && kindElement.ValueKind == JsonValueKind.Number
                            ? kindElement.GetInt32()
                            : 0,
                        Range: ParseRange(item.GetProperty("location").GetProperty("range")));
            })
            .OrderBy(s => s.Range.Start, PositionComparer)
            .ThenByDescending(s => s.Range.End, PositionComparer)
            .ToList();

        var roots = new List<SymbolBuilder>();
        var scope = new Stack<SymbolBuilder>();
        foreach ((string name, int kind, LspRange range) in entries)
        {
            // The stack holds the chain of enclosing symbols. Ancestors are popped until one
            // contains this range, and the symbol becomes its child, or a root when none does.
            while (scope.Count > 0 && !Contains(scope.Peek().Range, range))
            {
                scope.Pop();
            }
            var symbol = new SymbolBuilder(name, kind, range);
            (scope.Count > 0 ? scope.Peek().Children : roots).Add(symbol);
            scope.Push(symbol);
        }
        return [.. roots.Select(r => r.Build())];
    }

    /// <summary>
    /// Mutable node used while nesting flat symbols. Build turns the tree into records, with
    /// children in the order they were added, which is start order.
    /// </summary>
    private sealed class SymbolBuilder
    {
        private readonly string _name;
        private readonly int _kind;
        private readonly LspRange _range;

        public SymbolBuilder(string name, int kind, LspRange range)
        {
            _name = name;
            _kind = kind;
            _range = range;
            Children = [];
        }

        public LspRange Range => _range;
        public List<SymbolBuilder> Children { get; }

        public LspDocumentSymbol Build()
        {
            string name = _name;
            int kind = _kind;
            LspRange range = _range;
            // SymbolInformation carries no selection range or detail, so the selection is the
            // whole range and the detail is null.
            LspRange selection = _range;
            var children = new List<LspDocumentSymbol>();
            children.AddRange(Children.Select(c => c.Build()));
            return new LspDocumentSymbol(name, null, kind, range, selection, children);
        }
    }

    /// <summary>
    /// Symbol outline entries from outermost to innermost: walking down the tree while a symbol
    /// contains <paramref name="position"/> gives the "breadcrumb" of the symbol the cursor is in.
    /// </summary>
    public static List<LspDocumentSymbol> SymbolPath(IReadOnlyList<LspDocumentSymbol> symbols, LspPosition position)
    {
        var path = new List<LspDocumentSymbol>();
        IReadOnlyList<LspDocumentSymbol> level = symbols;
        while (true)
        {
            // The first containing sibling wins. With inclusive ends, a cursor exactly where one
            // sibling ends and the next begins goes to the earlier one. The walk stops at a symbol
            // with no containing child.
            LspDocumentSymbol? container = level.FirstOrDefault(s => Contains(s.Range, position));
            if (container is null)
            {
                break;
            }
            path.Add(container);
            level = container.Children;
        }
        return path;
    }

    /// <summary>Parse a <c>textDocument/foldingRange</c> result.</summary>
    public static List<LspFoldingRange> ParseFoldingRanges(JsonElement result)
    {
        if (result.ValueKind != JsonValueKind.Array)
        {
            return [];
        }
        return [.. result.EnumerateArray().Select(item =>
        {
            JsonElement kind;
            // startLine and endLine are required. The character bounds and kind are optional and
            // null when absent or of the wrong type.
            return new LspFoldingRange(
                item.GetProperty("startLine").GetInt32(),
                OptionalInt(item, "startCharacter"),
                item.GetProperty("endLine").GetInt32(),
                OptionalInt(item, "endCharacter"),
                item.TryGetProperty("kind", out kind) && kind.ValueKind == JsonValueKind.String ? kind.GetString() : null);
        })];
    }

    internal static int? OptionalInt(JsonElement item, string name)
    {
        // Absent and non-numeric values both give null.
        return item.TryGetProperty(name, out JsonElement element) && element.ValueKind == JsonValueKind.Number
            ? element.GetInt32()
            : null;
    }

    /// <summary>The semantic token vocabulary a server announced, or <see langword="null"/>.</summary>
    public static LspSemanticLegend? ParseSemanticLegend(JsonElement provider)
    {
        if (provider.ValueKind != JsonValueKind.Object || !provider.TryGetProperty("legend", out JsonElement legend) || legend.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // A null name becomes an empty string rather than being dropped, so every name keeps the
        // index that the token data refers to.
        List<string> Names(string property) => legend.TryGetProperty(property, out JsonElement array) && array.ValueKind == JsonValueKind.Array
            ? [.. array.EnumerateArray().Select(n => n.GetString() ?? "")]
            : [];

        return new LspSemanticLegend(Names("tokenTypes"), Names("tokenModifiers"));
    }

    /// <summary>
    /// Decode a full semantic-token response: the delta-coded array of quintuples
    /// (deltaLine, deltaStart, length, tokenType, tokenModifiers), resolved against
    /// <paramref name="legend"/>. Tokens with an unknown type index are skipped.
    /// </summary>
    public static List<LspSemanticToken> ParseSemanticTokens(JsonElement result, LspSemanticLegend legend)
    {
        var tokens = new List<LspSemanticToken>();
        if (result.ValueKind != JsonValueKind.Object || !result.TryGetProperty("data", out JsonElement data) || data.ValueKind != JsonValueKind.Array)
        {
            return tokens;
        }
        // Every value must be a JSON integer; GetInt32 throws otherwise.
        int[] values = [.. data.EnumerateArray().Select(n => n.GetInt32())];
        int line = 0, character = 0;
        // Each step needs all five values of a group, so a trailing partial group is ignored.
        for (int i = 0; i + 4 < values.Length; i += 5)
        {
            int deltaLine = values[i];
            line += deltaLine;
            // Start columns are relative to the previous token only on the same line; a nonzero
            // line delta makes the start absolute. Example: groups (0,4,…), (0,6,…), (2,1,…) give
            // tokens at (0,4), (0,10) and (2,1).
            character = deltaLine == 0 ? character + values[i + 1] : values[i + 1];
            int typeIndex = values[i + 3];
            // This check comes after the line and character update, so a skipped token still moves
            // the running position and later deltas stay correct.
            if (typeIndex < 0 || typeIndex >= legend.TokenTypes.Count)
            {
                continue;
            }
            int bits = values[i + 4];
            // Bit n of the mask selects legend modifier n. Bits 32 and up are never tested,
            // because a shift count on an int wraps at 32. Example: a mask of 5 selects modifiers
            // 0 and 2.
            List<string> modifiers = bits is 0 ? [] : legend.TokenModifiers.Where((_, bit) => bit < 32 && (bits & 1 << bit) != 0).ToList();
            tokens.Add(new LspSemanticToken(line, character, values[i + 2], legend.TokenTypes[typeIndex], modifiers));
        }
        return tokens;
    }

    /// <summary>Parse a <c>textDocument/inlayHint</c> result.</summary>
    public static List<LspInlayHint> ParseInlayHints(JsonElement result)
    {
        if (result.ValueKind != JsonValueKind.Array)
        {
            return [];
        }
        var hints = new List<LspInlayHint>();
        foreach (JsonElement item in result.EnumerateArray())
        {
            // Hints missing a position or a label are skipped.
            if (!item.TryGetProperty("position", out JsonElement position) || !item.TryGetProperty("label", out JsonElement label))
            {
                continue;
            }
            // A label may be a plain string or an array of LabelParts, which are joined in order.
            string? text = label.ValueKind == JsonValueKind.Array
                ? string.Concat(label.EnumerateArray().Select(part => part.TryGetProperty("value", out JsonElement value) ? value.GetString() : null))
                : label.GetString();
            // Parts without a value contribute nothing to the joined label, and a label that ends
            // up empty is skipped.
            if (string.IsNullOrEmpty(text))
            {
                continue;
            }
            JsonElement kind;
            hints.Add(new LspInlayHint(
                ParsePosition(position),
                text,
                item.TryGetProperty("kind", out kind) && kind.ValueKind == JsonValueKind.Number ? (LspInlayHintKind)kind.GetInt32() : LspInlayHintKind.Other,
                JsonFlag("paddingLeft"),
                JsonFlag("paddingRight")));
            // Only a literal true counts; absent or any other value means no padding.
            bool JsonFlag(string name) => item.TryGetProperty(name, out JsonElement flag) && flag.ValueKind == JsonValueKind.True;
        }
        return hints;
    }

    /// <summary>Parse a call-hierarchy result that is an array of <c>CallHierarchyItem</c>.</summary>
    public static List<LspHierarchyItem> ParseHierarchyItems(JsonElement result)
    {
        // Items that fail to parse come back null and are filtered out.
        return result.ValueKind != JsonValueKind.Array
            ? []
            : [.. result.EnumerateArray().Select(ParseHierarchyItem).OfType<LspHierarchyItem>()];
    }

    /// <summary>
    /// Parse a <c>CallHierarchyItem</c>. the server's opaque JSON is kept on the item so it can be
    /// echoed back verbatim in an incoming- or outgoing-calls request.
    /// </summary>
    public static LspHierarchyItem? ParseHierarchyItem(JsonElement item)
    {
        JsonElement name, uri, range;
        if (item.ValueKind != JsonValueKind.Object || !item.TryGetProperty("name", out name)
            || !item.TryGetProperty("uri", out uri) || !item.TryGetProperty("range", out range))
        {
            return null;
        }
        // The path is null for a non-file URI, while the raw URI is still kept.
        string uriValue = uri.GetString() ?? "";
        LspRange parsedRange = ParseRange(range);
        JsonElement kind, detail, selection;
        return new LspHierarchyItem(
            name.GetString() ?? "",
            item.TryGetProperty("kind", out kind) && kind.ValueKind == JsonValueKind.Number ? kind.GetInt32() : 0,
            item.TryGetProperty("detail", out detail) && detail.ValueKind == JsonValueKind.String ? detail.GetString() : null,
            uriValue,
            ToPath(uriValue),
            parsedRange,
            item.TryGetProperty("selectionRange", out selection) ? ParseRange(selection) : parsedRange,
            item.GetRawText());
    }

    /// <summary>Parse an incoming/outgoing-calls result: entries holding an "item" plus "fromRanges".</summary>
    public static List<LspHierarchyCall> ParseHierarchyCalls(JsonElement result, string itemProperty)
    {
        if (result.ValueKind != JsonValueKind.Array)
        {
            return [];
        }
        var calls = new List<LspHierarchyCall>();
        foreach (JsonElement item in result.EnumerateArray())
        {
            // Entries whose item is missing or fails to parse are dropped.
            if (item.TryGetProperty(itemProperty, out JsonElement owner) && ParseHierarchyItem(owner) is { } parsed)
            {
                List<LspRange> ranges = item.TryGetProperty("fromRanges", out JsonElement fromRanges) && fromRanges.ValueKind == JsonValueKind.Array
                    ? [.. fromRanges.EnumerateArray().Select(ParseRange)]
                    : [];
                calls.Add(new LspHierarchyCall(parsed, ranges));
            }
        }
        return calls;
    }

    /// <summary>Parse a document-diagnostic report: a <c>full</c> report carries <c>items</c>.</summary>
    public static List<LspWorkspaceDiagnostics> ParseWorkspaceDiagnostics(JsonElement report)
    {
        var documents = new List<LspWorkspaceDiagnostics>();
        if (report.ValueKind != JsonValueKind.Object || !report.TryGetProperty("items", out JsonElement items) || items.ValueKind != JsonValueKind.Array)
        {
            return documents;
        }
        foreach (JsonElement item in items.EnumerateArray())
        {
            string uri = item.GetProperty("uri").GetString()!;
            // Entries whose URI is not a file are skipped.
            string? path = ToPath(uri);
            if (path is null)
            {
                continue;
            }
            string? resultId = item.TryGetProperty("resultId", out JsonElement id) && id.ValueKind == JsonValueKind.String ? id.GetString() : null;
            // Only a "full" report carries items. Any other kind gets a null list, which keeps it
            // apart from a full report with no diagnostics.
            bool full = item.TryGetProperty("kind", out JsonElement kind) && kind.GetString() == "full";
            documents.Add(new LspWorkspaceDiagnostics(path, uri, resultId, full ? ParseDiagnostics(item.GetProperty("items")) : null));
        }
        return documents;
    }

    /// <summary>
    /// Parse a <c>registration</c> from the client/registerCapability request, keeping only
    /// diagnostic registrations. The languages served are the document-selector filters that name one.
    /// </summary>
    public static LspDiagnosticSource? ParseDiagnosticRegistration(JsonElement registration)
    {
        if (registration.GetProperty("method").GetString() != "textDocument/diagnostic")
        {
            return null;
        }
        string id = registration.GetProperty("id").GetString()!;
        if (!registration.TryGetProperty("registerOptions", out JsonElement options) || options.ValueKind != JsonValueKind.Object)
        {
            // Without options, the source has no identifier, no workspace diagnostics and no
            // languages.
            return new LspDiagnosticSource(id, null, false, []);
        }
        // Filters without a language, such as pattern-only ones, add nothing to the list.
        List<string> languages = options.TryGetProperty("documentSelector", out JsonElement selector) && selector.ValueKind == JsonValueKind.Array
            ? [.. selector.EnumerateArray()
                .Select(filter => filter.TryGetProperty("language", out JsonElement language) ? language.GetString() : null)
                .OfType<string>()]
            : [];
        return new LspDiagnosticSource(
            id,
            options.TryGetProperty("identifier", out JsonElement identifier) ? identifier.GetString() : null,
            options.TryGetProperty("workspaceDiagnostics", out JsonElement workspace) && workspace.ValueKind == JsonValueKind.True,
            languages);
    }

    /// <summary>
    /// Resolve a <c>workspace/configuration</c> request item against the configured settings.
    /// A full section is the JSON object (nested under its dotted sections) a server surfaces
    /// itself; the editor only keeps flat keys, so that shape is rebuilt on demand.
    /// </summary>
    public static object? ResolveSetting(IReadOnlyDictionary<string, object>? settings, string? section)
    {
        if (settings is null || settings.Count is 0)
        {
            return null;
        }
        // An exact flat key is returned as is, without building any nesting.
        if (section != null && settings.TryGetValue(section, out object? exact))
        {
            return exact;
        }
        // A null or empty section matches every key and rebuilds the whole settings tree.
        string prefix = string.IsNullOrEmpty(section) ? "" : section + ".";
        Dictionary<string, object?>? nested = null;
        foreach ((string key, object value) in settings)
        {
            // A key equal to the prefix itself would yield an empty name, so it is skipped.
            if (!key.StartsWith(prefix, StringComparison.Ordinal) || key.Length == prefix.Length)
            {
                continue;
            }
            nested ??= [];
            // Example: with keys "a.b.c" = 1, "a.b.d" = 2 and "a.e" = 3, section "a" yields { b: {
            // c: 1, d: 2 }, e: 3 }.
            string[] segments = key[prefix.Length..].Split('.');
            Dictionary<string, object?> level = nested;
            foreach (string segment in segments[..^1])
            {
                // A segment that already holds a leaf value is replaced by a nested dictionary.
                // When one key is a prefix of another, the one enumerated later decides what that
                // name holds.
                if (!level.TryGetValue(segment, out object? existing) || existing is not Dictionary<string, object?> child)
                {
                    child = [];
                    level[segment] = child;
                }
                level = child;
            }
            level[segments[^1]] = value;
        }
        // Null when no key matched, not an empty object.
        return nested;
    }

    /// <summary>
    /// Parse a hover's <c>contents</c>. the shapes a server may answer with are a
    /// <c>MarkupContent</c> object, a bare string, or an array of either.
    /// </summary>
    public static string? ParseHover(JsonElement result)
    {
        if (result.ValueKind != JsonValueKind.Object || !result.TryGetProperty("contents", out JsonElement contents))
        {
            return null;
        }
        // Array parts are joined with a blank line between them, and blank parts are dropped.
        string? text = contents.ValueKind == JsonValueKind.Array
            ? string.Join("\n\n", contents.EnumerateArray().Select(ParseMarkedString).Where(p => !string.IsNullOrWhiteSpace(p)))
            : ParseMarkedString(contents);
        return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
    }

    internal static string? ParseMarkedString(JsonElement part)
    {
        // A MarkupContent with kind "markdown" is stripped, and any other kind returns its value
        // unchanged. An object with a value but no kind is a language-tagged code block and is
        // returned verbatim. A bare string is read as Markdown.
        return part.ValueKind switch
        {
            JsonValueKind.Object when part.TryGetProperty("kind", out JsonElement kind) =>
                kind.GetString() == "markdown" ? MarkdownToPlainText(part.GetProperty("value").GetString() ?? "") : part.GetProperty("value").GetString(),
            JsonValueKind.Object when part.TryGetProperty("value", out JsonElement value) => value.GetString(),
            JsonValueKind.String => MarkdownToPlainText(part.GetString() ?? ""),
            _ => null,
        };
    }

    /// <summary>
    /// Drop the Markdown markup a server puts around otherwise-plain documentation. The panel
    /// renders plain text, so emphasis, code, headings and links would otherwise show literally.
    /// </summary>
    public static string MarkdownToPlainText(string markdown)
    {
        var result = new StringBuilder();
        bool inFence = false;
        foreach (string raw in markdown.Replace("\r\n", "\n").Split('\n'))
        {
            // A fence line is dropped and toggles code mode. Inside a fence only heading removal
            // is skipped; the remaining rewrites still apply.
            if (raw.TrimStart().StartsWith("```", StringComparison.Ordinal))
            {
                inFence = !inFence;
                continue;
            }
            string line = inFence ? raw : MarkdownHeading().Replace(raw, "");
            // Only "**" pairs and all backticks are removed; single '*' and '_' emphasis stays.
            line = line.Replace("**", "").Replace("`", "");
            // Escapes are undone after the "**" removal, so "\*\*" survives as a literal "**".
            line = MarkdownEscape().Replace(line, "$1");
            // A link keeps only its text. Example: "[Docs](x)" becomes "Docs".
            line = MarkdownLink().Replace(line, "$1");
            // HTML entities such as &lt; are decoded, and non-breaking spaces become plain spaces.
            line = System.Net.WebUtility.HtmlDecode(line).Replace('\u00A0', ' ');
            result.AppendLine(line.TrimEnd());
        }
        return MultipleBlankLines().Replace(result.ToString(), "\n\n").Trim();
    }

    [GeneratedRegex(@"\\([\\`*_{}\[\]()#+\-.!<>|])")]
    private static partial Regex MarkdownEscape();

    /// <summary>
    /// Link text must be non-empty, and the target cannot contain ')'.
    /// </summary>
    [GeneratedRegex(@"\[([^\]]+)\]\([^)]*\)")]
    private static partial Regex MarkdownLink();

    /// <summary>
    /// A heading needs at most three spaces of indent, one to six '#' and at least one blank, so
    /// "#region" is left as is.
    /// </summary>
    [GeneratedRegex(@"^ {0,3}#{1,6}[ \t]+")]
    private static partial Regex MarkdownHeading();

    [GeneratedRegex(@"\n{3,}")]
    private static partial Regex MultipleBlankLines();

    /// <summary>Every location in a <c>Location | Location[] | LocationLink[] | null</c> result.</summary>
    public static List<LspLocation> ParseLocations(JsonElement result)
    {
        // Locations whose URI is not a file are dropped.
        return [.. ParseLocationLinks(result).Select(l => ToPath(l.Uri) is { } path ? new LspLocation(path, l.Range) : null).OfType<LspLocation>()];
    }

    /// <summary>
    /// Targets of a location request, preferring <c>targetSelectionRange</c> (the name itself)
    /// over <c>targetRange</c> (the whole declaration) for <c>LocationLink</c> results.
    /// </summary>
    public static List<(string Uri, LspRange Range)> ParseLocationLinks(JsonElement result)
    {
        // A single Location is treated as a one-element array; null or any other kind gives no
        // items.
        IEnumerable<JsonElement> items = result.ValueKind switch
        {
            JsonValueKind.Object => [result],
            JsonValueKind.Array => result.EnumerateArray(),
            _ => [],
        };

        var links = new List<(string, LspRange)>();
        foreach (JsonElement item in items)
        {
            // A targetUri property marks a LocationLink, whose selection range is read; otherwise
            // the entry is read as a Location with its range.
            string rangeName = item.TryGetProperty("targetUri", out _) ? "targetSelectionRange" : "range";
            JsonElement targetUri = item.GetProperty(item.TryGetProperty("targetUri", out _) ? "targetUri" : "uri");
            // Entries with a null URI are skipped.
            if (targetUri.GetString() is { } uri)
            {
                links.Add((uri, ParseRange(item.GetProperty(rangeName))));
            }
        }
        return links;
    }

    /// <summary>
    /// A label for a definition in a document that has no path: a decompiled assembly, which a
    /// server serves under a <c>csharp</c>/<c>csharp-decompiled</c> URI the editor can't follow.
    /// The label is the URI's unescaped last path segment, or the whole URI when that is empty.
    /// </summary>
    public static string VirtualTitle(string uri)
    {
        // Query and fragment are cut off and trailing slashes trimmed first. Example:
        // "scheme:/a/b%20c.cs?x=1" gives "b c.cs".
        string tail = uri.Split('?', '#')[0].TrimEnd('/');
        // With no slash, LastIndexOf gives -1 and the whole tail is used.
        string segment = Uri.UnescapeDataString(tail[(tail.LastIndexOf('/') + 1)..]);

        return segment.Length > 0 ? segment : uri;
    }

    /// <summary>The lower-cased scheme of <paramref name="uri"/>, or <see langword="null"/>.</summary>
    public static string? Scheme(string uri)
    {
        int colon = uri.IndexOf(':');
        // A colon at index 0, or no colon at all, gives null; a Windows path such as "C:\x" yields
        // "c".
        return colon > 0 ? uri[..colon].ToLowerInvariant() : null;
    }

    /// <summary>Parse a <c>TextEdit[]</c>.</summary>
    public static List<LspTextEdit> ParseTextEdits(JsonElement edits)
    {
        List<LspTextEdit> result = [];
        if (edits.ValueKind != JsonValueKind.Array)
        {
            return result;
        }
        foreach (JsonElement edit in edits.EnumerateArray())
        {
            // range is required, and a null newText becomes an empty string.
            result.Add(new LspTextEdit(ParseRange(edit.GetProperty("range")), edit.GetProperty("newText").GetString() ?? ""));
        }
        return result;
    }

    /// <summary>
    /// Parse a <c>WorkspaceEdit</c> in either shape: the <c>changes</c> map (edits keyed by URI)
    /// or <c>documentChanges</c>, whose file entries may be versioned <c>TextDocumentEdit</c>s and
    /// carry resource operations (create, rename, delete) alongside text. Edits to one file are
    /// kept together in the order given; file operations keep their order.
    /// </summary>
    public static LspWorkspaceEdit ParseWorkspaceEdit(JsonElement edit)
    {
        // Paths compare by exact case on Linux and ignoring case elsewhere, so outside Linux two
        // URIs differing only in case share one edit list.
        var changes = new Dictionary<string, List<LspTextEdit>>(OperatingSystem.IsLinux() ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase);
        var operations = new List<LspFileOperation>();
        if (edit.ValueKind != JsonValueKind.Object)
        {
            // A non-object edit yields null operations, while a parsed object always yields a
            // list, possibly empty.
            return new LspWorkspaceEdit(new Dictionary<string, IReadOnlyList<LspTextEdit>>(), null);
        }
        void AddEdits(string uri, JsonElement edits)
        {
            // Edits to URIs that are not files are dropped.
            if (ToPath(uri) is { } path)
            {
                if (!changes.TryGetValue(path, out List<LspTextEdit>? existing))
                {
                    changes[path] = existing = [];
                }
                existing.AddRange(ParseTextEdits(edits));
            }
        }
        // When both shapes are present, only documentChanges is read.
        if (edit.TryGetProperty("documentChanges", out JsonElement documentChanges) && documentChanges.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement change in documentChanges.EnumerateArray())
            {
                // An entry with textDocument and edits is a text edit, and its document version is
                // not read. Anything else is tried as a file operation, and unknown entries are
                // dropped.
                if (change.TryGetProperty("textDocument", out JsonElement textDocument) && change.TryGetProperty("edits", out JsonElement textEdits))
                {
                    AddEdits(textDocument.GetProperty("uri").GetString()!, textEdits);
                }
                else if (ParseFileOperation(change) is { } operation)
                {
                    operations.Add(operation);
                }
            }
        }
        else if (edit.TryGetProperty("changes", out JsonElement map) && map.ValueKind == JsonValueKind.Object)
        {
            foreach (JsonProperty property in map.EnumerateObject())
            {
                AddEdits(property.Name, property.Value);
            }
        }
        // The copy keeps the same key comparer.
        return new LspWorkspaceEdit(changes.ToDictionary(c => c.Key, c => (IReadOnlyList<LspTextEdit>)c.Value, changes.Comparer), operations);
    }

    private static LspFileOperation? ParseFileOperation(JsonElement change)
    {
        static bool Option(JsonElement change, string name)
        {
            return change.TryGetProperty("options", out JsonElement options)
                && options.ValueKind == JsonValueKind.Object
                && options.TryGetProperty(name, out JsonElement value)
                && value.ValueKind == JsonValueKind.True;
        }
        // A missing kind, an unknown kind or a URI that isn't a file gives null, and the operation
        // is dropped.
        return (change.TryGetProperty("kind", out JsonElement kind) ? kind.GetString() : null) switch
        {
            "create" when ToPath(change.GetProperty("uri").GetString()) is { } uri =>
                new LspFileOperation(LspFileOperationKind.Create, uri, null, Option(change, "overwrite"), Option(change, "ignoreIfExists"), false),
            "rename" when ToPath(change.GetProperty("oldUri").GetString()) is { } oldUri
                && ToPath(change.GetProperty("newUri").GetString()) is { } newUri =>
                    new LspFileOperation(LspFileOperationKind.Rename, oldUri, newUri, Option(change, "overwrite"), Option(change, "ignoreIfExists"), false),
            "delete" when ToPath(change.GetProperty("uri").GetString()) is { } uri =>
                new LspFileOperation(LspFileOperationKind.Delete, uri, null, false, Option(change, "ignoreIfNotExists"), Option(change, "recursive")),
            _ => null,
        };
    }

    /// <summary>Parse a <c>(Command | CodeAction)[]</c>, skipping command-only and disabled actions.</summary>
    public static List<LspCodeAction> ParseCodeActions(JsonElement result)
    {
        List<LspCodeAction> actions = [];
        if (result.ValueKind != JsonValueKind.Array)
        {
            return actions;
        }
        foreach (JsonElement item in result.EnumerateArray())
        {
            if (ParseCodeAction(item) is { } action)
            {
                actions.Add(action);
            }
        }
        return actions;
    }

    /// <summary>Parse one action or command, dropping them when they only drive the client.</summary>
    public static LspCodeAction? ParseCodeAction(JsonElement item)
    {
        // A title is required for both a Command and a CodeAction.
        if (item.ValueKind != JsonValueKind.Object || !item.TryGetProperty("title", out JsonElement title) || title.GetString() is not { } actionTitle)
        {
            return null;
        }
        string raw = item.GetRawText();
        // A bare Command names its command as a string; a CodeAction nests a Command object.
        if (item.TryGetProperty("command", out JsonElement bareCommand) && bareCommand.ValueKind == JsonValueKind.String)
        {
            return IsClientCommand(bareCommand.GetString())
                ? null
                : new LspCodeAction(actionTitle, null, false, null, ParseCommand(item), raw, []);
        }
        // Any disabled object drops the action, whatever reason it gives.
        if (item.TryGetProperty("disabled", out JsonElement disabled) && disabled.ValueKind == JsonValueKind.Object)
        {
            return null; // present but inapplicable
        }
        string? kind = item.TryGetProperty("kind", out JsonElement kindElement) ? kindElement.GetString() : null;
        bool preferred = item.TryGetProperty("isPreferred", out JsonElement preferredElement) && preferredElement.ValueKind == JsonValueKind.True;
        LspWorkspaceEdit? edit = item.TryGetProperty("edit", out JsonElement editElement) && editElement.ValueKind == JsonValueKind.Object
            ? ParseWorkspaceEdit(editElement)
            : null;
        // When the object has no "command", TryGetProperty left bareCommand as a default element
        // whose kind is Undefined, so no command is parsed.
        LspCommand? command = bareCommand.ValueKind == JsonValueKind.Object ? ParseCommand(bareCommand) : null;
        // Roslyn wraps grouped refactorings in a placeholder action whose first argument carries
        // the nested actions; those become the children of a group entry, which is dropped when
        // none of them remain.
        if (command?.Command is "roslyn.client.nestedCodeAction")
        {
            var nested = new List<LspCodeAction>();
            if (bareCommand.TryGetProperty("arguments", out JsonElement arguments) && arguments.ValueKind == JsonValueKind.Array && arguments.GetArrayLength() > 0
                && arguments[0].TryGetProperty("NestedCodeActions", out JsonElement actions))
            {
                nested.AddRange(ParseCodeActions(actions));
            }
            // A group carries only its children; its own edit and command are not kept.
            return nested.Count > 0 ? new LspCodeAction(actionTitle, kind, preferred, null, null, raw, nested) : null;
        }
        return command is not null && IsClientCommand(command.Command)
            ? null
            : new LspCodeAction(actionTitle, kind, preferred, edit, command, raw, []);
    }

    private static LspCommand? ParseCommand(JsonElement command)
    {
        // The title falls back to the command name, and arguments stay as raw JSON text.
        return command.TryGetProperty("command", out JsonElement c) && c.GetString() is { } commandName
            ? new LspCommand(command.TryGetProperty("title", out JsonElement t) ? t.GetString() ?? commandName : commandName, commandName,
                command.TryGetProperty("arguments", out JsonElement args) ? args.GetRawText() : null)
            : null;
    }

    /// <summary>Commands Roslyn answers with that exist only to drive editor UI, never meaningful from a regular client.</summary>
    private static bool IsClientCommand(string? command) => command?.StartsWith("roslyn.client.", StringComparison.Ordinal) == true;

    /// <summary>
    /// Whether a <c>textDocument/prepareRename</c> result admits a rename, plus the range's current
    /// text when the server volunteered it. <c>null</c> means the target isn't renameable.
    /// </summary>
    public static (bool Renameable, string? Placeholder) ParsePrepareRename(JsonElement result)
    {
        // Any object admits a rename: a bare range, a range with a placeholder, or a
        // default-behaviour answer. Only the placeholder shape supplies text. Null or anything
        // else means not renameable.
        return result.ValueKind != JsonValueKind.Object
            ? (false, null)
            : result.TryGetProperty("placeholder", out JsonElement placeholder) ? (true, placeholder.GetString()) : (true, null);
    }

    /// <summary>Parse a <c>SignatureHelp</c>, resolving the active signature and parameter.</summary>
    public static LspSignatureHelp? ParseSignatureHelp(JsonElement result)
    {
        static int? Index(JsonElement owner, string name)
        {
            return owner.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.Number ? value.GetInt32() : null;
        }
        if (result.ValueKind != JsonValueKind.Object || !result.TryGetProperty("signatures", out JsonElement signatures)
            || signatures.ValueKind != JsonValueKind.Array || signatures.GetArrayLength() == 0)
        {
            return null;
        }
        // A missing active signature means the first one; an out-of-range one is clamped. Example:
        // index 5 with two signatures picks index 1.
        int signatureIndex = Math.Clamp(Index(result, "activeSignature") ?? 0, 0, signatures.GetArrayLength() - 1);
        JsonElement signature = signatures[signatureIndex];
        string label = signature.GetProperty("label").GetString() ?? "";
        // Roslyn repeats an overload's activeParameter at the response level rather than
        // on every SignatureInformation, so consult both.
        int activeParameter = signature.TryGetProperty("activeParameter", out _) ? Index(signature, "activeParameter") ?? 0 : Index(result, "activeParameter") ?? 0;
        int parameterStart = 0, parameterLength = 0;
        if (signature.TryGetProperty("parameters", out JsonElement parameters) && parameters.ValueKind == JsonValueKind.Array
            && activeParameter >= 0 && activeParameter < parameters.GetArrayLength())
        {
            JsonElement label2 = parameters[activeParameter].GetProperty("label");
            if (label2.ValueKind == JsonValueKind.Array)
            {
                // A label span is a start and an exclusive end offset into the signature label.
                // Example: [4, 9] gives start 4 and length 5.
                parameterStart = label2[0].GetInt32();
                parameterLength = label2[1].GetInt32() - parameterStart;
            }
            else if (FindParameter(label, parameters, activeParameter) is (int start, int length))
            {
                parameterStart = start; // string label: locate it by name
                parameterLength = length;
            }
        }
        // Documentation comes from the chosen signature only.
        return new LspSignatureHelp(label, parameterStart, parameterLength, ParseDocumentation(signature));
    }

    private static string? ParseDocumentation(JsonElement owner)
    {
        if (!owner.TryGetProperty("documentation", out JsonElement documentation))
        {
            return null;
        }
        // A documentation object is read as Markdown unless its kind is "plaintext"; a bare string
        // is returned without stripping.
        string? text = documentation.ValueKind switch
        {
            JsonValueKind.Object when documentation.TryGetProperty("value", out JsonElement value) =>
                documentation.TryGetProperty("kind", out JsonElement kind) && kind.GetString() == "plaintext"
                    ? value.GetString()
                    : MarkdownToPlainText(value.GetString() ?? ""),
            JsonValueKind.String => documentation.GetString(),
            _ => null,
        };
        return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
    }

    /// <summary>
    /// Locate the span of <paramref name="parameters"/>'#<paramref name="active"/>-th entry inside
    /// <paramref name="label"/>, when a server gave the parameter as a plain string instead of an
    /// <c>[int, int]</c> span. Each parameter's name is found after the previous one, and its extent
    /// is grown across any nested generic arguments or tuple components it carries.
    /// </summary>
    private static (int Start, int Length)? FindParameter(string label, JsonElement parameters, int active)
    {
        // The search begins after the first '(' so the method name before it can't match a
        // parameter name.
        int open = label.IndexOf('(');
        int searchFrom = open >= 0 ? open + 1 : 0;
        int nameStart = -1;
        // Every parameter up to the active one is located in turn, each after the previous match.
        // A name that also occurs earlier in the label is therefore found at the right place.
        for (int i = 0; i <= active; i++)
        {
            JsonElement parameter = parameters[i];
            string? name = parameter.GetProperty("label").GetString();
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            nameStart = IndexOfWord(label, name, searchFrom);
            if (nameStart < 0)
            {
                return null;
            }
            searchFrom = nameStart + name.Length;
        }
        int start = nameStart;
        // Walk left from the name over its type. Closing brackets raise the depth, opening ones
        // lower it, and only a '(' or ',' at depth zero ends the parameter. Example: in "void
        // M(int a, Dictionary<string, int> b)" with names "a" and "b", the comma inside the
        // generic argument is passed over, and the scan stops at the comma after "a".
        for (int depth = 0; start > 0; start--)
        {
            char c = label[start - 1];
            if (c is ')' or '>' or ']' or '}')
            {
                depth++;
            }
            else if (c is '<' or '[' or '{' || depth > 0 && c == '(')
            {
                depth--;
            }
            else if (depth == 0 && c is '(' or ',')
            {
                break;
            }
        }
        int end = nameStart;
        // Walk right the same way, stopping at the ')' or ',' that closes the parameter at depth
        // zero.
        for (int depth = 0; end < label.Length; end++)
        {
            char c = label[end];
            if (c is '(' or '<' or '[' or '{')
            {
                depth++;
            }
            else if (c is '>' or ']' or '}' || depth > 0 && c == ')')
            {
                depth--;
            }
            else if (depth == 0 && c is ')' or ',')
            {
                break;
            }
        }
        // Surrounding spaces are trimmed off the span. In the example above, " Dictionary<string,
        // int> b" gives start 14 and length 25.
        string span = label[start..end];
        return (start + (span.Length - span.TrimStart().Length), span.Trim().Length);
    }

    /// <summary>First occurrence of <paramref name="word"/> in <paramref name="text"/> that is not part of a longer identifier.</summary>
    private static int IndexOfWord(string text, string word, int from)
    {
        static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c == '_';

        // The next search starts one past the previous hit, so overlapping occurrences are also
        // tried.
        for (int i = text.IndexOf(word, from, StringComparison.Ordinal); i >= 0; i = text.IndexOf(word, i + 1, StringComparison.Ordinal))
        {
            // A boundary is required only on an edge where the word itself starts or ends with a
            // letter, digit or underscore. Example: searching "a" in "(int ab, int a)" skips the
            // "a" in "ab".
            bool boundedBefore = i == 0 || !IsWordChar(text[i - 1]) || !IsWordChar(word[0]);
            bool boundedAfter = i + word.Length >= text.Length || !IsWordChar(text[i + word.Length]) || !IsWordChar(word[^1]);
            if (boundedBefore && boundedAfter)
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>Apply non-overlapping edits, bottom-up, so earlier offsets stay valid while editing.</summary>
    public static void ApplyEdits(TextDocument document, IReadOnlyList<LspTextEdit> edits)
    {
        // Every offset is computed against the document as it stands before any edit. That is why
        // edits must not overlap and must run from the end backwards.
        var ordered = edits
            .Select((edit, index) => (
                Start: OffsetOf(document, edit.Range.Start),
                End: OffsetOf(document, edit.Range.End),
                edit.NewText,
                Index: index))
            .OrderByDescending(e => e.Start).ThenByDescending(e => e.Index);
        // The whole batch runs inside one document update, which the undo stack records as a
        // single step.
        using (document.RunUpdate())
        {
            // Edits with equal starts run in reverse list order, so inserts at one spot end up in
            // list order. Example: inserting "a" then "b" at offset 5 applies "b" first, then "a"
            // in front of it, giving "ab".
            foreach ((int start, int startEnd, string newText, int _) in ordered)
            {
                // An end before the start counts as length zero, so the edit becomes a plain
                // insertion at the start.
                document.Replace(start, Math.Max(0, startEnd - start), newText);
            }
        }
    }

    /// <summary>Parse a <c>CompletionItem[] | CompletionList</c> result.</summary>
    public static List<LspCompletionItem> ParseCompletion(JsonElement result)
    {
        List<LspCompletionItem> items = [];
        // A CompletionList wraps the items; a bare array is the items themselves.
        JsonElement array;
        // An object with "items" is a CompletionList. Otherwise the result itself must be the
        // array, and anything else gives no items.
        array = result.ValueKind == JsonValueKind.Object && result.TryGetProperty("items", out JsonElement what) ? what : result;
        if (array.ValueKind != JsonValueKind.Array)
        {
            return items;
        }
        foreach (JsonElement item in array.EnumerateArray())
        {
            items.Add(ParseCompletionItem(item));
        }
        return items;
    }

    /// <summary>Parse a single <c>CompletionItem</c>.</summary>
    public static LspCompletionItem ParseCompletionItem(JsonElement item)
    {
        string label = item.GetProperty("label").GetString() ?? "";
        // Insert text defaults to the label, and a textEdit's newText overrides both.
        string insertText = StringProperty("insertText") ?? label;
        LspRange? editRange = null;
        if (item.TryGetProperty("textEdit", out JsonElement textEdit) && textEdit.ValueKind == JsonValueKind.Object)
        {
            insertText = textEdit.GetProperty("newText").GetString() ?? insertText;
            // A TextEdit carries one range; an InsertReplaceEdit carries an insert and a replace
            // range, of which only the replace range matches the text the server deletes.
            if (textEdit.TryGetProperty("range", out JsonElement simpleRange))
            {
                editRange = ParseRange(simpleRange);
            }
            else if (textEdit.TryGetProperty("replace", out JsonElement replaceRange))
            {
                editRange = ParseRange(replaceRange);
            }
        }
        // Clone lets the stored element outlive the JsonDocument the reply was parsed from.
        return new LspCompletionItem(
            label,
            item.TryGetProperty("kind", out JsonElement kind) && kind.ValueKind == JsonValueKind.Number ? kind.GetInt32() : 0,
            StringProperty("detail"),
            insertText,
            StringProperty("filterText") ?? label,
            StringProperty("sortText") ?? label,
            editRange,
            ParseDocumentation(item),
            item.Clone());

        string? StringProperty(string name)
        {
            return item.TryGetProperty(name, out JsonElement element) && element.ValueKind == JsonValueKind.String
                ? element.GetString()
                : null;
        }
    }

    /// <summary>The item with its <c>completionItem/resolve</c> payload merged in.</summary>
    public static LspCompletionItem MergeResolved(LspCompletionItem item, JsonElement resolved)
    {
        if (resolved.ValueKind != JsonValueKind.Object)
        {
            return item;
        }
        string? detail = resolved.TryGetProperty("detail", out JsonElement element) && element.ValueKind == JsonValueKind.String
            ? element.GetString()
            : null;
        // A blank resolved detail or documentation keeps the original; other fields are never
        // replaced.
        return item with
        {
            Detail = string.IsNullOrWhiteSpace(detail) ? item.Detail : detail,
            Documentation = ParseDocumentation(resolved) ?? item.Documentation,
        };
    }
}
