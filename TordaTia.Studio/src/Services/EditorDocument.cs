using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Editing;
using AvaloniaEdit.Folding;
using AvaloniaEdit.Highlighting;
using AvaloniaEdit.TextMate;
using Dock.Model.Avalonia.Controls;
using TordaTia.Core;
using TordaTia.Sdk;
using IDocument = TordaTia.Sdk.IDocument;

namespace TordaTia.Studio.Services;

/// <summary>
/// An open editor tab: the text, where it lives on disk, and the dock host.
/// </summary>
internal sealed class EditorDocument : IDocument
{
    /// <summary>
    /// The platform-recommended editor family: Consolas on Windows, Menlo on macOS,
    /// and Cascadia Mono where a developer has it installed.
    /// </summary>
    public static readonly FontFamily EditorFont = new("Cascadia Mono, Consolas, Menlo, DejaVu Sans Mono, monospace");

    private readonly string _untitledName;
    private readonly Encoding _encoding;
    private readonly TextMate.Installation _textMate;
    private readonly bool _usesTabs;
    private readonly int? _indentSize; // detected from the text; wins over the language default
    private int _tabSize = 4;
    private readonly BracketHighlighter _brackets;

    private readonly Border _breadcrumbHost = new() { IsVisible = false };
    private FoldingManager? _folding;
    private IReadOnlyList<NewFolding> _foldings = [];
    private bool _showBreadcrumbs = true;
    private readonly TagCompleter _tags;
    private readonly PairCloser _pairs;
    private bool _autoClosePairs = true;
    private string _autoClosePairsExcept = "";
    private string? _grammarName;
    private string? _grammarScope;
    /// <summary>
    /// The dirty state the title last showed; Refresh compares against it so the title and
    /// StateChanged only update when that state flips.
    /// </summary>
    private bool _wasDirty;

    private readonly Grid _view;
    private readonly Border _panelTop = new();
    private readonly Border _panelBottom = new();
    private readonly Border _panelStatus = new();
    private readonly GridSplitter _splitter;
    /// <summary>
    /// Height the bottom row gets when its panel shows, kept across hides; 260 when the panels give
    /// none.
    /// </summary>
    private double _bottomHeight = 260;

    public EditorDocument(string? filePath, string untitledName, string text, Encoding encoding,
        EditorSettings settings, SyntaxHighlighting highlighting)
    {
        FilePath = filePath;
        _untitledName = untitledName;
        _encoding = encoding;
        // Both detected once from the opening text; later edits never change them.
        _usesTabs = Indentation.UsesTabs(text);
        _indentSize = Indentation.DetectSize(text);

        Editor = new TextEditor
        {
            Document = new TextDocument(text),
            ShowLineNumbers = true,
            FontFamily = EditorFont,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        _brackets = new BracketHighlighter(Editor);
        Editor.TextArea.TextView.BackgroundRenderers.Add(_brackets);

        _tags = new TagCompleter(Editor);
        _pairs = new PairCloser(Editor);
        // Must come after the bracket, tag and pair helpers exist, since it sets their Enabled
        // flags.
        ApplySettings(settings);
        Editor.Document.UndoStack.PropertyChanged += (_, e) =>
        {
            // IsOriginalFile can change without a text change, as when the undo stack is marked as
            // saved.
            if (e.PropertyName == nameof(UndoStack.IsOriginalFile)) Refresh();
        };
        // Runs on every edit; Refresh returns early unless the dirty state actually changed.
        Editor.TextChanged += (_, _) => Refresh();

        // Right-clicking opens the platform menu straight away, which would otherwise
        // act on wherever the caret was last placed rather than where you pointed.
        Editor.TextArea.TextView.ContextRequested += (_, e) => MoveCaretTo(e);

        foreach (var margin in Editor.TextArea.LeftMargins.OfType<LineNumberMargin>())
            margin.Margin = new Thickness(12, 0, 10, 0);

        _textMate = Editor.InstallTextMate(highlighting);
        // Subscribed before SetTheme so the first theme's colours also reach the editor surface.
        _textMate.AppliedTheme += (_, installation) => ApplyThemeColors(installation);
        _textMate.SetTheme(highlighting.Theme);

        _splitter = new GridSplitter
        {
            Height = 5,
            ResizeDirection = GridResizeDirection.Rows,
            IsVisible = false,
            Background = Brushes.Transparent
        };

        // Rows: 0 breadcrumbs, 1 top panel, 2 editor taking the rest, 3 splitter, 4 bottom panel,
        // 5 status. UpdateBottomPanel reads row 4 by index, so reordering rows must follow there.
        _view = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto,Auto,Auto") };
        // No row set, so the breadcrumb host sits in row 0.
        _view.Children.Add(_breadcrumbHost);
        AddToRow(_panelTop, 1);
        AddToRow(Editor, 2);
        AddToRow(_splitter, 3);
        AddToRow(_panelBottom, 4);
        AddToRow(_panelStatus, 5);
        // The bottom row starts collapsed; UpdateBottomPanel opens it once a visible panel
        // arrives.
        _view.RowDefinitions[4].Height = new GridLength(0);

        // A fresh GUID per instance, so two tabs on the same file still get distinct dock ids.
        Dockable = new Document { Id = $"document:{Guid.NewGuid():N}", Content = _view, CanPin = false };
        // Forced because _wasDirty starts false and a new document is clean, so an unforced call
        // would return before setting the title.
        Refresh(force: true);
    }

    /// <summary>Places the caret where a context menu was opened.</summary>
    private void MoveCaretTo(ContextRequestedEventArgs e)
    {
        var view = Editor.TextArea.TextView;
        // A request with no pointer position, or a point over no text, leaves the caret where it
        // was.
        if (!e.TryGetPosition(view, out var point)) return;
        // The point is relative to the visible area; adding the scroll offset gives the
        // visual-document coordinates GetPosition expects.
        if (view.GetPosition(point + view.ScrollOffset) is not {} position) return;

        PlaceCaretForMenu(position);
    }

    /// <summary>
    /// Where a right-click lands the caret: on an empty selection, leaving one alone if
    /// the point is inside it, because that is what makes Copy and Cut mean something.
    /// </summary>
    internal void PlaceCaretForMenu(TextViewPosition position)
    {
        var offset = Editor.Document.GetOffset(position.Location);
        // Both ends are inclusive: with start 10 and length 5, a click at offsets 10 through 15
        // keeps the selection, and 16 clears it.
        if (Editor.SelectionLength > 0 &&
            offset >= Editor.SelectionStart && offset <= Editor.SelectionStart + Editor.SelectionLength)
            return;

        // Without clearing, the old selection would survive the caret move and Copy or Cut would
        // act on it.
        Editor.TextArea.ClearSelection();
        Editor.TextArea.Caret.Position = position;
    }

    private void AddToRow(Control control, int row)
    {
        Grid.SetRow(control, row);
        _view.Children.Add(control);
    }

    /// <summary>The selected text and where the caret is, for external tools.</summary>
    public (string Text, int Line, int Column) Selection =>
        (Editor.SelectedText, Editor.Document.GetLocation(Editor.SelectionLength > 0 ? Editor.SelectionStart : Editor.CaretOffset).Line,
            Editor.Document.GetLocation(Editor.SelectionLength > 0 ? Editor.SelectionStart : Editor.CaretOffset).Column);

    public void SetPanels(DocumentPanels? panels)
    {
        // Unhook the outgoing panel first, or its visibility changes would keep resizing this row.
        if (_panelBottom.Child is { } previousBottom)
            previousBottom.PropertyChanged -= OnBottomPanelChanged;

        _panelTop.Child = panels?.Top;
        _panelBottom.Child = panels?.Bottom;
        _panelStatus.Child = panels?.Status;
        // Each call resets the height from the new panels, dropping any height dragged earlier.
        _bottomHeight = panels?.BottomHeight ?? 260;

        if (panels?.Bottom is { } bottom)
            bottom.PropertyChanged += OnBottomPanelChanged;

        UpdateBottomPanel();
    }

    private void OnBottomPanelChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == Visual.IsVisibleProperty) UpdateBottomPanel();
    }

    private void UpdateBottomPanel()
    {
        var row = _view.RowDefinitions[4];
        var visible = _panelBottom.Child is { IsVisible: true };
        // On hiding, remember the current height, including a splitter drag; ActualHeight is 0
        // before layout, so the stored value is kept then.
        if (!visible && row.Height.Value > 0)
            _bottomHeight = row.ActualHeight > 0 ? row.ActualHeight : _bottomHeight;

        row.Height = new GridLength(visible ? _bottomHeight : 0);
        _splitter.IsVisible = visible;
    }

    /// <summary>
    /// One handler per key and modifiers; a second registration for the same chord replaces the
    /// first.
    /// </summary>
    private readonly Dictionary<(Key, KeyModifiers), Func<Task>> _keyHandlers = new();

    public void SetKeyHandler(string gesture, Func<Task>? handler)
    {
        // Stored under the platform form of the gesture, so lookups must use that same form.
        var parsed = KeyGesture.Parse(KeyGestures.ForPlatform(gesture));
        var key = (parsed.Key, parsed.KeyModifiers);

        // Removes this document's earlier binding for the chord from both the list and the view,
        // so bindings never stack.
        _keyBindings.RemoveAll(b =>
        {
            if (b.Gesture.Key != parsed.Key || b.Gesture.KeyModifiers != parsed.KeyModifiers) return false;
            _view.KeyBindings.Remove(b);
            return true;
        });

        // A null handler unbinds the chord.
        if (handler is null)
        {
            _keyHandlers.Remove(key);
            return;
        }

        _keyHandlers[key] = handler;
        var binding = new KeyBinding { Gesture = parsed, Command = new HandlerCommand(handler) };
        _keyBindings.Add(binding);
        _view.KeyBindings.Add(binding);
    }

    /// <summary>
    /// Only the bindings this document added, so removal never touches other bindings on the view.
    /// </summary>
    private readonly List<KeyBinding> _keyBindings = [];

    /// <summary>
    /// The handler for a chord, when it came from inside this document's own content -
    /// not merely while the document is the active tab, since several can be open at once.
    /// </summary>
    public Func<Task>? KeyHandlerFor(KeyGesture gesture, Visual? focused) =>
        focused is not null && (ReferenceEquals(focused, _view) || _view.IsVisualAncestorOf(focused)) &&
        _keyHandlers.TryGetValue((gesture.Key, gesture.KeyModifiers), out var handler)
            ? handler
            : null;

    /// <summary>
    /// Always executable, and CanExecuteChanged is never raised, so its accessors do nothing.
    /// </summary>
    private sealed class HandlerCommand(Func<Task> handler) : System.Windows.Input.ICommand
    {
        public event EventHandler? CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object? parameter) => true;

        /// <summary>
        /// An exception leaving an async void method is raised on the UI thread's context, so every
        /// failure is caught and logged here instead.
        /// </summary>
        public async void Execute(object? parameter)
        {
            try { await handler(); }
            catch (Exception ex) { Log.Write($"A document's key handler failed: {ex}"); }
        }
    }

    /// <summary>Raised when the document is closed.</summary>
    public event EventHandler? Closed;
    public void RaiseClosed() => Closed?.Invoke(this, EventArgs.Empty);

    public TextEditor Editor { get; }
    public Document Dockable { get; }

    /// <summary>The file on disk, or null for an untitled buffer.</summary>
    public string? FilePath { get; private set; }

    /// <summary>
    /// The read-only suffix applies only without a file path; a path always wins.
    /// </summary>
    public string Title => FilePath is not null
        ? Path.GetFileName(FilePath)
        : SourceUri is null ? _untitledName : $"{_untitledName} (read-only)";

    public LanguageDefinition? Language { get; private set; }

    /// <summary>
    /// The URI a read-only document's content came from, or null for an editable one.
    /// </summary>
    public string? SourceUri { get; private set; }

    /// <summary>True once the document has been made read-only from a source URI.</summary>
    public bool IsReadOnly => SourceUri is not null;

    /// <summary>Records the URI this document's content came from and locks the
    /// editor against typing.</summary>
    public void MakeReadOnly(string sourceUri)
    {
        SourceUri = sourceUri;
        Editor.IsReadOnly = true;
        // Forced because the title gains its suffix while the dirty state stays the same.
        Refresh(force: true);
    }
    public bool IsDirty => !Editor.Document.UndoStack.IsOriginalFile;

    /// <summary>The current text, for instruments that read a document without owning it.</summary>
    public string Text => Editor.Text;

    public event Action? StateChanged;

    public void ApplySettings(EditorSettings settings)
    {
        Editor.FontSize = settings.FontSize;
        Editor.WordWrap = settings.WordWrap;
        _tabSize = settings.TabSize;
        // Runs after _tabSize is set, since the tab size is the last fallback.
        ApplyIndentationSize();
        // Follows the file's detected indentation, not a setting.
        Editor.Options.ConvertTabsToSpaces = !_usesTabs;
        Editor.Options.ShowTabs = settings.ShowWhitespace;
        Editor.Options.ShowSpaces = settings.ShowWhitespace;
        Editor.Options.HighlightCurrentLine = settings.HighlightCurrentLine;
        _brackets.Enabled = settings.HighlightMatchingBrackets;
        _tags.Enabled = settings.CompleteTags;
        _autoClosePairs = settings.AutoClosePairs;
        _autoClosePairsExcept = settings.AutoClosePairsExcept ?? "";
        UpdatePairs();

        _showBreadcrumbs = settings.ShowBreadcrumbs;
        UpdateBreadcrumbVisibility();

        // Installed lazily; the stored foldings are pushed at once so turning folding on shows
        // them immediately. -1 means no first error offset.
        if (settings.CodeFolding && _folding is null)
        {
            _folding = FoldingManager.Install(Editor.TextArea);
            _folding.UpdateFoldings(_foldings, -1);
        }
        else if (!settings.CodeFolding && _folding is not null)
        {
            FoldingManager.Uninstall(_folding);
            _folding = null;
        }
    }

    /// <summary>This document's code folding, for instruments that fold the code.</summary>
    public FoldingManager? Folding => _folding;

    /// <summary>Sets the foldings, keeping only non-empty ones that lie within the text,
    /// ordered by where they start.</summary>
    public void SetFoldings(IEnumerable<NewFolding> foldings)
    {
        List<NewFolding> kept = [];
        // Drops empty or reversed ranges and any ending past the text, then sorts by start. With
        // text length 100: (10,10) and (20,120) are dropped, (30,50) is kept. Stored even while
        // folding is off, so enabling it later has them.
        kept.AddRange(foldings.Where(f => f.EndOffset > f.StartOffset
                                          && f.EndOffset <= Editor.Document.TextLength)
            .OrderBy(f => f.StartOffset));
        _foldings = kept;
        _folding?.UpdateFoldings(_foldings, -1);
    }

    /// <summary>
    /// Sets the outline breadcrumbs above the editor.
    /// </summary>
    public void SetBreadcrumbs(Control? bar)
    {
        _breadcrumbHost.Child = bar;
        UpdateBreadcrumbVisibility();
    }

    /// <summary>Shows the breadcrumbs only when they are wanted and have something to say.</summary>
    public void UpdateBreadcrumbVisibility() =>
        _breadcrumbHost.IsVisible = _showBreadcrumbs && _breadcrumbHost.Child?.IsVisible == true;

    public string LanguageName => Language?.DisplayName ?? _grammarName ?? "Plain Text";

    /// <summary>The line comment marker for the language, or failing that for the
    /// current grammar.</summary>
    public string? LineComment => Language?.LineComment ?? LineComments.ForScope(_grammarScope);

    public void SetLanguage(LanguageDefinition? language, HighlightingChoice? grammar,
        IHighlightingDefinition? legacy)
    {
        Language = language;
        _grammarName = grammar?.DisplayName;
        _grammarScope = grammar?.Scope;
        _textMate.SetGrammar(grammar?.Scope);
        // Legacy highlighting only when there is no TextMate grammar, so the text never gets two
        // highlighters.
        Editor.SyntaxHighlighting = grammar is null ? legacy : null;
        _tags.Mode = MarkupTags.ModeFor(language, FilePath ?? _untitledName);
        UpdatePairs();
        ApplyIndentationSize();
        StateChanged?.Invoke();
    }

    private void UpdatePairs()
    {
        var name = FilePath ?? _untitledName;
        var extension = Path.GetExtension(name);
        // Entries split on commas or semicolons and match the language id, display name or file
        // extension, case-insensitively. "md" and ".md" both match notes.md; with no extension,
        // only language names can match.
        var excepted = _autoClosePairsExcept
            .Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Any(e => string.Equals(e, Language?.Id, StringComparison.OrdinalIgnoreCase)
                      || string.Equals(e, Language?.DisplayName, StringComparison.OrdinalIgnoreCase)
                      || (extension.Length > 0 &&
                          string.Equals((e.StartsWith('.') ? e : "." + e), extension, StringComparison.OrdinalIgnoreCase)));

        _pairs.Enabled = _autoClosePairs && !excepted;
        _pairs.Pairs = PairCloser.PairsFor(Language, name);
        _pairs.LineComment = Language?.LineComment;
    }

    /// <summary>
    /// The width of one indent, with the file's own convention first: a file already
    /// indented two spaces per level keeps two, whatever the language asked for.
    /// </summary>
    private void ApplyIndentationSize() =>
        Editor.Options.IndentationSize = _indentSize ?? Language?.IndentSize ?? _tabSize;

    public void SetTheme(TextMateSharp.Themes.IRawTheme theme) => _textMate.SetTheme(theme);

    /// <summary>Keeps the document surface coloured like the TextMate theme rather than the host's.</summary>
    private void ApplyThemeColors(TextMate.Installation installation)
    {
        void Set(string key, Action<IBrush> apply)
        {
            // A missing key or unparsable colour leaves that property as it was, so a theme
            // lacking a key keeps the earlier colour.
            if (installation.TryGetThemeColor(key, out var hex) && Color.TryParse(hex, out var color))
                apply(new SolidColorBrush(color));
        }

        Set("editor.background", brush =>
        {
            Editor.Background = brush;   // the editor's own surface, which does not inherit the theme
            // Folding markers sit over whatever is behind them, so their badge must match it.
            Editor.SetValue(FoldingMargin.FoldingMarkerBackgroundBrushProperty, brush);
        });
        Set("editor.foreground", brush => Editor.Foreground = brush);
        Set("editor.selectionBackground", brush => Editor.TextArea.SelectionBrush = brush);
        Set("editorLineNumber.foreground", brush =>
        {
            Editor.LineNumbersForeground = brush;
            // Fold markers take the line-number colour so the margins read as one column.
            Editor.SetValue(FoldingMargin.FoldingMarkerBrushProperty, brush);
        });
        Set("editor.lineHighlightBackground", brush =>
        {
            Editor.TextArea.TextView.CurrentLineBackground = brush;
            // The border uses the background brush, so the highlight has no separate outline.
            Editor.TextArea.TextView.CurrentLineBorder = new Pen(brush, 1);
        });
    }

    public void SetPath(string? path)
    {
        FilePath = path;
        // Forced because the title follows the path while the dirty state may not change.
        Refresh(force: true);
    }

    public async Task WriteAsync(string path)
    {
        // If the write throws, FilePath and the saved mark stay as they were.
        await File.WriteAllTextAsync(path, Editor.Text, _encoding);
        FilePath = path;
        Editor.Document.UndoStack.MarkAsOriginalFile();
        Refresh(force: true);
    }

    public void GoToLine(int line) => GoTo(line, 1);

    /// <summary>
    /// Replaces the whole buffer with <paramref name="text"/>, preserving the selection
    /// where the change allows and grouping the substitution as a single undo step.
    /// Returns false (and touches nothing) on a read-only document.
    /// </summary>
    public bool ReplaceText(string text)
    {
        if (Editor.IsReadOnly) return false;

        var document = Editor.Document;
        var current = document.Text;
        // Identical text returns true without adding an undo step.
        if (string.Equals(current, text, StringComparison.Ordinal)) return true;

        // Narrow the edit to the changed middle of the document so the editor's own
        // undo grouping and caret-anchoring stay honest.
        var prefix = 0;
        // For "abcXdef" to "abcYZdef": prefix 3, suffix 3, so one character at offset 3 becomes
        // "YZ".
        while (prefix < current.Length && prefix < text.Length && current[prefix] == text[prefix])
            prefix++;
        var suffix = 0;
        // The suffix is bounded by what the prefix left, so the two never overlap: "aa" to "aaa"
        // gives prefix 2, suffix 0, and inserts "a" at 2.
        while (suffix < current.Length - prefix && suffix < text.Length - prefix &&
               current[current.Length - 1 - suffix] == text[text.Length - 1 - suffix])
            suffix++;

        // RunUpdate makes the replacement a single undo step.
        using (document.RunUpdate())
            document.Replace(prefix, current.Length - prefix - suffix,
                text.Substring(prefix, text.Length - prefix - suffix));

        return true;
    }

    public void GoTo(int line, int column)
    {
        // The line is clamped to 1 through LineCount; the column is only kept at 1 or more.
        line = Math.Clamp(line, 1, Editor.Document.LineCount);
        column = Math.Max(1, column);
        Editor.TextArea.Caret.Location = new TextLocation(line, column);
        // Scrolling waits until the editor is on screen, since a detached view has nothing to
        // scroll.
        WhenShown(() => Editor.ScrollTo(line, column));
        FocusEditor();
    }

    /// <summary>
    /// Puts the keyboard in the text area, once Studio holds the window again.
    /// </summary>
    public void FocusEditor()
    {
        WhenShown(() =>
        {
            var window = TopLevel.GetTopLevel(Editor) as Window;
            // With no Window or an already active one, focus now; otherwise wait for the next
            // activation, once.
            if (window is null || window.IsActive)
            {
                Editor.TextArea.Focus();
                return;
            }

            window.Activated += Focus;
            void Focus(object? sender, EventArgs e)
            {
                window.Activated -= Focus;
                Editor.TextArea.Focus();
            }
        });
    }

    /// <summary>Runs <paramref name="action"/> once the editor is on screen.</summary>
    private void WhenShown(Action action)
    {
        // Even when attached, the action is posted rather than run inline, so pending layout can
        // finish first.
        if (Editor.TextArea.IsAttachedToVisualTree())
            Dispatcher.UIThread.Post(action, DispatcherPriority.Loaded);
        else
            Editor.TextArea.AttachedToVisualTree += Attached;

        // Removes itself so the action runs once, not on every later reattach.
        void Attached(object? sender, VisualTreeAttachmentEventArgs e)
        {
            Editor.TextArea.AttachedToVisualTree -= Attached;
            Dispatcher.UIThread.Post(action, DispatcherPriority.Loaded);
        }
    }

    private void Refresh(bool force = false)
    {
        var dirty = IsDirty;
        if (!force && dirty == _wasDirty) return;

        _wasDirty = dirty;
        Dockable.Title = dirty ? $"{Title} *" : Title;
        StateChanged?.Invoke();
    }
}
