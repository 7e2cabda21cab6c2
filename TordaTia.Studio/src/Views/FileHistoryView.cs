/*
 * Shows the commit history of one file as a list above a diff pane. The constructor builds the
 * layout and starts LoadAsync, which fills the list and selects a commit. Each selection change
 * runs ShowAsync, which reads the file's content before and after that commit and shows both in a
 * DiffView. _version is shared by successive ShowAsync calls, so only the latest selection updates
 * the diff.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using TordaTia.Studio.Services;
using TordaTia.Studio.Services.Git;

namespace TordaTia.Studio.Views;

/// <summary>
/// The commits that touched one file, each with the change that commit made to that file.
/// </summary>
internal sealed class FileHistoryView : DockPanel
{
    private readonly GitService _git;
    private readonly string _path;
    private readonly string? _grammar;
    private readonly SyntaxHighlighting? _highlighting;
    private readonly ListBox _commits = new();
    private readonly ContentControl _diff = new();
    private readonly TextBlock _header = new()
    {
        Margin = new Thickness(8, 6),
        FontWeight = FontWeight.SemiBold
    };
    /// <summary>
    /// Bumped by each ShowAsync call; a call whose number is no longer current drops its result.
    /// </summary>
    private int _version;
    public FileHistoryView(GitService git, string path, string? select, string? grammar, SyntaxHighlighting? highlighting)
    {
        _git = git;
        _path = path;
        _grammar = grammar;
        _highlighting = highlighting;

        // A null item gets an empty panel instead of a row.
        _commits.ItemTemplate = new FuncDataTemplate<GitCommit>((commit, _) => commit is null ? new Panel() : Row(commit), false);
        _commits.SelectionChanged += (_, _) =>
        {
            if (_commits.SelectedItem is GitCommit commit)
                DebugViews.Run(() => ShowAsync(commit));
        };

        var copy = new MenuItem { Header = "Copy Commit _Hash" };
        copy.Click += async (_, _) =>
        {
            // Copies the full hash of the selected commit; nothing happens with no selection or no
            // clipboard available.
            if (_commits.SelectedItem is GitCommit { } commit && TopLevel.GetTopLevel(this)?.Clipboard is { } clipboard)
                await clipboard.SetTextAsync(commit.Hash);
        };
        _commits.ContextMenu = new ContextMenu { Items = { copy } };

        // The commit list is 200 pixels high, with a 4-pixel splitter to resize it, and the diff
        // takes the rest.
        var split = new Grid { RowDefinitions = new RowDefinitions("200,4,*") };
        Grid.SetRow(_commits, 0);
        var splitter = new GridSplitter { ResizeDirection = GridResizeDirection.Rows };
        Grid.SetRow(splitter, 1);
        Grid.SetRow(_diff, 2);
        split.Children.Add(_commits);
        split.Children.Add(splitter);
        split.Children.Add(_diff);

        DockPanel.SetDock(_header, Avalonia.Controls.Dock.Top);
        Children.Add(_header);
        Children.Add(split);

        // Placeholder until LoadAsync replaces it with the commit count or a no-history message.
        _header.Text = $"History of {Path.GetFileName(path)}: reading…";
        DebugViews.Run(() => LoadAsync(select));
    }
    private async Task LoadAsync(string? select)
    {
        var history = await _git.HistoryAsync(_path, 1000);
        _commits.ItemsSource = history;
        _header.Text = history.Count == 0
            ? $"{Path.GetFileName(_path)} has no committed history yet."
            : $"History of {_git.RelativePath(_path) ?? Path.GetFileName(_path)}: {history.Count} commit(s)";
        // select is a hash prefix matched without regard to case, so "ab12" picks a commit whose
        // hash starts "AB12"; with no match or no select, the first commit listed is chosen.
        _commits.SelectedItem = history.FirstOrDefault(c =>
                select is not null && c.Hash.StartsWith(select, StringComparison.OrdinalIgnoreCase))
            ?? history.FirstOrDefault();
        if (_commits.SelectedItem is not null)
            _commits.ScrollIntoView(_commits.SelectedItem);
    }
    private async Task ShowAsync(GitCommit commit)
    {
        var version = ++_version;
        // An added file has no earlier version. The parent commit's copy is read at OldPath, so a
        // rename still shows the previous content. A null read yields empty text.
        var before = commit.Change == 'A' ? "" : await _git.ShowRelativeAsync($"{commit.Hash}^", commit.OldPath ?? commit.Path) ?? "";
        // A deleted file shows empty text after the commit.
        var after = commit.Change == 'D' ? "" : await _git.ShowRelativeAsync(commit.Hash, commit.Path) ?? "";
        // For example, select commit X (version 1), then commit Y (version 2) before X's reads
        // finish: X resumes with 1 != 2 and leaves Y's diff in place.
        if (version != _version)
            return;       // a more recent selection got there first

        var at = Path.GetFileName(commit.Path);
        var was = Path.GetFileName(commit.OldPath ?? commit.Path);
        _diff.Content = new DiffView(
            $"{was} before {commit.ShortHash}", $"{at} at {commit.ShortHash}: {commit.Subject}",
            before, after, _grammar, _highlighting, null);
    }
    private static Control Row(GitCommit commit)
    {
        // The columns hold the short hash, the date, the author, and then the subject taking the
        // remaining width.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("70,95,140,*") };
        Text(commit.ShortHash, 0, 0.75, font: EditorDocument.EditorFont);
        Text(commit.Time.ToString("yyyy-MM-dd"), 1, 0.75);
        Text(commit.Author, 2, 0.75);
        Text(commit.OldPath is { } was ? $"{commit.Subject}   (renamed from {Path.GetFileName(was)})" : commit.Subject, 3);
        // The tooltip adds the full hash, the email and the time to the minute, which the row
        // leaves out.
        ToolTip.SetTip(grid, $"{commit.Hash}\n{commit.Author} <{commit.Email}>\n{commit.Time:yyyy-MM-dd HH:mm}\n\n{commit.Subject}");
        return grid;

        // Adds one trimmed, vertically centred cell to the grid captured from Row.
        void Text(string text, int column, double opacity = 1, IBrush? brush = null, FontFamily? font = null)
        {
            var block = new TextBlock { Text = text, Opacity = opacity, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
            if (brush is not null) block.Foreground = brush;
            if (font is not null) block.FontFamily = font;
            Grid.SetColumn(block, column);
            grid.Children.Add(block);
        }
    }
}
