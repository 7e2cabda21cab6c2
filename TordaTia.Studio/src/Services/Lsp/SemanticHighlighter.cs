using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media;
using AvaloniaEdit.Rendering;

namespace TordaTia.Studio.Services.Lsp;

/// <summary>Keeps a tab's semantic colours in step with its text, and with the settings that govern them.</summary>
/// <remarks>
/// The query goes only to the server that handles the tab. A tab with no server keeps the
/// grammar's colours instead.
/// </remarks>
internal sealed class SemanticHighlighter : IDisposable
{
    // Debounce on edits: token positions shift with every keystroke, so a request per character
    // would reply to text that's already gone.
    private static readonly TimeSpan RefreshDelay = TimeSpan.FromMilliseconds(300);

    private readonly EditorDocument _document;
    private readonly LanguageServerManager _servers;
    private readonly Func<bool> _enabled;
    private readonly SemanticColorizer _colorizer;
    private CancellationTokenSource? _refresh;
    // Bumped by every edit; a reply for an older document shape is dropped.
    private int _version;

    public SemanticHighlighter(EditorDocument document, LanguageServerManager servers, SyntaxHighlighting highlighting, Func<bool> enabled)
    {
        _document = document;
        _servers = servers;
        _enabled = enabled;
        _colorizer = new SemanticColorizer(document.Editor.Document, highlighting);

        // Last, so the semantic colours land after the grammar's.
        document.Editor.TextArea.TextView.LineTransformers.Add(_colorizer);
        document.Editor.Document.TextChanged += OnTextChanged;
    }

    /// <summary>The colour layer, for asking which scopes lie under the caret.</summary>
    public SemanticColorizer Colorizer => _colorizer;

    private void OnTextChanged(object? sender, EventArgs e)
    {
        // Bumped before the new refresh is scheduled, so a reply already on its way no longer
        // matches.
        _version++;
        RefreshSoon(RefreshDelay);
    }

    /// <summary>Asks for a fresh set of tokens now (<see cref="TimeSpan.Zero"/>) or after
    /// <paramref name="delay"/>.</summary>
    public void RefreshSoon(TimeSpan delay)
    {
        // Cancelling the previous source ends its delay or its request; only the newest refresh
        // can apply.
        _refresh?.Cancel();
        CancellationTokenSource refresh = _refresh = new CancellationTokenSource();
        _ = RefreshAsync(delay, refresh.Token);
    }

    private async Task RefreshAsync(TimeSpan delay, CancellationToken cancellationToken)
    {
        // Read when the refresh starts, not after the delay. Turning the setting off clears the
        // tokens at once.
        if (!_enabled())
        {
            Apply(Array.Empty<LspSemanticToken>());
            return;
        }

        int version = _version;
        List<LspSemanticToken>? tokens;
        try
        {
            if (delay > TimeSpan.Zero)
            {
                await Task.Delay(delay, cancellationToken);
            }

            tokens = await _servers.SemanticTokensAsync(_document, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // Both checks are needed. A newer refresh cancels this one, and an edit changes the
        // version even when the reply arrives after cancellation was too late to stop it.
        if (cancellationToken.IsCancellationRequested || version != _version)
        {
            return;
        }

        // A null means the server doesn't offer the request; an empty list means no tokens, which
        // also clears out an earlier set.
        Apply(tokens ?? new List<LspSemanticToken>());
    }

    private void Apply(IEnumerable<LspSemanticToken> tokens)
    {
        bool had = _colorizer.Count > 0;
        _colorizer.SetTokens(tokens);
        // Nothing was shown and nothing will be, so the reorder and redraw are skipped, as for a
        // server that never sends tokens.
        if (!had && _colorizer.Count == 0)
        {
            return;
        }

        // Keep the colorizer after the grammar's other line transformers (bracket matching…), so
        // the colours take over.
        IList<IVisualLineTransformer> transformers = _document.Editor.TextArea.TextView.LineTransformers;
        if (transformers.IndexOf(_colorizer) != transformers.Count - 1)
        {
            transformers.Remove(_colorizer);
            transformers.Add(_colorizer);
        }

        // A redraw is needed because the colours change without any edit that would make the view
        // repaint.
        _document.Editor.TextArea.TextView.Redraw();
    }

    public void Dispose()
    {
        // Cancelled first, so a reply that lands later is dropped by the cancellation check
        // instead of colouring a detached view.
        _refresh?.Cancel();
        _document.Editor.Document.TextChanged -= OnTextChanged;
        _document.Editor.TextArea.TextView.LineTransformers.Remove(_colorizer);
        _colorizer.Clear();
    }
}
