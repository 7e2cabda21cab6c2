/*
 * Checks two helpers of the Lsp class: how an LSP line and character position maps to an offset in
 * a SourceText, and which completion kind a list of tags yields.
 */
using System.Collections.Immutable;
using System.Text.Json;
using Microsoft.CodeAnalysis.Text;
using Xunit;

namespace TordaTia.VbLanguageServer.Tests;

public sealed class LspTests
{
    private static JsonElement Position(int line, int character) => JsonSerializer.SerializeToElement(new { line, character });

    [Fact]
    public void PositionsPastALineOrTheDocumentLandOnALineEnd()
    {
        var text = SourceText.From("Dim a\r\nDim bb\r\n");
        Assert.Equal(7 + 6, Lsp.ToPosition(text, Position(1, 99)));
        // A line past the last one lands on the document's end, and a negative line lands on
        // offset 0.
        Assert.Equal(text.Length, Lsp.ToPosition(text, Position(42, 3)));
        Assert.Equal(0, Lsp.ToPosition(text, Position(-1, 0)));
    }

    [Fact]
    public void CompletionKindTakesTheFirstKnownTag()
    {
        // "Public" matches no kind, so the next tag decides: "Method" gives 2, LSP's Method kind;
        // "Structure" is found before "Class" and gives 22, LSP's Struct kind; no tags at all fall
        // back to 1.
        Assert.Equal(2, Lsp.CompletionKind(["Public", "Method"]));
        Assert.Equal(22, Lsp.CompletionKind(["Structure", "Class"]));
        Assert.Equal(1, Lsp.CompletionKind(ImmutableArray<string>.Empty));
    }
}
