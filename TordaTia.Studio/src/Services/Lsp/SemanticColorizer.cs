using System.Collections.Generic;
using Avalonia.Media;
using Avalonia.Threading;
using AvaloniaEdit.Document;
using AvaloniaEdit.Rendering;

namespace TordaTia.Studio.Services.Lsp;

/// <summary>The semantic names the servers send, when they're ones TextMate has a colour for.</summary>
internal static class SemanticScopes
{
    // The LSP names are what OmniSharp and Pyright send; the scopes are the ones Dark+ colours,
    // which is the theme the editor uses.
    private static readonly Dictionary<string, string> ByType = new(StringComparer.Ordinal)
    {
        ["namespace"] = "entity.name.namespace",
        ["type"] = "entity.name.type",
        ["class"] = "entity.name.type.class",
        ["recordClass"] = "entity.name.type.class",
        ["record"] = "entity.name.type.class",
        ["struct"] = "entity.name.type.struct",
        ["recordStruct"] = "entity.name.type.struct",
        ["interface"] = "entity.name.type.interface",
        ["enum"] = "entity.name.type.enum",
        ["delegate"] = "entity.name.type.delegate",
        ["typeParameter"] = "entity.name.type.parameter",
        ["module"] = "entity.name.type.module",
        ["function"] = "entity.name.function",
        ["method"] = "entity.name.function.member",
        ["member"] = "entity.name.function.member",
        ["extensionMethod"] = "entity.name.function.member.extension",
        ["macro"] = "entity.name.function.preprocessor",
        ["decorator"] = "entity.name.function.decorator",
        ["parameter"] = "variable.parameter",
        ["selfParameter"] = "variable.parameter.self",
        ["clsParameter"] = "variable.parameter.cls",
        ["variable"] = "variable.other.readwrite",
        ["field"] = "variable.other.field",
        ["property"] = "variable.other.property",
        ["recordComponent"] = "variable.other.property",
        ["event"] = "variable.other.event",
        ["enumMember"] = "variable.other.enummember",
        ["constant"] = "variable.other.constant",
        ["label"] = "entity.name.label",
    };

    /// <summary>The scopes for a semantic token, most specific first; null when its type has none.</summary>
    public static IReadOnlyList<string>? For(string type, IReadOnlyList<string> modifiers)
    {
        // A type missing from the table gets null even when it has modifiers; the caller still
        // keeps it if it's deprecated.
        if (!ByType.TryGetValue(type, out string? scope))
        {
            return null;
        }

        // At most three entries: a constant scope, a support scope, and the type's own scope,
        // always last.
        List<string> scopes = new(3);
        // A readonly variable, field or property reads as a constant.
        if (modifiers.Contains("readonly")
            && scope.StartsWith("variable.other.", StringComparison.Ordinal)
            // Enum members keep their own scope.
            && type != "enumMember")
        {
            // For example, a readonly field gives [variable.other.constant, variable.other.field].
            scopes.Add("variable.other.constant");
        }
        if (modifiers.Contains("defaultLibrary") || modifiers.Contains("builtin"))
        {
            // Library types, functions and variables take the theme's support scopes.
            if (scope.StartsWith("entity.name.type", StringComparison.Ordinal))
            {
                // A defaultLibrary class gives [support.class, entity.name.type.class]. Record,
                // struct and the other type kinds get support.type, since only the exact type name
                // "class" picks support.class.
                scopes.Add(type == "class" ? "support.class" : "support.type");
            }
            else if (scope.StartsWith("entity.name.function", StringComparison.Ordinal))
            {
                scopes.Add("support.function");
            }
            else if (scope.StartsWith("variable.other.", StringComparison.Ordinal))
            {
                // A readonly library property collects all three: [variable.other.constant,
                // support.variable, variable.other.property].
                scopes.Add("support.variable");
            }
        }

        scopes.Add(scope);
        return scopes;
    }
}

/// <summary>Colours the editor from the server's semantic tokens.</summary>
internal sealed class SemanticColorizer : DocumentColorizingTransformer
{
    private readonly TextDocument _document;
    private readonly SyntaxHighlighting _highlighting;
    /// <summary>
    /// Bound to the document, so stored offsets follow edits made between one refresh and the next.
    /// </summary>
    private readonly TextSegmentCollection<Token> _tokens;

    private sealed class Token : TextSegment
    {
        public Token(IReadOnlyList<string> scopes, bool deprecated)
        {
            Scopes = scopes;
            Deprecated = deprecated;
        }

        public IReadOnlyList<string> Scopes { get; }
        public bool Deprecated { get; }
    }

    public SemanticColorizer(TextDocument document, SyntaxHighlighting highlighting)
    {
        _document = document;
        _highlighting = highlighting;
        _tokens = new TextSegmentCollection<Token>(_document);
    }

    public int Count => _tokens.Count;

    public void SetTokens(IEnumerable<LspSemanticToken> tokens)
    {
        // Each call replaces the whole set; tokens are never merged.
        _tokens.Clear();
        foreach (LspSemanticToken token in tokens)
        {
            IReadOnlyList<string>? scopes = SemanticScopes.For(token.Type, token.Modifiers);
            bool deprecated = token.Modifiers.Contains("deprecated");
            // A token that would bring neither a colour nor a strikethrough is never stored.
            if (scopes is null && !deprecated)
            {
                continue;
            }

            int start = Lsp.OffsetOf(_document, new LspPosition(token.Line, token.Character));
            // Clamped to the document's end. For example, in a 100-character text a token at 98
            // with length 5 keeps 2. A start at or past the end gives length 0 or less and is
            // dropped.
            int length = Math.Min(token.Length, _document.TextLength - start);
            if (length > 0)
            {
                // A deprecated token with no colour is kept with an empty scope list, so it still
                // gets its strikethrough.
                _tokens.Add(new Token(scopes ?? Array.Empty<string>(), deprecated) { StartOffset = start, Length = length });
            }
        }
    }

    public void Clear() => _tokens.Clear();

    /// <summary>The scopes of the token at <paramref name="offset"/>. First token wins where two overlap.</summary>
    public IReadOnlyList<string>? ScopesAt(int offset)
        => _tokens.FindSegmentsContaining(offset).FirstOrDefault()?.Scopes;

    protected override void ColorizeLine(DocumentLine line)
    {
        // Overlapping tokens are all applied in turn, so a later one's brush replaces an earlier
        // one's.
        foreach (Token token in _tokens.FindOverlappingSegments(line.Offset, line.Length))
        {
            // A token that crosses lines is clipped to this line, because a line's colouring may
            // only change its own span.
            int start = Math.Max(token.StartOffset, line.Offset);
            int end = Math.Min(token.EndOffset, line.EndOffset);
            // Empty after clipping, as when a token ends exactly where this line starts.
            if (end <= start)
            {
                continue;
            }

            // A token whose scheme has no colour for it still gets its strikethrough; only the
            // brush is skipped, not the line part.
            IBrush? brush = token.Scopes.Count > 0 ? _highlighting.ForegroundFor(token.Scopes) : null;
            if (brush is not null || token.Deprecated)
            {
                ChangeLinePart(start, end, element =>
                {
                    if (brush is not null)
                    {
                        element.TextRunProperties.SetForegroundBrush(brush);
                    }
                    if (token.Deprecated)
                    {
                        element.TextRunProperties.SetTextDecorations(TextDecorations.Strikethrough);
                    }
                });
            }
        }
    }
}
