using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Rendering;

namespace TordaTia.Studio.Services.Lsp;

/// <summary>
/// Draws server-provided inlay hints inline — "name:" before an argument, ": Type" after a
/// binding — without touching the buffer. The hints are segments in a layer of their own;
/// AvaloniaEdit's generator machinery turns each into a visual element that the text view
/// lays out between two parts of a line that are, in the document, adjacent.
/// </summary>
internal sealed class InlayHintGenerator : VisualLineElementGenerator
{
    /// <summary>Faded on purpose: a hint is a suggestion, not user text.</summary>
    private static readonly IBrush Foreground = new SolidColorBrush(Color.FromArgb(0xc0, 0x80, 0x80, 0x80));
    private static readonly IBrush Background = new SolidColorBrush(Color.FromArgb(0x20, 0x80, 0x80, 0x80));

    /// <summary>One hint, kept as a segment so edits elsewhere move it along.</summary>
    private sealed class Hint(string label) : TextSegment
    {
        public string Label { get; } = label;
    }

    private readonly TextSegmentCollection<Hint> _hints;
    private TextEditor _editor;

    public InlayHintGenerator(TextEditor editor)
    {
        _editor = editor;
        // Bound to the document so that edits move the stored offsets along with the text.
        _hints = new TextSegmentCollection<Hint>(_editor.Document);
    }

    /// <summary>The hints currently placed, for callers that care whether there are any.</summary>
    public int Count => _hints.Count;

    /// <summary>Replaces every hint with the server's current set.</summary>
    public void SetHints(IEnumerable<LspInlayHint> hints)
    {
        _hints.Clear();
        var document = _editor.Document;
        foreach (var hint in hints)
        {
            int offset = Lsp.OffsetOf(document, hint.Position);
            // Padding becomes a single space on the flagged side after trimming the server's own
            // spaces, so "name:" with PaddingRight shows as "name: ".
            string label = (hint.PaddingLeft ? " " : "") + hint.Label.Trim() + (hint.PaddingRight ? " " : "");
            // Zero length: the hint covers no document text. It sits at an insertion point that
            // the segment collection shifts as text is edited around it.
            _hints.Add(new Hint(label) { StartOffset = offset, Length = 0 });
        }
    }

    /// <summary>Forgets all hints.</summary>
    public void Clear() => _hints.Clear();

    /// <summary>The labels whose hint begins exactly at the given offset.</summary>
    public IEnumerable<string> LabelsAt(int offset)
        => _hints.FindSegmentsContaining(offset).Where(h => h.StartOffset == offset).Select(h => h.Label);

    /// <inheritdoc/>
    public override int GetFirstInterestedOffset(int startOffset)
    {
        var first = _hints.FindFirstSegmentWithStartAfter(startOffset);
        return first is not null ? first.StartOffset : -1;
    }

    /// <inheritdoc/>
    public override VisualLineElement ConstructElement(int offset)
    {
        // Several hints may start at one offset. They are drawn as one element, in collection
        // order.
        var labels = _hints.FindSegmentsContaining(offset)
            .Where(h => h.StartOffset == offset)
            .Select(h => h.Label)
            .ToList();
        // Returning null means this generator adds no element at this offset.
        if (labels.Count == 0)
        {
            return null;
        }
        var properties = new VisualLineElementTextRunProperties(CurrentContext.GlobalTextRunProperties);
        properties.SetForegroundBrush(Foreground);
        properties.SetBackgroundBrush(Background);
        // For example, a 14 pt editor font draws hints at 11.9 pt.
        properties.SetFontRenderingEmSize(CurrentContext.GlobalTextRunProperties.FontRenderingEmSize * 0.85);
        // A document length of 0 keeps the element from consuming any characters, so caret
        // movement and selection skip over the hint.
        return new FormattedTextElement(FormattedTextElement.PrepareText(TextFormatter.Current, string.Concat(labels), properties), 0);
    }
}
