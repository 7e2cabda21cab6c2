using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Avalonia;
using TordaTia.Sdk;

namespace TordaTia.Studio.Views.Designer;

/// <summary>The host-side wrap of a <see cref="DesignLayout.Type"/>="TextFlow" paragraph: its text
/// runs (<see cref="DesignSlot.TextRun"/>) word-wrap as one run of text instead of as separate
/// boxes — lines fill the column up to its right edge, a line break starts a new line, and a
/// justified line spreads out to that edge. Every element keeps its box from the shared flow.</summary>
internal static partial class TextFlowLayout
{
  /// <summary>Splits run text into line breaks, runs of spaces or tabs, and words.</summary>
  [System.Text.RegularExpressions.GeneratedRegex(@"\n|[ \t]+|[^ \t\n]+")]
  private static partial System.Text.RegularExpressions.Regex Tokens();

  /// <summary>Lays a TextFlow paragraph's children out as one flowing run of text, from the
  /// measured boxes. <see cref="Placement.Bounds"/> is each child's placed box; an element whose
  /// text runs contributed, its <see cref="Placement.Fragments"/> are the laid-out spans to draw.
  /// </summary>
  public static (Size Size, IReadOnlyList<Placement> Placements) Lay(
    DesignLayout layout, IReadOnlyList<DesignElement> children, Ambient ambient, double width, System.Func<DesignElement, Size> measure)
  {
    // An infinite width means no free space, so alignment and justification add nothing.
    bool fill = !double.IsInfinity(width);

    // One flat sequence of flow pieces — a word, one space, a line break, or the box of a
    // wrapped element — each in its child index, so runs and elements flow together.
    var pieces = new List<Piece>();
    for (int i = 0; i < children.Count; i++)
    {
      DesignElement child = children[i];
      if (child.Slot is { TextRun: true })
      {
        Ambient runAmbient = RunAmbient(child, ambient);
        string runText = BuiltInRenderer.Text(child).Replace("\r\n", "\n");
        foreach (Match match in Tokens().Matches(runText))
        {
          (double runWidth, double height, double baseline) = BuiltInRenderer.MeasureRun(match.Value == "\n" ? " " : match.Value, runAmbient);
          // A break is measured as a space so it lends its line a font height, but it adds no
          // width.
          pieces.Add(new Piece(i, match.Value, match.Value == "\n" ? 0 : runWidth, height, baseline));
        }
      }
      else
      {
        Size size = measure(child);
        // The box's text — a wrapped control's label, or the run-aware text of a content
        // element — sits on its first line's baseline.
        string innerText = BuiltInRenderer.Text(child);
        double baseline = size.Height;
        if (innerText.Length > 0)
        {
          (_, double innerHeight, double innerBaseline) = BuiltInRenderer.MeasureRun(innerText, ambient.For(child));
          // The inner text is centred vertically and its baseline becomes the box's baseline,
          // capped at the box height. For example, a box 30 high holding text 16 high with
          // baseline 12 gets (30-16)/2+12 = 19.
          baseline = System.Math.Min(size.Height, System.Math.Max(0, (size.Height - innerHeight) / 2) + innerBaseline);
        }
        pieces.Add(new Piece(i, null, size.Width, size.Height, baseline));
      }
    }

    // Word-wrapping across them all: a space opening a wrapped line is dropped, an unbreakable
    // word that does not fit moves whole to the next line, and a longer word overflows a line of its own.
    var lines = new List<List<Piece>> { new() };
    double lineWidth = 0;
    bool brokenMidLine = false;
    foreach (Piece piece in pieces)
    {
      List<Piece> currentLine = lines[^1];
      if (piece.IsBreak)
      {
        currentLine.Add(piece);
        lines.Add(new List<Piece>());
        lineWidth = 0;
        brokenMidLine = false;
      }
      else if (piece.IsSpace && brokenMidLine && currentLine.Count == 0)
      {
        // A space that would open a line begun by a wrap is dropped.
      }
      else
      {
        // A word wraps only when its line already holds a non-space piece, so a word wider than
        // the column overflows on a line of its own. The 0.01 absorbs rounding in measured widths.
        if (!piece.IsSpace && currentLine.Any(p => !p.IsSpace) && lineWidth + piece.Width > width + 0.01)
        {
          // Trailing spaces of the finished line are removed before the word starts a new line.
          while (currentLine.Count > 0 && currentLine[^1].IsSpace)
          {
            currentLine.RemoveAt(currentLine.Count - 1);
          }
          currentLine = [];
          lines.Add(currentLine);
          lineWidth = 0;
          brokenMidLine = true;
        }

        currentLine.Add(piece);
        lineWidth += piece.Width;
      }
    }

    // Placing within each line: its ascent is its tallest box above the baseline, its descent
    // the lowest below it; each piece sits on the shared baseline, and a justified line spreads
    // its free space over its spaces out to the column's right edge.
    var placements = new List<Placement>(children.Count);
    double contentWidth = 0, y = 0;
    for (int l = 0; l < lines.Count; l++)
    {
      List<Piece> line = lines[l];
      List<Piece> visible = [.. line.Where(p => !p.IsBreak)];
      List<Piece> trimmed = [.. visible];
      while (trimmed.Count > 0 && trimmed[^1].IsSpace)
      {
        trimmed.RemoveAt(trimmed.Count - 1);
      }

      double lineWidthOfContent = trimmed.Sum(p => p.Width);
      // An empty line, such as the one after a trailing break, borrows the first text piece's
      // height so it still takes up vertical space. With no text pieces its height is 0.
      List<Piece> boxed = line.Count > 0 ? line : [.. pieces.Where(p => p.Text is not null).Take(1)];
      double lineAscent = boxed.Select(p => p.Baseline).DefaultIfEmpty(0).Max();
      double lineDescent = boxed.Select(p => p.Height - p.Baseline).DefaultIfEmpty(0).Max();
      double freeSpace = fill ? System.Math.Max(0, width - lineWidthOfContent) : 0;
      // The last line and any line ended by a break are never justified.
      bool lastLine = l == lines.Count - 1 || line.LastOrDefault() is { IsBreak: true };
      int gaps = trimmed.Count(p => p.IsSpace);
      // The free space is shared among the inner gaps. For example, a 200 column with 170 of
      // content and 3 gaps gives each gap 10 extra.
      double extra = layout.Justify && !lastLine && gaps > 0 ? freeSpace / gaps : 0;
      // Justify overrides ContentAlignment, so unjustified lines of a justified paragraph start at
      // 0.
      double alignOffset = layout.Justify
        ? 0
        : layout.ContentAlignment switch
        {
          DesignAlignment.Center => freeSpace / 2,
          DesignAlignment.End => freeSpace,
          _ => 0
        };
      foreach (Piece piece in visible)
      {
        piece.X = alignOffset;
        piece.Y = y + lineAscent - piece.Baseline;
        alignOffset += piece.Width + (piece.IsSpace && trimmed.Contains(piece) ? extra : 0);
      }

      contentWidth = System.Math.Max(contentWidth, lineWidthOfContent);
      // Line spacing goes only between lines, never after the last.
      y += lineAscent + lineDescent + (l < lines.Count - 1 ? layout.LineSpacing : 0);
    }

    // Keeping every child's box: a text-run element's is the union of its runs' laid-out spans
    // on the lines they sit on; a wrapped element's is the one the shared flow gave it.
    for (int c = 0; c < children.Count; c++)
    {
      List<Piece> own = [.. lines.SelectMany(l => l).Where(p => p.Child == c && !p.IsBreak)];
      if (children[c].Slot is not { TextRun: true })
      {
        // A non-run child always adds exactly one piece and that piece is never dropped.
        Piece box = own.Single();
        placements.Add(new Placement(new Rect(box.X, box.Y, box.Width, box.Height), null));
        continue;
      }
      var fragments = new List<(string Text, Rect Rect)>();
      foreach (List<Piece> line in lines)
      {
        List<Piece> runPieces = [.. line.Where(p => p.Child == c && !p.IsBreak)];
        while (runPieces.Count > 0 && runPieces[^1].IsSpace && line.IndexOf(runPieces[^1]) == line.Count - 1)
        {
          runPieces.RemoveAt(runPieces.Count - 1);
        }
        if (runPieces.Count == 0)
        {
          continue;
        }
        if (layout.Justify)
        {
          // Justified spaces are stretched, so each word gets its own fragment instead of one
          // joined span.
          fragments.AddRange(runPieces.Where(p => !p.IsSpace).Select(p => (p.Text!, new Rect(p.X, p.Y, p.Width, p.Height))));
        }
        else
        {
          double top = runPieces.Min(p => p.Y);
          // One fragment per line per run, spanning from its first piece to the end of its last.
          fragments.Add((string.Concat(runPieces.Select(p => p.Text)), new Rect(runPieces[0].X, top, runPieces[^1].X + runPieces[^1].Width - runPieces[0].X, runPieces.Max(p => p.Y + p.Height) - top)));
        }
      }
      if (fragments.Count == 0)
      {
        // A run with no visible text still gets a placement, with an empty box and an empty
        // (non-null) fragment list.
        placements.Add(new Placement(new Rect(), Array.Empty<DesignTextFragment>()));
        continue;
      }
      Rect union = fragments.Select(f => f.Rect).Aggregate((a, b) => a.Union(b));
      // Fragment rects are made relative to the run's union box.
      IReadOnlyList<DesignTextFragment> relative = [.. fragments.Select(f => new DesignTextFragment(f.Text, new DesignRect(f.Rect.X - union.X, f.Rect.Y - union.Y, f.Rect.Width, f.Rect.Height)))];
      placements.Add(new Placement(union, relative));
    }

    // A word that overflows can push content past the column, so the reported width is capped at
    // the column.
    return (new Size(fill ? System.Math.Min(width, contentWidth) : contentWidth, y), placements);
  }

  /// <summary>The ambient a text run's own text inherits from — itself the closest one.</summary>
  public static Ambient RunAmbient(DesignElement run, Ambient flow) => flow.For(run);

  /// <summary>One element's laid-out box and, for a text-run element, its laid-out text
  /// spans.</summary>
  public sealed record Placement(Rect Bounds, IReadOnlyList<DesignTextFragment>? Fragments);

  /// <summary>One word-wrappable piece of the flow: a word, one space, a line break, or one
  /// element's whole box (for a wrapping flow).</summary>
  private sealed record Piece(int Child, string? Text, double Width, double Height, double Baseline)
  {
    /// <summary>
    /// Tab runs count as spaces, but a line break does not.
    /// </summary>
    public bool IsSpace => Text is { Length: > 0 } && char.IsWhiteSpace(Text[0]) && Text != "\n";
    public bool IsBreak => Text == "\n";
    public double X { get; set; }
    public double Y { get; set; }
  }
}
