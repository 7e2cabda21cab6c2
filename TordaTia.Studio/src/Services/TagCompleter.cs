using Avalonia;
using Avalonia.Media;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Rendering;
using TordaTia.Sdk;

namespace TordaTia.Studio.Services;

/// <summary>
/// Markup typing help for one editor: typing the '&gt;' of a start tag adds its close tag after
/// the caret, typing "&lt;/" finishes the innermost open element's close tag, and the name of the
/// tag under the caret is highlighted together with its partner's. The owner sets
/// <see cref="Mode"/> from the document's language and <see cref="Enabled"/> from the settings.
/// </summary>
internal sealed class TagCompleter : IBackgroundRenderer
{
    private static readonly IBrush Fill = new SolidColorBrush(Color.FromArgb(48, 128, 128, 128));
    private readonly TextEditor _editor;
    private (int Start, int Length, int Partner)? _match;
    private bool _enabled;
    private TagCompletion _mode;

    public TagCompleter(TextEditor editor)
    {
        _editor = editor;
        editor.TextArea.TextEntered += (_, e) => OnTextEntered(e.Text);
        editor.TextArea.Caret.PositionChanged += (_, _) => UpdateMatch();
        editor.TextArea.TextView.BackgroundRenderers.Add(this);
    }

    /// <summary>Whether tags are completed and matched at all (a preference).</summary>
    public bool Enabled
    {
        get => _enabled;
        set { _enabled = value; UpdateMatch(); }
    }

    /// <summary>The markup of the document; <see cref="TagCompletion.None"/> turns the helper off.</summary>
    public TagCompletion Mode
    {
        get => _mode;
        set { _mode = value; UpdateMatch(); }
    }

    private bool Active => _enabled && _mode != TagCompletion.None;
    private bool Html => _mode == TagCompletion.Html;

    private void OnTextEntered(string? typed)
    {
        if (!Active || _editor.IsReadOnly || typed is not { Length: 1 }) return;
        var document = _editor.Document;
        var caret = _editor.CaretOffset;

        if (typed == ">")
        {
            // The scan stops before the '>' just typed, so it still stands inside the start tag.
            var state = MarkupTags.Scan(document, caret - 1, Html);
            var name = state.TagName;
            if (state.Context != MarkupContext.StartTag || name.Length == 0 || state.LastInTag == '/' ||
                (Html && MarkupTags.IsVoid(name)))
                return;
            // An element that already closes further on keeps its close tag.
            if (MarkupTags.FindEndTag(document, caret, name, state.Open, Html) is not null) return;
            document.Insert(caret, $"</{name}>");
            _editor.CaretOffset = caret;
        }
        else if (typed == "/" && caret >= 2 && document.GetCharAt(caret - 2) == '<')
        {
            // Only in content, and only where no name is written after the slash yet.
            if (caret < document.TextLength && MarkupTags.IsNameChar(document.GetCharAt(caret))) return;
            var state = MarkupTags.Scan(document, caret - 2, Html);
            if (state.Context != MarkupContext.Text || state.Open.Count == 0) return;
            var text = state.Open[^1].Name + ">";
            document.Insert(caret, text);
            _editor.CaretOffset = caret + text.Length;
        }
    }

    private void UpdateMatch()
    {
        (int, int, int)? match = null;
        if (Active && MarkupTags.TagNameAt(_editor.Document, _editor.CaretOffset, Html) is (int start, string name, bool isEnd) &&
            MarkupTags.FindPartner(_editor.Document, start, name, isEnd, Html) is { } partner)
            match = (start, name.Length, partner);
        if (match == _match) return;
        _match = match;
        _editor.TextArea.TextView.InvalidateLayer(Layer);
    }

    /// <summary>Drawn on the selection layer, under the text.</summary>
    public KnownLayer Layer => KnownLayer.Selection;

    public void Draw(TextView textView, DrawingContext drawingContext)
    {
        if (_match is not (int start, int length, int partner) || !textView.VisualLinesValid) return;
        foreach (var offset in new[] { start, partner })
        {
            // Edits since the match was found may have shortened the text.
            if (offset + length > textView.Document.TextLength) continue;
            var segment = new TextSegment { StartOffset = offset, Length = length };
            foreach (var rect in BackgroundGeometryBuilder.GetRectsForSegment(textView, segment))
                drawingContext.DrawRectangle(Fill, null, rect, 2, 2);
        }
    }
}
