using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Rendering;

namespace TordaTia.Studio.Services.Lsp;

/// <summary>Paints server diagnostics as squiggles at the bottom of their ranges.
/// It sits below the text and the caret, and only the diagnostics in view
/// are drawn.</summary>
internal sealed class DiagnosticRenderer : IBackgroundRenderer
{
    // The squiggle colors.
    private static readonly IBrush ErrorBrush = new SolidColorBrush(Color.Parse("#E51400"));
    private static readonly IBrush WarningBrush = new SolidColorBrush(Color.Parse("#2E9C2E"));
    private static readonly IBrush InfoBrush = new SolidColorBrush(Color.Parse("#1E88E5"));

    private readonly TextEditor _editor;
    private readonly Func<IReadOnlyList<LspDiagnostic>> _diagnostics;

    public DiagnosticRenderer(TextEditor editor, Func<IReadOnlyList<LspDiagnostic>> diagnostics)
    {
        _editor = editor;
        _diagnostics = diagnostics;
    }

    /// <summary>
    /// The selection layer lies under the text and the caret, so squiggles never cover either.
    /// Refresh invalidates this same layer.
    /// </summary>
    public KnownLayer Layer => KnownLayer.Selection;

    /// <summary>
    /// Hints never get here through Visible, so in practice the default arm colors Information.
    /// </summary>
    public static IBrush BrushFor(DiagnosticSeverity severity) => severity switch
    {
        DiagnosticSeverity.Error => ErrorBrush,
        DiagnosticSeverity.Warning => WarningBrush,
        _ => InfoBrush,
    };

    public void Refresh() => _editor.TextArea.TextView.InvalidateLayer(Layer);

    /// <summary>The diagnostics whose range covers a document offset — what
    /// hovering over a squiggle should report.</summary>
    public IReadOnlyList<LspDiagnostic> DiagnosticsAt(int offset)
    {
        var found = new List<LspDiagnostic>();
        // Both ends are inclusive, so hovering just past the last character of a squiggle still
        // reports it.
        found.AddRange(
            Visible().Where(d => d.Start <= offset && offset <= d.End).Select(d => d.Diagnostic));
        return found;
    }

    public void Draw(TextView textView, DrawingContext drawingContext)
    {
        // Offsets and rectangles need laid-out visual lines. Until then nothing is drawn, and a
        // later pass repaints.
        if (!textView.VisualLinesValid || textView.VisualLines.Count == 0)
        {
            return;
        }

        // The view runs from the start of the first visible document line to the end of the last
        // one.
        var viewStart = textView.VisualLines[0].FirstDocumentLine.Offset;
        var viewEnd = textView.VisualLines[^1].LastDocumentLine.EndOffset;

        foreach (var (start, end, diagnostic) in Visible())
        {
            // Ranges that only touch the view's edges are still drawn.
            if (end < viewStart || start > viewEnd)
            {
                continue; // Off screen.
            }

            var segment = new TextSegment { StartOffset = start, EndOffset = end };
            var pen = new Pen(BrushFor(diagnostic.Severity), thickness: 1);

            foreach (var rect in BackgroundGeometryBuilder.GetRectsForSegment(textView, segment))
            {
                drawingContext.DrawGeometry(null, pen, Squiggle(rect));
            }
        }
    }

    /// <summary>Each visible diagnostic as (start, end, diagnostic). Hint-level
    /// diagnostics are skipped, and empty ranges (a deletion at a point)
    /// still get a one character mark so there is something to point at.</summary>
    private IEnumerable<(int Start, int End, LspDiagnostic Diagnostic)> Visible()
    {
        var document = _editor.Document;
        foreach (var diagnostic in _diagnostics())
        {
            if (diagnostic.Severity == DiagnosticSeverity.Hint)
            {
                continue;
            }

            var start = Lsp.OffsetOf(document, diagnostic.Range.Start);
            var end = Lsp.OffsetOf(document, diagnostic.Range.End);
            // Empty or reversed ranges become one character wide. At the very end of the document,
            // Math.Min holds end at TextLength, so the range there stays empty.
            if (end <= start)
            {
                end = Math.Min(start + 1, document.TextLength);
            }

            yield return (start, end, diagnostic);
        }
    }

    /// <summary>A zigzag across the width of the rect: peaks above the baseline,
    /// troughs on it.</summary>
    private static StreamGeometry Squiggle(Rect rect)
    {
        var geometry = new StreamGeometry();
        using var context = geometry.Open();

        // One pixel up keeps the troughs inside the rect, and the peaks rise two pixels above
        // that.
        var bottom = rect.Bottom - 1;
        context.BeginFigure(new Point(rect.Left, bottom), isFilled: false);
        var peak = true;
        // Points fall every 2.5 units, running one step past the right edge and clamped to it, so
        // the line always reaches the end. For a rect from 0 to 10 they are 2.5, 5, 7.5, 10, then
        // 12.5 clamped to 10.
        for (var x = rect.Left + 2.5; x <= rect.Right + 2.5; x += 2.5)
        {
            context.LineTo(new Point(Math.Min(x, rect.Right), peak ? bottom - 2 : bottom));
            peak = !peak;
        }

        context.EndFigure(false);
        return geometry;
    }
}
