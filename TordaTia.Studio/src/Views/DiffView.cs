/*
 * Shows a read-only, side-by-side line diff of two texts, and separately adds icons to the Dock
 * library's context menus. DiffView runs LineDiff over both texts and expands the hunks into
 * aligned rows, where a side with no line gets an empty string. It loads the left and right
 * columns of those rows into two editors, so document line N in either editor is row N-1. A number
 * margin and a background renderer read that shared row list for each visible line, and the two
 * editors' scroll offsets are mirrored through one guard flag. F8, Shift+F8 or the toolbar buttons
 * cycle through the starts of change blocks. DockMenuIcons maps the themed header strings of menu
 * resources to icon keys and fills in missing icons whenever a menu opens.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Editing;
using AvaloniaEdit.Rendering;
using AvaloniaEdit.TextMate;
using TordaTia.Sdk;
using TordaTia.Studio.Services;
using TordaTia.Studio.Services.Git;
using Avalonia.Threading;

namespace TordaTia.Studio.Views;

internal sealed class DiffView : DockPanel
{
    /// <summary>
    /// Alpha 64 of 255 (36 for the filler) keeps these fills partly transparent over the editor
    /// background, so highlighted text is still drawn on top.
    /// </summary>
    private static readonly IBrush DeletedBrush = new SolidColorBrush(Color.FromArgb(64, 229, 62, 62));
    private static readonly IBrush InsertedBrush = new SolidColorBrush(Color.FromArgb(64, 46, 184, 78));
    private static readonly IBrush FillerBrush = new SolidColorBrush(Color.FromArgb(36, 128, 128, 128));
    private readonly IReadOnlyList<DiffRow> _rows;
    /// <summary>
    /// Row indices where a run of consecutive non-Equal rows begins; each run counts once however
    /// many rows it spans.
    /// </summary>
    private readonly List<int> _changeStarts = [];
    private readonly TextEditor _left;
    private readonly TextEditor _right;
    private readonly TextBlock _position = new() { VerticalAlignment = VerticalAlignment.Center, Opacity = .7, Margin = new Thickness(8, 0) };
    /// <summary>
    /// Index into _changeStarts of the change last jumped to; -1 until the first Move, which lets
    /// Move pick the first or last change.
    /// </summary>
    private int _current = -1;
    /// <summary>
    /// Shared by both Sync handlers, so a scroll that one handler applies to the other editor does
    /// not bounce back.
    /// </summary>
    private bool _syncing;

    public DiffView(string leftTitle, string rightTitle, string oldText, string newText, string grammarScope,
        SyntaxHighlighting highlighting, Func<Task>? openFile)
    {
        IReadOnlyList<string> oldLines = LineDiff.Lines(oldText);
        IReadOnlyList<string> newLines = LineDiff.Lines(newText);
        IReadOnlyList<DiffHunk> hunks = LineDiff.Compute(oldLines, newLines);
        // _rows must be set before Editor runs, because Editor hands this list to the margin and
        // renderer.
        _rows = Rows(oldLines, newLines, hunks);

        for (int i = 0; i < _rows.Count; i++)
        {
            // A run starts where a non-Equal row follows an Equal row or opens the list; for kinds
            // Equal, Changed, Changed, Equal, Inserted the starts are 1 and 4.
            if (_rows[i].Kind != DiffRowKind.Equal && (i == 0 || _rows[i - 1].Kind == DiffRowKind.Equal))
                _changeStarts.Add(i);
        }

        // Joining with '\n' gives one document line per row, so a filler row becomes an empty line
        // and both editors have the same line count.
        _left = Editor(string.Join('\n', _rows.Select(r => r.Left)), left: true, grammarScope, highlighting);
        _right = Editor(string.Join('\n', _rows.Select(r => r.Right)), left: false, grammarScope, highlighting);
        // Wired both ways, so scrolling either pane moves the other.
        Sync(_left, _right);
        Sync(_right, _left);

        // Counts include both sides of changed lines: a hunk replacing 2 old lines with 3 new ones
        // reports +3 −2.
        int added = hunks.Sum(h => h.NewCount);
        int removed = hunks.Sum(h => h.OldCount);
        TextBlock summary = new()
        {
            Text = hunks.Count == 0 ? "No differences" : $"{hunks.Count} change(s): +{added} −{removed} lines",
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0)
        };

        ToolWindowToolbar bar = new(icon => MenuIcons.Create(icon, null));
        if (openFile != null)
        {
            bar.AddAction("open-file", "Open File", "Open the file in the editor").Click += async (_, _) => await openFile();
        }

        Button previous = bar.AddAction("previous", "Previous", "Previous change (Shift+F8)");
        Button next = bar.AddAction("next", "Next", "Next change (F8)");
        previous.Click += (_, _) => Move(-1);
        next.Click += (_, _) => Move(1);
        // With no change starts, both buttons stay disabled and Move would return anyway.
        previous.IsEnabled = next.IsEnabled = _changeStarts.Count > 0;
        bar.AddItem(summary);
        bar.AddItem(_position);
        // Handled on the panel, so F8 pressed in either editor reaches it once the key event
        // bubbles up; Shift reverses direction.
        KeyDown += (_, e) => { if (e.Key == Key.F8) { Move(e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? -1 : 1); e.Handled = true; } };

        // Columns are left pane, a 4-pixel splitter and right pane; row 0 holds the titles.
        Grid panes = new() { ColumnDefinitions = new ColumnDefinitions("*,4,*"), RowDefinitions = new RowDefinitions("Auto,*") };
        Add(Title(leftTitle), 0, 0);
        Add(Title(rightTitle), 0, 2);
        Add(_left, 1, 0);
        Add(new GridSplitter { ResizeDirection = GridResizeDirection.Columns }, 1, 1);
        Add(_right, 1, 2);

        SetDock(bar, Avalonia.Controls.Dock.Top);
        Children.Add(bar);
        Children.Add(panes);

        if (_changeStarts.Count > 0)
        {
            // Deferred to Loaded priority so the first jump runs after the editors are attached
            // and laid out. Only the first attach jumps; later attaches keep the current position.
            AttachedToVisualTree += (_, _) => Dispatcher.UIThread.Post(() => { if (_current < 0) Move(1); }, DispatcherPriority.Loaded);
        }

        return;

        void Add(Control control, int row, int column)
        {
            Grid.SetRow(control, row);
            Grid.SetColumn(control, column);
            panes.Children.Add(control);
        }
    }

    /// <summary>
    /// Hunk OldStart is used as a 0-based index into oldLines, and hunks are consumed in order.
    /// Before each hunk the unchanged gap is copied as Equal rows, advancing both indices together.
    /// Example: two equal lines, then a hunk at OldStart 2 with OldCount 1 and NewCount 2 gives
    /// rows (1,1), (2,2) Equal, (3,3) Changed and (null,4) Inserted, leaving oldIndex 3 and
    /// newIndex 4.
    /// </summary>
    internal static List<DiffRow> Rows(IReadOnlyList<string> oldLines, IReadOnlyList<string> newLines, IReadOnlyList<DiffHunk> hunks)
    {
        List<DiffRow> rows = [];
        int oldIndex = 0;
        int newIndex = 0;

        void Equal(int count)
        {
            for (int i = 0; i < count; i++, oldIndex++, newIndex++)
                rows.Add(new DiffRow(oldIndex + 1, newIndex + 1, oldLines[oldIndex], newLines[newIndex], DiffRowKind.Equal));
        }

        foreach (DiffHunk hunk in hunks)
        {
            Equal(hunk.OldStart - oldIndex);
            // The i-th old line of a hunk is paired with its i-th new line; the longer side's
            // extra lines get a null number and an empty string on the other side.
            for (int i = 0; i < Math.Max(hunk.OldCount, hunk.NewCount); i++)
            {
                bool hasOld = i < hunk.OldCount;
                bool hasNew = i < hunk.NewCount;
                rows.Add(new DiffRow(hasOld ? oldIndex + i + 1 : null, hasNew ? newIndex + i + 1 : null,
                    hasOld ? oldLines[oldIndex + i] : "", hasNew ? newLines[newIndex + i] : "",
                    hasOld && hasNew ? DiffRowKind.Changed : hasOld ? DiffRowKind.Deleted : DiffRowKind.Inserted));
            }

            oldIndex += hunk.OldCount;
            newIndex += hunk.NewCount;
        }

        // The tail after the last hunk is sized from the old side; with no hunks every line
        // becomes an Equal row.
        Equal(oldLines.Count - oldIndex);
        return rows;
    }

    private TextEditor Editor(string text, bool left, string grammarScope, SyntaxHighlighting highlighting)
    {
        // Word wrap is off so every row stays one visual line of the same height, which keeps the
        // two panes aligned at equal scroll offsets; built-in numbers are off because NumberMargin
        // shows the original line numbers.
        TextEditor editor = new()
        {
            Document = new TextDocument(text), IsReadOnly = true, ShowLineNumbers = false,
            FontFamily = EditorDocument.EditorFont, WordWrap = false,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto
        };
        editor.Options.HighlightCurrentLine = false;
        editor.TextArea.LeftMargins.Add(new NumberMargin(_rows, left));
        editor.TextArea.TextView.BackgroundRenderers.Add(new RowRenderer(_rows, left));

        // The theme is set before its editor.background and editor.foreground colors are read; a
        // missing or unparsable color leaves the editor's default.
        TextMate.Installation installation = editor.InstallTextMate(highlighting);
        installation.SetTheme(highlighting.Theme);
        if (installation.TryGetThemeColor("editor.background", out string? background) && Color.TryParse(background, out Color backgroundColor))
            editor.Background = new SolidColorBrush(backgroundColor);
        if (installation.TryGetThemeColor("editor.foreground", out string? foreground) && Color.TryParse(foreground, out Color foregroundColor))
            editor.Foreground = new SolidColorBrush(foregroundColor);
        installation.SetGrammar(grammarScope);
        return editor;
    }

    private void Sync(TextEditor source, TextEditor target)
    {
        // Setting the target's offsets raises the target's own ScrollOffsetChanged, whose handler
        // sees _syncing and returns instead of scrolling the source back.
        source.TextArea.TextView.ScrollOffsetChanged += (_, _) =>
        {
            if (_syncing)
            {
                return;
            }

            _syncing = true;
            try
            {
                target.ScrollToVerticalOffset(source.VerticalOffset);
                target.ScrollToHorizontalOffset(source.HorizontalOffset);
            }
            finally
            {
                _syncing = false;
            }
        };
    }

    private void Move(int step)
    {
        if (_changeStarts.Count == 0)
        {
            return;
        }

        // The first call goes to the first change (step > 0) or the last; later calls wrap around,
        // e.g. with 3 changes and _current 0, step -1 gives (0 - 1 + 3) % 3 = 2.
        _current = _current < 0 ? (step > 0 ? 0 : _changeStarts.Count - 1)
            : (_current + step + _changeStarts.Count) % _changeStarts.Count;
        // Row indices are 0-based and document lines are 1-based.
        int line = _changeStarts[_current] + 1;
        foreach (TextEditor editor in (TextEditor[])[_left, _right])
        {
            editor.TextArea.Caret.Line = line;
            editor.ScrollTo(Math.Max(1, line - 3), 1);
        }

        // Focus stays inside the view, so the next F8 press reaches the panel's KeyDown handler.
        _right.TextArea.Focus();
        _position.Text = $"Change {_current + 1} of {_changeStarts.Count}";
    }

    private static TextBlock Title(string text) => new()
    {
        Text = text, FontWeight = FontWeight.SemiBold, Margin = new Thickness(6, 2), TextTrimming = TextTrimming.CharacterEllipsis
    };

    /// <summary>Aligned old (left) / new (right) line numbers; a gap shows no number.</summary>
    private sealed class NumberMargin : AbstractMargin
    {
        private readonly IReadOnlyList<DiffRow> _rows;
        private readonly bool _left;

        public NumberMargin(IReadOnlyList<DiffRow> rows, bool left)
        {
            _rows = rows;
            _left = left;
        }

        /// <summary>
        /// Width fits the digit count of the row count, which is at least the largest line number,
        /// with a two-digit minimum: 1234 rows give 4 * 8 + 16 = 48 pixels.
        /// </summary>
        protected override global::Avalonia.Size MeasureOverride(global::Avalonia.Size availableSize) =>
            new(Math.Max(2, _rows.Count.ToString().Length) * 8 + 16, 0);

        /// <summary>
        /// The margin redraws whenever the visible lines change, such as on scrolling, through a
        /// handler moved from the old text view to the new one.
        /// </summary>
        protected override void OnTextViewChanged(TextView? oldTextView, TextView? newTextView)
        {
            if (oldTextView != null)
            {
                oldTextView.VisualLinesChanged -= Invalidate;
            }

            base.OnTextViewChanged(oldTextView, newTextView);
            if (newTextView != null)
            {
                newTextView.VisualLinesChanged += Invalidate;
            }
        }

        private void Invalidate(object? sender, EventArgs e) => InvalidateVisual();

        public override void Render(DrawingContext context)
        {
            TextView? view = TextView;
            if (view is not { VisualLinesValid: true })
            {
                return;
            }

            Typeface typeface = new(EditorDocument.EditorFont);
            double fontSize = view.GetValue(TextBlock.FontSizeProperty) * .85;
            foreach (VisualLine visualLine in view.VisualLines)
            {
                // Document line N maps to row N-1; lines past the row list are skipped.
                int index = visualLine.FirstDocumentLine.LineNumber - 1;
                if (index >= _rows.Count)
                {
                    continue;
                }

                // A filler row has no number on this side, so nothing is drawn there.
                if ((_left ? _rows[index].OldNumber : _rows[index].NewNumber) is { } number)
                {
                    FormattedText text = new(number.ToString(), CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                        typeface, fontSize, Brushes.Gray);
                    // Numbers are right-aligned with 8 pixels of padding and centered in the line;
                    // VisualTop is in document coordinates, so the scroll offset is subtracted.
                    context.DrawText(text, new global::Avalonia.Point(
                        Bounds.Width - text.Width - 8, visualLine.VisualTop - view.VerticalOffset + (visualLine.Height - text.Height) / 2));
                }
            }
        }
    }

    /// <summary>Block highlight on the side(s) a row changed, and a neutral fill where one side has no line.</summary>
    private sealed class RowRenderer : IBackgroundRenderer
    {
        private readonly IReadOnlyList<DiffRow> _rows;
        private readonly bool _left;

        public RowRenderer(IReadOnlyList<DiffRow> rows, bool left)
        {
            _rows = rows;
            _left = left;
        }

        public KnownLayer Layer => KnownLayer.Background;

        public void Draw(TextView textView, DrawingContext drawingContext)
        {
            if (!textView.VisualLinesValid)
            {
                return;
            }

            foreach (VisualLine visualLine in textView.VisualLines)
            {
                int index = visualLine.FirstDocumentLine.LineNumber - 1;
                if (index >= _rows.Count)
                {
                    continue;
                }

                DiffRow row = _rows[index];
                // The filler check comes first, so the side without a line is always grey. A
                // Changed row is red on the left and green on the right; Deleted is red only on
                // the left and Inserted green only on the right. Equal rows get no fill.
                IBrush? brush = (_left ? row.OldNumber is null : row.NewNumber is null) ? FillerBrush
                    : row.Kind == DiffRowKind.Changed ? (_left ? DeletedBrush : InsertedBrush)
                    : row.Kind == DiffRowKind.Deleted && _left ? DeletedBrush
                    : row.Kind == DiffRowKind.Inserted && !_left ? InsertedBrush : null;
                if (brush is not null)
                {
                    // Adding the horizontal offset lets the fill reach the right edge even when
                    // the view is scrolled sideways.
                    drawingContext.FillRectangle(brush, new Rect(0, visualLine.VisualTop - textView.VerticalOffset,
                        ((Visual)textView).Bounds.Width + textView.HorizontalOffset, visualLine.Height));
                }
            }
        }
    }
}

internal static class DockMenuIcons
{
    /// <summary>
    /// Resource key of the tool chrome's MenuFlyout, which is handled apart from the ContextMenu
    /// resources.
    /// </summary>
    private const string ToolChromeFlyout = "ToolChromeControlContextMenu";

    private static readonly string[] ContextMenus =
    [
        "DocumentTabStripItemContextMenu", "ToolTabStripItemContextMenu", "ToolPinItemControlContextMenu", "MdiDocumentWindowContextMenu",
    ];

    /// <summary>
    /// Each entry pairs an icon key with the resource keys whose translated header text should get
    /// that icon.
    /// </summary>
    private static readonly (string IconKey, string[] HeaderKeys)[] Headers =
    [
        ("float", ["DocumentTabStripItemFloatString", "DocumentTabStripItemFloatAllString", "ToolTabStripItemFloatAllString",
            "ToolTabStripItemFloatString", "ToolPinItemControlFloatString", "ToolChromeControlFloatString"]),
        ("close", ["DocumentTabStripItemCloseString", "ToolTabStripItemCloseString", "ToolPinItemControlCloseString", "ToolChromeControlCloseString"]),
        ("close-all", ["DocumentTabStripItemCloseAllTabsString"]),
        ("pin", ["ToolTabStripItemDockString", "ToolChromeControlDockString"]),
        ("auto-hide", ["ToolTabStripItemAutoHideString", "ToolChromeControlAutoHideString"]),
        ("document", ["ToolTabStripItemDockAsDocumentString", "ToolPinItemControlDockAsDocumentString", "ToolChromeControlDockAsDocumentString"]),
        ("split-horizontal", ["DocumentTabStripItemNewHorizontalDockString"]),
        ("split-vertical", ["DocumentTabStripItemNewVerticalDockString"]),
        ("layout", ["DocumentTabStripItemLayoutModeString"]),
    ];

    public static void Attach(Avalonia.Application? app)
    {
        if (app is null)
        {
            return;
        }

        // Headers are resolved once, against the theme variant active when Attach runs.
        Dictionary<string, string> icons = IconsByHeader(key =>
            app.TryGetResource(key, app.ActualThemeVariant, out object? value) ? value : null);
        foreach (string key in ContextMenus)
        {
            if (app.TryGetResource(key, app.ActualThemeVariant, out object? resource) && resource is ContextMenu menu)
            {
                // Decorate runs on both Opening and Opened; items that already have an icon are
                // skipped, so running it twice changes nothing.
                menu.Opening += (_, _) => Decorate(menu.Items, icons);
                menu.Opened += (_, _) => Decorate(menu.Items, icons);
            }
        }

        if (app.TryGetResource(ToolChromeFlyout, app.ActualThemeVariant, out object? flyoutResource) && flyoutResource is MenuFlyout flyout)
        {
            flyout.Opened += (_, _) => Decorate(flyout.Items, icons);
        }
    }

    /// <summary>Resolves Dock's header keys to their themed translation text, grouped onto one icon.</summary>
    internal static Dictionary<string, string> IconsByHeader(Func<string, object?> resource)
    {
        // If two keys resolve to the same text, TryAdd keeps the first, so Headers order decides
        // the icon; non-string resources are ignored.
        Dictionary<string, string> byHeader = new(StringComparer.Ordinal);
        foreach ((string icon, string[] keys) in Headers)
        {
            foreach (string key in keys)
            {
                if (resource(key) is string text)
                {
                    byHeader.TryAdd(text, icon);
                }
            }
        }

        return byHeader;
    }

    /// <summary>Adds an icon to any Dock item with a header but no icon, matched by its (themed) header text.</summary>
    internal static void Decorate(System.Collections.IEnumerable items, IReadOnlyDictionary<string, string> icons)
    {
        // Only MenuItem entries are touched, so separators and other items are left as they are.
        foreach (MenuItem item in items.OfType<MenuItem>())
        {
            if (item.Icon is null && item.Header is not null)
            {
                // A header with no matching text, or one that is not a string, gets
                // MenuIcons.Blank(), so every item with a header ends up with an icon.
                item.Icon = item.Header is string header && icons.TryGetValue(header, out string? icon) ? MenuIcons.For(icon) : MenuIcons.Blank();
            }
        }
    }
}
