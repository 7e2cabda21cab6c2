using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using AvaloniaEdit.Document;
using AvaloniaEdit.Editing;
using AvaloniaEdit.Rendering;

namespace TordaTia.Studio.Services.Git;

/// <summary>
/// The change bars: one coloured bar per line the editor has changed since the last commit, and a mark where lines were deleted.
/// Green is a new line, amber is an edited one, and the red mark in the margin is "this is where the lines went".
///
/// This is a margin like any other: it belongs to the editor and reads the editor's lines.
/// </summary>
internal sealed class GitChangeBars : IDisposable
{
    private readonly GitService _git;
    private readonly DocumentService _documents;
    private readonly Func<EditorDocument, Task> _showDiff;
    /// <summary> The commit and repository the bars were last loaded against: a status change that moves neither needs no reload. </summary>
    private string? _commit;
    private string? _root;
    private readonly Dictionary<EditorDocument, Bars> _bars = [];

    public GitChangeBars(GitService git, DocumentService documents, Func<EditorDocument, Task> showDiff)
    {
        _git = git;
        _documents = documents;
        _showDiff = showDiff;
        documents.DocumentOpened += document =>
        {
            // Every opened document gets bars, even one without a path; its base then loads as
            // null and the margin stays blank.
            Bars bars = new(document, this);
            _bars[document] = bars;
            _ = bars.LoadBaseAsync();
        };
        documents.DocumentClosed += document =>
        {
            if (_bars.Remove(document, out Bars? bars)) bars.Dispose();
        };
        // A rename can change which committed file a document compares against, so every base is
        // reloaded.
        documents.PathRenamed += (_, _) => ReloadAll();
        git.StatusChanged += () =>
        {
            // If neither the commit nor the repository moved, the committed text is the same, so
            // the bars stay as they are.
            if (git.Status?.Commit == _commit && git.Status?.Root == _root) return;
            _commit = git.Status?.Commit;
            _root = git.Status?.Root;
            ReloadAll();
        };
    }

    public void Dispose()
    {
        foreach (Bars bars in _bars.Values) bars.Dispose();
        _bars.Clear();
    }

    private void ReloadAll()
    {
        foreach (Bars bars in _bars.Values) _ = bars.LoadBaseAsync();
    }

    /// <summary> Bars on one document: the base and the diff live here so nothing needs a second pass over the file. </summary>
    private sealed class Bars : AbstractMargin, IDisposable
    {
        // Green added, amber modified, red deleted.
        private static readonly IBrush AddedBrush = new SolidColorBrush(Color.FromRgb(46, 160, 67));
        private static readonly IBrush ModifiedBrush = new SolidColorBrush(Color.FromRgb(217, 154, 36));
        private static readonly IBrush DeletedBrush = new SolidColorBrush(Color.FromRgb(208, 58, 47));

        private readonly EditorDocument _document;
        private readonly GitChangeBars _owner;

        public Bars(EditorDocument document, GitChangeBars owner)
        {
            _document = document;
            _owner = owner;
            Cursor = new Cursor(StandardCursorType.Hand);
            ToolTip.SetTip(this, "Click a change bar to compare with the last commit");
            // Right after the line numbers if there are any, otherwise after the last margin.
            ObservableCollection<Control> margins = document.Editor.TextArea.LeftMargins;
            LineNumberMargin? numbers = margins.OfType<LineNumberMargin>().FirstOrDefault();
            // After the line numbers when present, otherwise at the end of the left margins.
            margins.Insert(numbers is null ? margins.Count : margins.IndexOf(numbers) + 1, this);
            document.Editor.Document.Changed += OnTextChanged;
            _timer.Tick += (_, _) =>
            {
                _timer.Stop();
                _ = UpdateAsync();
            };
        }

        /// <summary> The lines of the text as committed, diffed against the buffer whenever the buffer changes. Null until the first load returns, and for an untracked file. </summary>
        private IReadOnlyList<string>? _base;
        private int _version;
        private int _baseVersion;
        private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(300) };

        /// <summary> Per line: whether it is added, modified or unchanged; and the lines a deletion sits just above. </summary>
        private Mark[] _marks = [];
        private HashSet<int> _deletedBefore = [];

        public async Task LoadBaseAsync()
        {
            // The base load keeps its own counter, so typing does not drop it; the diff it starts
            // at the end supersedes any diff already in flight.
            int version = ++_baseVersion;
            string? path = _document.FilePath;
            // The file as it is in HEAD; null with no path, and for a file HEAD does not have.
            string? text = path is null ? null : await _owner._git.ShowAsync("HEAD", path);
            if (version != _baseVersion) return; // a newer load (a rename or another commit) started while `show` ran
            _base = text is null ? null : LineDiff.Lines(text);
            await UpdateAsync();
        }

        private async Task UpdateAsync()
        {
            int version = ++_version;
            // With no base, all marks are cleared so nothing stale stays drawn.
            if (_base is not { } baseLines) { _marks = []; _deletedBefore = []; InvalidateVisual(); return; }
            string current = _document.Editor.Document.Text; // captured on the UI thread: the background copy must not race the buffer
            (Mark[] marks, HashSet<int> deletions) = await Task.Run(() => Compute(baseLines, current));
            if (version != _version) return; // more typing since: a newer pass will arrive
            _marks = marks;
            _deletedBefore = deletions;
            InvalidateVisual();
        }

        private static (Mark[], HashSet<int>) Compute(IReadOnlyList<string> baseLines, string current)
        {
            IReadOnlyList<string> lines = LineDiff.Lines(current);
            // Marks are indexed by zero-based line. The extra slot and the i < marks.Length bound
            // keep a hunk that reaches past the last line in range.
            Mark[] marks = new Mark[lines.Count + 1];
            HashSet<int> deletions = [];
            foreach (DiffHunk hunk in LineDiff.Compute(baseLines, lines))
            {
                // A deletion is recorded at the line that now follows the removed lines.
                if (hunk.IsDeletion) deletions.Add(hunk.NewStart); // 0 when they deleted the first line
                for (int i = hunk.NewStart; i < hunk.NewStart + hunk.NewCount && i < marks.Length; i++)
                    marks[i] = hunk.IsInsertion ? Mark.Added : Mark.Modified;
            }
            return (marks, deletions);
        }

        /// <summary>
        /// The strip is 6 pixels wide: bars at x 1 to 4, deletion marks across the full 6.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize) => new(6, 0);

        protected override void OnTextViewChanged(TextView? oldTextView, TextView? newTextView)
        {
            if (oldTextView is not null) { oldTextView.VisualLinesChanged -= Invalidate; oldTextView.ScrollOffsetChanged -= Invalidate; }
            base.OnTextViewChanged(oldTextView, newTextView);
            if (newTextView is not null) { newTextView.VisualLinesChanged += Invalidate; newTextView.ScrollOffsetChanged += Invalidate; }
        }

        private void Invalidate(object? sender, EventArgs e) => InvalidateVisual();

        public override void Render(DrawingContext context)
        {
            context.FillRectangle(Brushes.Transparent, new Rect(Bounds.Size)); // so the whole strip is hittable, not just where there are bars
            if (TextView is not { VisualLinesValid: true } view || _marks.Length == 0) return;
            foreach (VisualLine line in view.VisualLines)
            {
                int number = line.FirstDocumentLine.LineNumber - 1;
                double y = line.VisualTop - view.VerticalOffset;
                if (number < _marks.Length && _marks[number] != 0)
                    context.FillRectangle(_marks[number] == Mark.Added ? AddedBrush : ModifiedBrush, new Rect(1, y, 3, line.Height));
                // The deletion mark straddles the line's top edge, from y - 2 to y + 2, that is
                // between this line and the one above.
                if (_deletedBefore.Contains(number)) context.FillRectangle(DeletedBrush, new Rect(0, y - 2, 6, 4));
                // A deletion below the last line has no line to sit above, so it gets a mark pointing off the bottom edge.
                if (_deletedBefore.Contains(number + 1) && number + 1 >= view.Document.LineCount)
                    context.FillRectangle(DeletedBrush, new Rect(0, y + line.Height - 2, 6, 4));
            }
        }

        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            base.OnPointerPressed(e);
            if (_base is null || TextView is not { VisualLinesValid: true } view) return;
            VisualLine? line = view.GetVisualLineFromVisualTop(e.GetPosition(this).Y + view.VerticalOffset);
            if (line is null) return;
            int number = line.FirstDocumentLine.LineNumber - 1;
            // A click counts only on a line with a bar, or a deletion mark at its top or bottom
            // edge. Elsewhere it passes through.
            if ((number >= _marks.Length || _marks[number] == 0) && !_deletedBefore.Contains(number) && !_deletedBefore.Contains(number + 1)) return;
            e.Handled = true;
            _ = _owner._showDiff(_document);
        }

        public void Dispose()
        {
            _timer.Stop();
            _document.Editor.Document.Changed -= OnTextChanged;
            _document.Editor.TextArea.LeftMargins.Remove(this);
        }

        private enum Mark : byte { None, Added, Modified }

        // Updates when typing pauses: diffing every keystroke against the base is more work
        // than a 300 ms wait, and the bars are behind the text by that amount while typing, then settle.

        private void OnTextChanged(object? sender, EventArgs e)
        {
            if (_base is null) return; // untracked file: there is no comparison to refresh, and the margin stays blank
            _timer.Stop();
            _timer.Start();
        }
    }
}
