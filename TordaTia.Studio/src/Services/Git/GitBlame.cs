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
/// Annotates lines with the commit that last changed them.
///
/// Every visible line gets a thin age bar: amber, more opaque the newer its commit, and green for lines not committed yet.
/// The first line of each run of lines from one commit is labelled with the short hash, the author and the age.
/// Hovering a line shows the commit's summary; clicking it opens the file's history at that commit.
///
/// It is a margin like the change bars: it belongs to the editor and reads its lines in the renderer.
/// </summary>
internal sealed class GitBlame
{
    private readonly GitService _git;
    private readonly Func<string, string, Task> _openHistory;
    private readonly Dictionary<EditorDocument, BlameMargin> _margins = [];

    public GitBlame(GitService git, DocumentService documents, Func<string, string, Task> openHistory)
    {
        _git = git;
        _openHistory = openHistory;
        // Closing a document drops its blame.
        documents.DocumentClosed += document =>
        {
            // Detach bumps the margin's version, so a blame still running for this document
            // applies nothing when it returns.
            if (_margins.Remove(document, out BlameMargin? margin)) margin.Detach();
        };
        // A status change may move any file's history, so every margin reloads.
        git.StatusChanged += () =>
        {
            // RefreshSoon only restarts each margin's delay, so a burst of status changes costs
            // one blame per margin.
            foreach (BlameMargin margin in _margins.Values) margin.RefreshSoon();
        };
    }

    /// <summary> True if the document has blame showing. </summary>
    public bool IsShown(EditorDocument document) => _margins.ContainsKey(document);

    /// <summary> Turns blame for a document on or off; false if it could not be turned on. </summary>
    public async Task<bool> ToggleAsync(EditorDocument document)
    {
        // Turning blame off always succeeds, so it returns true.
        if (_margins.Remove(document, out BlameMargin? existing)) { existing.Detach(); return true; }
        // A document with no path, or one RelativePath gives null for, has no history to annotate.
        if (document.FilePath is not { } path || _git.RelativePath(path) is null) return false;
        BlameMargin margin = new(document, this);
        // The margin is registered before its load starts. A second toggle during the load removes
        // it, and Detach stops that load from applying.
        _margins[document] = margin;
        return await margin.LoadAsync();
    }

    /// <summary> One document's annotation. </summary>
    private sealed class BlameMargin : AbstractMargin
    {
        public BlameMargin(EditorDocument document, GitBlame owner)
        {
            _document = document;
            _owner = owner;
            Cursor = new Cursor(StandardCursorType.Hand);
            // Index 0 puts the annotation leftmost, before the line numbers and the change bars.
            document.Editor.TextArea.LeftMargins.Insert(0, this);
            document.Editor.Document.Changed += OnTextChanged;
            _timer.Tick += (_, _) =>
            {
                _timer.Stop();
                _ = LoadAsync();
            };
        }

        /// <summary>
        /// Removes this margin from the editor and stops it reading anything.
        /// The version bump is what orphans a load still in flight: it checks before it applies, and finds the version gone.
        /// </summary>
        public void Detach()
        {
            _timer.Stop();
            _version++;
            _document.Editor.Document.Changed -= OnTextChanged;
            _document.Editor.TextArea.LeftMargins.Remove(this);
        }

        /// <summary> Loads the annotation for the text currently in the editor. </summary>
        public async Task<bool> LoadAsync()
        {
            // Every load takes a new version. A later load or Detach makes this one's result
            // stale.
            int version = ++_version;
            string? path = _document.FilePath;
            if (path is null) return false;
            // The blame is of the editor's text, not the saved file, so its lines line up with
            // what is on screen even with unsaved edits.
            IReadOnlyList<GitBlameLine>? lines = await _owner._git.BlameAsync(path, _document.Editor.Document.Text);
            // A superseded load applies nothing. It still reports whether its own blame produced
            // lines.
            if (version != _version || lines is null) return lines is not null;
            _lines = lines;
            // The bars colour by where a line sits between the oldest and the newest committed line of the file.
            List<DateTimeOffset> committed = lines.Where(l => !l.IsUncommitted).Select(l => l.Time).ToList();
            // With no committed lines, both ends are now and the range is zero. AgeBrush then
            // gives full opacity.
            _oldest = committed.Count > 0 ? committed.Min() : DateTimeOffset.Now;
            _newest = committed.Count > 0 ? committed.Max() : DateTimeOffset.Now;
            InvalidateVisual();
            return true;
        }

        private const double MarginWidth = 300;
        /// <summary> Green for work not committed yet: there is no commit behind those lines, so no other colour would do. </summary>
        private static readonly IBrush Uncommitted = new SolidColorBrush(Color.FromRgb(46, 160, 67));
        private static readonly IPen Separator = new Pen(new SolidColorBrush(Color.FromArgb(48, 128, 128, 128)));

        private readonly EditorDocument _document;
        private readonly GitBlame _owner;
        /// <summary> The dated range the age bars measure; recomputed with the annotation. </summary>
        private DateTimeOffset _oldest, _newest;
        private int _version;
        /// <summary> Empty until the first load returns. </summary>
        private IReadOnlyList<GitBlameLine> _lines = [];
        /// <summary> Delays a reload until typing or status changes have settled. </summary>
        private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(800) };

        /// <summary> Green for an uncommitted line; amber for a committed one, more opaque the newer its commit. </summary>
        private IBrush AgeBrush(GitBlameLine line)
        {
            if (line.IsUncommitted) return Uncommitted;
            double age = (_newest - _oldest).TotalSeconds;
            // Alpha runs from 50 for the oldest commit to 230 for the newest. Example: a commit
            // halfway between them has fraction 0.5 and alpha 50 + 90 = 140. A zero range, such as
            // a single commit, counts as newest.
            double fraction = age <= 0 ? 1 : (line.Time - _oldest).TotalSeconds / age;
            return new SolidColorBrush(Color.FromArgb((byte)(50 + (180 * fraction)), 224, 138, 30));
        }

        /// <summary> The blame of the line under the pointer, or null where there is none. </summary>
        private GitBlameLine? LineAt(Point position)
        {
            if (TextView is not { VisualLinesValid: true } view) return null;
            VisualLine? visual = view.GetVisualLineFromVisualTop(position.Y + view.VerticalOffset);
            // Document lines are 1-based. After typing, _lines can be shorter than the text until
            // the next load, and the lines past its end get no tip.
            return visual is not null && visual.FirstDocumentLine.LineNumber is int lineNumber && lineNumber <= _lines.Count ? _lines[lineNumber - 1] : null;
        }

        /// <summary> The tip has the commit's summary, a longer hash than the label, the author and the date. </summary>
        protected override void OnPointerMoved(PointerEventArgs e)
        {
            base.OnPointerMoved(e);
            GitBlameLine? line = LineAt(e.GetPosition(this));
            // Hash[..10] needs at least ten characters; Parse only produces 40-character hashes.
            ToolTip.SetTip(this, line is null ? null
                : line.IsUncommitted ? "Changed since the last commit"
                : $"{line.Summary}\n\n{line.Hash[..10]} by {line.Author}\n{line.Time.ToLocalTime():yyyy-MM-dd HH:mm}" +
                  $"{(DateTimeOffset.Now - line.Time < TimeSpan.FromDays(30) ? " (" + GitCommit.Age(line.Time, DateTimeOffset.Now) + ")" : "")}\n\nClick to see the file's history at this commit");
        }

        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            base.OnPointerPressed(e);
            GitBlameLine? line = LineAt(e.GetPosition(this));
            // An uncommitted line has no commit to open the history at.
            if (line is null || line.IsUncommitted || _document.FilePath is not { } path) return;
            // Handling the press keeps it from routing any further.
            e.Handled = true;
            _ = _owner._openHistory(path, line.Hash);
        }

        /// <summary>
        /// The width is fixed at 300; a height of 0 leaves the height to the editor.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize) => new(MarginWidth, 0);

        protected override void OnTextViewChanged(TextView? oldTextView, TextView? newTextView)
        {
            // The old view is unsubscribed first, or it would keep repainting a margin no longer
            // attached to it.
            if (oldTextView is not null) { oldTextView.VisualLinesChanged -= Invalidate; oldTextView.ScrollOffsetChanged -= Invalidate; }
            base.OnTextViewChanged(oldTextView, newTextView);
            if (newTextView is not null) { newTextView.VisualLinesChanged += Invalidate; newTextView.ScrollOffsetChanged += Invalidate; }
        }

        private void Invalidate(object? sender, EventArgs e) => InvalidateVisual();

        private void OnTextChanged(object? sender, EventArgs e)
        {
            RefreshSoon();
        }

        /// <summary> Schedules the next blame with a delay that keeps being rescheduled: after a typing pause, and after the status changes. </summary>
        public void RefreshSoon()
        {
            // Restarting the timer pushes the reload 800 ms past the latest call. Keystrokes every
            // 200 ms keep postponing it until typing stops.
            _timer.Stop();
            _timer.Start();
        }

        /// <summary>
        /// Paints the age bar along every line's edge, and on the first line of each run from one commit a separator and a label
        /// with the short hash, the author and the age: the label says the same for every line of the run, so it is shown once.
        /// </summary>
        public override void Render(DrawingContext context)
        {
            // The transparent fill makes the whole strip take the pointer, not just the bars and
            // labels.
            context.FillRectangle(Brushes.Transparent, new Rect(Bounds.Size));
            if (TextView is not { VisualLinesValid: true } view || _lines.Count == 0) return;
            Typeface typeface = new(EditorDocument.EditorFont);
            double size = view.GetValue(TextBlock.FontSizeProperty) * 0.8;
            IBrush brush = view.GetValue(TextBlock.ForegroundProperty) ?? Brushes.Gray;
            DateTimeOffset now = DateTimeOffset.Now;
            bool first = true;
            foreach (VisualLine visual in view.VisualLines)
            {
                int lineNumber = visual.FirstDocumentLine.LineNumber - 1;
                // Lines added since the last blame have no entry yet, so they get no bar until the
                // reload.
                if (lineNumber >= _lines.Count) continue;
                GitBlameLine line = _lines[lineNumber];
                double y = visual.VisualTop - view.VerticalOffset;
                context.FillRectangle(AgeBrush(line), new Rect(0, y, 3, visual.Height));
                // The first visible line is always labelled, even mid-run, so a run scrolled
                // partly out of view still shows its commit.
                bool head = first || lineNumber == 0 || _lines[lineNumber - 1].Hash != line.Hash;
                first = false;
                if (!head) continue;
                if (lineNumber > 0) context.DrawLine(Separator, new Point(0, y), new Point(MarginWidth, y));
                FormattedText text = new(line.IsUncommitted ? "Not committed yet"
                        : $"{line.ShortHash}  {Truncate(line.Author, 14)}  {GitCommit.Age(line.Time, now)}",
                    System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, size, brush)
                { MaxTextWidth = MarginWidth - 14, Trimming = TextTrimming.CharacterEllipsis, MaxLineCount = 1 };
                context.DrawText(text, new Point(8, y + ((visual.Height - text.Height) / 2)));
            }
        }

        /// <summary> An author's name that is too long is clipped in the label, and the tooltip has the rest. </summary>
        private static string Truncate(string text, int length) => text.Length > length ? text[..(length - 1)] + "…" : text;
    }
}
