using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AvaloniaEdit.Document;
using AvaloniaEdit.Folding;

namespace TordaTia.Studio.Services.Lsp;

/// <summary>The structure side of a document's language service: the symbol
/// tree the outline shows (published as <see cref="Symbols"/>) and the
/// folding regions the editor draws. Both are answered by the language
/// servers; when no server gives folding, it falls back to the editor's own
/// strategies (XML, indentation or brackets) and the outline stays empty
/// rather than guessing.</summary>
internal sealed class DocumentStructure : IDisposable
{
    /// <summary>Outline refreshes trail typing by half a second.</summary>
    private static readonly TimeSpan RefreshDelay = TimeSpan.FromMilliseconds(500);

    /// <summary>Languages folded by the editor's XML strategy.</summary>
    private static readonly HashSet<string> XmlLanguages = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "msbuild", "xml", "xaml", "axaml",
    };

    /// <summary>Documents past this size skip the local folding fallback:
    /// folding is cosmetic.</summary>
    private const int MaxFallbackLength = 2_000_000;

    private readonly EditorDocument _document;
    private readonly LanguageServerManager _servers;
    private CancellationTokenSource? _refresh;
    /// <summary>
    /// Bumped on every text change. A refresh compares it after its awaits and drops answers that
    /// belong to an older text.
    /// </summary>
    private int _version;

    public DocumentStructure(EditorDocument document, LanguageServerManager servers)
    {
        _document = document;
        _servers = servers;
        document.Editor.Document.TextChanged += OnTextChanged;
        // The first outline and folding are requested at once, without the typing delay.
        RefreshSoon(TimeSpan.Zero);
    }

    /// <summary>The document symbols; empty until the first answer (or
    /// permanently, when no server can give it).</summary>
    public IReadOnlyList<LspDocumentSymbol> Symbols { get; private set; } = Array.Empty<LspDocumentSymbol>();

    /// <summary>Raised when the symbol list changes.</summary>
    public event Action? SymbolsChanged;

    public EditorDocument Document => _document;

    private void OnTextChanged(object? sender, EventArgs e)
    {
        _version++;
        RefreshSoon(RefreshDelay);
    }

    public void RefreshSoon(TimeSpan delay)
    {
        // Only the latest refresh runs to the end. The previous one is cancelled before a new
        // token is made, and its task is not awaited here.
        _refresh?.Cancel();
        var cancel = _refresh = new CancellationTokenSource();
        _ = RefreshAsync(delay, cancel.Token);
    }

    private async Task RefreshAsync(TimeSpan delay, CancellationToken cancellationToken)
    {
        // The version taken with the request: a newer edit means the
        // positions just computed are against a document that no longer
        // exists, and the edit's own refresh is already on its way.
        var version = _version;
        List<LspDocumentSymbol>? symbols;
        List<LspFoldingRange>? folds;
        try
        {
            if (delay > TimeSpan.Zero)
            {
                await Task.Delay(delay, cancellationToken);
            }

            // Both requests start before either is awaited, so they run side by side.
            var symbolRequest = _servers.DocumentSymbolsAsync(_document, cancellationToken);
            var foldingRequest = _servers.FoldingRangesAsync(_document, cancellationToken);
            symbols = await symbolRequest;
            folds = await foldingRequest;
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // Cancellation can be signalled after the awaits finish without any throw. Either this or
        // a newer edit drops the result.
        if (cancellationToken.IsCancellationRequested || version != _version)
        {
            return;
        }

        // A server that gives no symbols publishes an empty outline.
        var published = symbols ?? new List<LspDocumentSymbol>();
        // Unchanged symbols raise no event, so the outline is not rebuilt on every keystroke.
        if (!SameSymbols(Symbols, published))
        {
            Symbols = published;
            SymbolsChanged?.Invoke();
        }

        // No server folding (or none installed): the editor's own
        // character-based strategies.
        var text = _document.Editor.Document;
        // Only a null answer falls back. An empty list from a server means no folds at all.
        _document.SetFoldings(folds is null ? Fallback(text) : FromLsp(text, folds));
    }

    /// <summary>LSP lines to offset pairs: a region hides from the end of its
    /// first line (the header) to its end character, or the end of its last
    /// line.</summary>
    internal static List<NewFolding> FromLsp(TextDocument text, IEnumerable<LspFoldingRange> ranges)
    {
        var foldings = new List<NewFolding>();
        foreach (var range in ranges)
        {
            // LSP lines are zero-based. Single-line ranges and ranges starting past the last line
            // are skipped, and an end past the last line is clamped to it.
            if (range.EndLine <= range.StartLine
                || range.StartLine + 1 > text.LineCount)
            {
                continue;
            }

            // Adding one converts to the editor's one-based line numbers.
            var first = text.GetLineByNumber(range.StartLine + 1);
            var last = text.GetLineByNumber(Math.Min(range.EndLine + 1, text.LineCount));
            var end = range.EndCharacter is { } character
                ? last.Offset + Math.Min(character, last.Length)
                : last.EndOffset;
            // Nothing is hidden when the end does not pass the header line.
            if (end > first.EndOffset)
            {
                foldings.Add(new NewFolding(first.EndOffset, end) { Name = "…" });
            }
        }

        return foldings;
    }

    /// <summary>The editor's XML strategy for markup files; indentation or
    /// bracket matching elsewhere.</summary>
    private IEnumerable<NewFolding> Fallback(TextDocument text)
    {
        if (text.TextLength > MaxFallbackLength)
        {
            return Array.Empty<NewFolding>();
        }

        if (_document.Language?.Id is { } id && XmlLanguages.Contains(id))
        {
            return new XmlFoldingStrategy().CreateNewFoldings(text, out _);
        }

        // Python has no closing bracket to find; its blocks fold by the
        // indentation they opened.
        return _document.Language?.FoldsByIndentation == true
            ? IndentationFoldings(text)
            : BracketFoldings(text.Text);
    }

    /// <summary>Python's blocks: each run of lines indented deeper than
    /// their opening line folds under it. Blank lines are decided by what
    /// follows them, so a region ends where its indentation does and the
    /// gap between blocks keeps showing.</summary>
    internal static List<NewFolding> IndentationFoldings(TextDocument text)
    {
        var foldings = new List<NewFolding>();
        // Each open region holds its header's indentation, the header line, and the last content
        // line it reaches.
        var open = new Stack<(int Indent, DocumentLine Header, DocumentLine End)>();

        void Close(int indent)
        {
            while (open.Count > 0 && open.Peek().Indent >= indent)
            {
                var (_, header, last) = open.Pop();
                if (last.LineNumber > header.LineNumber)
                {
                    foldings.Add(new NewFolding(header.EndOffset, last.EndOffset) { Name = "…" });
                }
            }
        }

        DocumentLine? lastContent = null;
        var lastIndent = 0;
        foreach (var line in text.Lines)
        {
            var content = text.GetText(line);
            if (string.IsNullOrWhiteSpace(content))
            {
                continue; // Attached once the next content line decides.
            }

            var indent = Indentation(content);
            // A deeper line opens a region headed by the previous content line, keyed by that
            // line's indentation.
            if (lastContent is not null && indent > lastIndent)
            {
                open.Push((lastIndent, lastContent, line));
            }

            // Regions whose header sits at this indentation or deeper are finished here. The one
            // just pushed survives, since its header is shallower.
            Close(indent);
            // The tuples are immutable, so the stack is rebuilt with each remaining region
            // extended to this line. ToArray lists the top first, so pushing in reverse keeps the
            // order.
            var entries = open.ToArray();
            open.Clear();
            foreach (var entry in entries.Reverse())
            {
                open.Push(entry with { End = line });
            }

            lastContent = line;
            lastIndent = indent;
        }

        // Indents are never negative, so this closes every region still open.
        Close(0);
        // Inner regions pop before the ones around them, so the result is sorted by start offset.
        return foldings.OrderBy(f => f.StartOffset).ToList();
    }

    /// <summary>The leading width of a line, tabs counting to the next
    /// four-column stop.</summary>
    private static int Indentation(string line)
    {
        var width = 0;
        foreach (var character in line)
        {
            if (character == ' ')
            {
                width++;
            }
            else if (character == '\t')
            {
                // Two spaces then a tab reach column 4, and a tab after four spaces reaches 8.
                width += 4 - width % 4;
            }
            else
            {
                break;
            }
        }

        return width;
    }

    /// <summary>Foldings between matching [ ] and { } pairs that span lines;
    /// angle brackets are ignored, being comparisons and generics more often
    /// than pairs.</summary>
    internal static List<NewFolding> BracketFoldings(string text)
    {
        var foldings = new List<NewFolding>();
        var stack = new Stack<(char Kind, int Start)>();
        for (var i = 0; i < text.Length; i++)
        {
            var character = text[i];
            if (character is '[' or '{')
            {
                stack.Push((character, i));
            }
            else if (character is ']' or '}' && stack.Count > 0
                && stack.Peek().Kind == (character == '}' ? '{' : '['))
            {
                // A closer pops only when it matches the top opener. A mismatched one is ignored
                // and leaves the stack alone, and openers never closed give no fold.
                var (_, start) = stack.Pop();
                // Pairs on one line don't fold. The fold covers only the inside, so both brackets
                // stay visible.
                if (text.AsSpan(start, i - start).Contains('\n'))
                {
                    foldings.Add(new NewFolding(start + 1, i) { Name = "…" });
                }
            }
        }

        return foldings;
    }

    /// <summary>
    /// Order matters, and children are compared recursively.
    /// </summary>
    private static bool SameSymbols(IReadOnlyList<LspDocumentSymbol> a, IReadOnlyList<LspDocumentSymbol> b)
    {
        if (a.Count != b.Count)
        {
            return false;
        }

        return a.Zip(b).All(pair => pair.First.Name == pair.Second.Name
            && pair.First.Kind == pair.Second.Kind
            && pair.First.Detail == pair.Second.Detail
            && pair.First.Range == pair.Second.Range
            && pair.First.SelectionRange == pair.Second.SelectionRange
            && SameSymbols(pair.First.Children, pair.Second.Children));
    }

    public void Dispose()
    {
        // Cancels the pending refresh and stops listening to edits.
        _refresh?.Cancel();
        _document.Editor.Document.TextChanged -= OnTextChanged;
    }
}
