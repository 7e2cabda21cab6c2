using Avalonia;
using Avalonia.Media;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Rendering;

namespace TordaTia.Studio.Services;

/// <summary>
/// Highlights the bracket pair around the caret — the classic code-editor aid —
/// by drawing a background behind the matching <c>(</c>/<c>)</c>, <c>[</c>/<c>]</c>
/// or <c>{</c>/<c>}</c>. The search is capped in length, and the highlight is
/// invalidated only when the pair actually changes.
/// </summary>
internal sealed class BracketHighlighter : IBackgroundRenderer
{
    private const int MaxScan = 100_000;
    private const string Opening = "([{";
    private const string Closing = ")]}";
    private static readonly IBrush Fill = new SolidColorBrush(Color.FromArgb(48, 128, 128, 128));
    private static readonly IPen Border = new Pen(new SolidColorBrush(Color.FromArgb(144, 128, 128, 128)));
    private readonly TextEditor _editor;
    private (int A, int B)? _pair;
    private bool _enabled;

    public BracketHighlighter(TextEditor editor)
    {
        _editor = editor;
        // Both caret moves and edits can change the pair. Update repaints only when the pair
        // differs.
        editor.TextArea.Caret.PositionChanged += (_, _) => Update();
        editor.Document.Changed += (_, _) => Update();
    }

    /// <summary>Drawn on the selection layer, under the text.</summary>
    public KnownLayer Layer => KnownLayer.Selection;

    /// <summary>Whether bracket matching is on at all (a preference).</summary>
    public bool Enabled
    {
        get => _enabled;
        // Recomputed at once. When disabled the pair is null, which clears the drawing.
        set { _enabled = value; Update(); }
    }

    private void Update()
    {
        (int A, int B)? pair = _enabled ? FindPair(_editor.Document, _editor.CaretOffset) : null;
        // Nullable tuple equality compares both offsets, so caret moves that keep the same pair
        // cause no repaint.
        if (pair == _pair)
        {
            return;
        }

        _pair = pair;
        _editor.TextArea.TextView.InvalidateLayer(Layer);
    }

    /// <summary>The two offsets of the bracket pair around <paramref name="caret"/>, or <c>null</c>.</summary>
    internal static (int, int)? FindPair(TextDocument document, int caret)
    {
        // The bracket the caret is on, else the one before it (caret just typed past it).
        foreach (var offset in new[] { caret, caret - 1 })
        {
            // Example: in "(a)" with the caret at 3, offset 3 is past the end and offset 2 is ')',
            // giving (0, 2).
            if (offset < 0 || offset >= document.TextLength)
            {
                continue;
            }

            char c = document.GetCharAt(offset);
            // The two strings are index-aligned, so Closing[open] is the partner of Opening[open].
            int open = Opening.IndexOf(c), close = Closing.IndexOf(c);
            // The first bracket found decides the result. If it has no partner, the character
            // before the caret is not tried.
            if (open >= 0)
            {
                int match = Scan(document, offset, c, Closing[open], 1);
                return match < 0 ? null : (offset, match);
            }

            if (close >= 0)
            {
                int match = Scan(document, offset, c, Opening[close], -1);
                return match < 0 ? null : (match, offset);
            }
        }

        return null;
    }

    /// <summary>Scans from <paramref name="from"/> for the partner of <paramref name="self"/>, balancing nested <paramref name="self"/>s.</summary>
    private static int Scan(TextDocument document, int from, char self, char partner, int step)
    {
        // The scan starts on the bracket itself, so depth becomes 1 there and the partner is the
        // one that brings it back to 0. Only the same kind of bracket is counted. Example:
        // "(a(b))" from 0 returns 5.
        int depth = 0;
        // The end is exclusive and clamped. Forward stops at the text length; backward stops at
        // -1, so offset 0 is still read. At most MaxScan characters are read either way.
        int end = step > 0 ? Math.Min(document.TextLength, from + MaxScan) : Math.Max(-1, from - MaxScan);
        for (int i = from; i != end; i += step)
        {
            char c = document.GetCharAt(i);
            if (c == self)
            {
                depth++;
            }
            else if (c == partner && --depth == 0)
            {
                return i;
            }
        }

        return -1;
    }

    public void Draw(TextView textView, DrawingContext drawingContext)
    {
        // Nothing is drawn without a pair, and rectangles can only be built from valid visual
        // lines.
        if (_pair is not (int a, int b) || !textView.VisualLinesValid)
        {
            return;
        }

        foreach (int offset in new[] { a, b })
        {
            var segment = new TextSegment { StartOffset = offset, Length = 1 };
            foreach (var rect in BackgroundGeometryBuilder.GetRectsForSegment(textView, segment))
            {
                // At least two pixels wide, so the bracket is visible even where
                // the font's glyph is narrow.
                drawingContext.DrawRectangle(
                    Fill,
                    Border,
                    new Rect(rect.X, rect.Y, Math.Max(rect.Width, 2), rect.Height),
                    2, 2);
            }
        }
    }
}
