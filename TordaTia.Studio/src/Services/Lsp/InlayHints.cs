/*
 * Fetches language-server inlay hints for one document and shows them through an
 * InlayHintGenerator registered with that editor's text view. Each edit bumps a version counter
 * and schedules a debounced fetch, and each new schedule cancels the one before it. A result is
 * applied only if no edit arrived since its fetch began. Dispose unhooks the event and the
 * generator.
 */
using AvaloniaEdit.Rendering;

namespace TordaTia.Studio.Services.Lsp;

/// <summary>
/// Inlay hints for one open document: asks the language server for the hints and
/// shows them, refetching after a pause in typing (the server's advice is not stale
/// until the buffer actually changes).
/// </summary>
internal sealed class InlayHints : IDisposable
{
    private static readonly TimeSpan RefreshDelay = TimeSpan.FromMilliseconds(500);

    private readonly EditorDocument _document;
    private readonly LanguageServerManager _servers;
    private readonly Func<bool> _enabled;
    private readonly InlayHintGenerator _generator;
    private CancellationTokenSource _refresh;
    private int _version;

    public InlayHints(EditorDocument document, LanguageServerManager servers, Func<bool> enabled)
    {
        _document = document;
        _servers = servers;
        _enabled = enabled;
        _generator = new InlayHintGenerator(document.Editor);
        document.Editor.TextArea.TextView.ElementGenerators.Add(_generator);
        document.Editor.Document.TextChanged += OnTextChanged;
    }

    /// <summary>The generator that draws the hints.</summary>
    public InlayHintGenerator Generator => _generator;

    private void OnTextChanged(object sender, EventArgs e)
    {
        // Bumping this lets a fetch already in flight see that the buffer moved on, so it drops
        // its result.
        _version++;
        RefreshSoon(RefreshDelay);
    }

    /// <summary>Schedules a refetch after a pause; coalesces repeated triggers.</summary>
    public void RefreshSoon(TimeSpan delay)
    {
        // The earlier pending fetch is cancelled, so only the latest trigger's delay and request
        // run to the end.
        _refresh?.Cancel();
        var source = _refresh = new CancellationTokenSource();
        _ = RefreshAsync(delay, source.Token);
    }

    private async Task RefreshAsync(TimeSpan delay, CancellationToken cancellationToken)
    {
        if (!_enabled())
        {
            // When hints are disabled, the current hints are cleared at once, with no delay and no
            // server call.
            Apply([]);
            return;
        }
        // The version is read before the delay, so an edit during the delay or the request makes
        // the check below skip hints for outdated text.
        int version = _version;
        List<LspInlayHint> hints;
        try
        {
            if (delay > TimeSpan.Zero)
            {
                await Task.Delay(delay, cancellationToken);
            }
            hints = await _servers.InlayHintsAsync(_document, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        if (cancellationToken.IsCancellationRequested || version != _version)
        {
            return;
        }
        // A null reply counts as no hints and clears the ones shown.
        Apply(hints ?? []);
    }

    private void Apply(IEnumerable<LspInlayHint> hints)
    {
        bool had = _generator.Count > 0;
        _generator.SetHints(hints);
        // The view redraws only if hints were shown before or are shown now, so going from zero to
        // zero skips the redraw.
        if (had || _generator.Count > 0)
        {
            _document.Editor.TextArea.TextView.Redraw();
        }
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        _refresh?.Cancel();
        _document.Editor.Document.TextChanged -= OnTextChanged;
        _document.Editor.TextArea.TextView.ElementGenerators.Remove(_generator);
        _generator.Clear();
    }
}
