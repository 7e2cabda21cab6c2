/*
 * Builds a source-control panel over a GitService. It has a toolbar with fetch, pull and push, a
 * branch line, a commit box with amend and a split commit button, and lists of staged and unstaged
 * changes. The constructor wires every handler and subscribes Update to StatusChanged. Update
 * redraws everything from _git.Status and shows either the empty panel or the content. Stage,
 * unstage, discard, initialize and commit go through RunAsync, whose _busy flag lets one such
 * operation run at a time and reports failures. Fetch, pull, push and sync go to the supplied
 * callbacks and bypass that guard.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using TordaTia.Sdk;
using TordaTia.Studio.Services;
using TordaTia.Studio.Services.Git;

namespace TordaTia.Studio.Views;

/// <summary>
/// The Source Control tool window: the staged and unstaged changes, the commit message box, and the branch's fetch, pull and push.
/// </summary>
internal sealed class GitChangesView : DockPanel
{
	private readonly GitService _git;
	private readonly IShell _shell;
	private readonly Func<string, Task> _open;
	private readonly Func<GitChange, Task> _compare;

	/// <summary>
	/// Multi-line because AcceptsReturn is set; Ctrl+Enter is caught by the tunnel handler in the
	/// constructor, so a plain Enter still inserts a newline.
	/// </summary>
	private readonly TextBox _message = new()
	{
		PlaceholderText = "Commit message (Ctrl+Enter to commit)",
		AcceptsReturn = true,
		TextWrapping = TextWrapping.Wrap,
		MinHeight = 64,
		MaxHeight = 160
	};

	/// <summary>
	/// When checked over a blank message, the last commit's message is filled in; CommitAsync
	/// unchecks it after a successful commit.
	/// </summary>
	private readonly CheckBox _amend = new() { Content = "Amend", VerticalAlignment = VerticalAlignment.Center };

	/// <summary>
	/// The main part commits only; its flyout adds commit-then-push and commit-then-sync.
	/// </summary>
	private readonly SplitButton _commit = new()
	{
		Content = "Commit",
		MinWidth = 80,
		HorizontalContentAlignment = HorizontalAlignment.Center
	};

	private readonly TextBlock _branch = new()
	{
		VerticalAlignment = VerticalAlignment.Center,
		TextTrimming = TextTrimming.CharacterEllipsis
	};

	private readonly ToolWindowToolbar _toolbar = new(icon => MenuIcons.Create(icon, null));
	private readonly Button _fetch;
	private readonly Button _pull;
	private readonly Button _push;
	private readonly DockPanel _syncRow = new() { Margin = new Thickness(6, 4, 6, 0) };
	/// <summary>
	/// Kept as fields so the commit flyout can chain them after a commit; fetch and pull are
	/// captured only by their click handlers.
	/// </summary>
	private readonly Func<Task<bool>> _pushAsync;
	private readonly Func<Task<bool>> _syncAsync;
	private readonly TextBlock _unavailable = new() { TextWrapping = TextWrapping.Wrap, Opacity = 0.75 };
	private readonly Button _initialize = new() { Content = "Initialize Repository" };
	/// <summary>
	/// Shown instead of _content whenever the service has no status, holding the reason text and
	/// the initialize button.
	/// </summary>
	private readonly StackPanel _empty = new() { Margin = new Thickness(10), Spacing = 10 };
	/// <summary>
	/// Row 0 is the toolbar and commit box, row 1 the staged list sized to content, row 2 the
	/// unstaged list taking the remaining height.
	/// </summary>
	private readonly Grid _content = new() { RowDefinitions = new RowDefinitions("Auto,Auto,*") };
	private readonly ListBox _staged = ChangeList();
	private readonly ListBox _unstaged = ChangeList();
	private readonly TextBlock _stagedHeader = Header();
	private readonly TextBlock _unstagedHeader = Header();
	private readonly StackPanel _stagedSection;
	/// <summary>
	/// Set by RunAsync for the length of one operation; CommitAsync also checks it first, so a
	/// repeated Ctrl+Enter during a commit does nothing.
	/// </summary>
	private bool _busy;

	/// <summary>
	/// Creates the view over a repository's Git service.
	/// </summary>
	/// <param name="git">The repository's Git service.</param>
	/// <param name="shell">The shell, for messages and the status bar.</param>
	/// <param name="open">Opens a file in an editor.</param>
	/// <param name="compare">Shows a change's diff.</param>
	/// <param name="fetch">Fetches from the remote.</param>
	/// <param name="pull">Pulls the branch.</param>
	/// <param name="push">Pushes (or publishes) the branch.</param>
	/// <param name="sync">Pulls, then pushes.</param>
	public GitChangesView(GitService git, IShell shell, Func<string, Task> open, Func<GitChange, Task> compare, Func<Task<bool>> fetch, Func<Task<bool>> pull, Func<Task<bool>> push, Func<Task<bool>> sync)
	{
		_git = git;
		_shell = shell;
		_open = open;
		_compare = compare;
		_pushAsync = push;
		_syncAsync = sync;

		// The three sync buttons start disabled; Update enables them once a branch is known.
		_fetch = _toolbar.AddAction("fetch", "Fetch", "Fetch: get the remote's new commits without changing your branch", false);
		_pull = _toolbar.AddAction("pull", "Pull", "Pull", false);
		_push = _toolbar.AddAction("push", "Push", "Push", false);
		// Refresh calls the service directly, outside RunAsync, so it isn't blocked by _busy.
		_toolbar.AddRight("refresh", "Refresh").Click += async (_, _) => await git.RefreshAsync();
		_fetch.Click += async (_, _) => await fetch();
		_pull.Click += async (_, _) => await pull();
		_push.Click += async (_, _) => await push();
		_syncRow.Children.Add(_branch);

		_empty.Children.Add(_unavailable);
		_empty.Children.Add(_initialize);
		_initialize.Click += async (_, _) => await RunAsync("Initialize Repository", git.InitializeAsync);

		_commit.Click += async (_, _) => await CommitAsync();

		MenuItem commitAndPush = new() { Header = "Commit and _Push", Icon = MenuIcons.For("push") };
		commitAndPush.Click += async (_, _) => await CommitAsync(_pushAsync);

		MenuItem commitAndSync = new() { Header = "Commit and _Sync (pull, then push)", Icon = MenuIcons.For("sync") };
		commitAndSync.Click += async (_, _) => await CommitAsync(_syncAsync);

		_commit.Flyout = new MenuFlyout { Items = { commitAndPush, commitAndSync } };

		// Tunnel routing lets this handler see the key before the TextBox inserts a line break;
		// setting Handled stops that insertion.
		_message.AddHandler(InputElement.KeyDownEvent, async (object? _, KeyEventArgs e) =>
		{
			if (e.Key == Key.Enter && e.KeyModifiers.HasFlag(KeyModifiers.Control))
			{
				e.Handled = true;
				await CommitAsync();
			}
		}, RoutingStrategies.Tunnel);

		_amend.IsCheckedChanged += async (_, _) =>
		{
			// Fills only a blank box, so typed text is never overwritten; unchecking leaves the
			// text as it is.
			if (_amend.IsChecked == true && string.IsNullOrWhiteSpace(_message.Text) && await git.LastCommitMessageAsync() is string last)
				_message.Text = last;
		};

		DockPanel commitRow = new() { Margin = new Thickness(0, 4, 0, 0) };
		DockPanel.SetDock(_commit, Avalonia.Controls.Dock.Left);
		commitRow.Children.Add(_commit);
		_amend.Margin = new Thickness(10, 0, 0, 0);
		commitRow.Children.Add(_amend);

		StackPanel commitPanel = new() { Margin = new Thickness(6) };
		commitPanel.Children.Add(_message);
		commitPanel.Children.Add(commitRow);

		StackPanel top = new();
		top.Children.Add(_toolbar);
		top.Children.Add(_syncRow);
		top.Children.Add(commitPanel);

		Button unstageAll = SmallButton("Unstage All", "Take every staged file out of the next commit");
		unstageAll.Click += async (_, _) => await RunAsync("Unstage All", git.UnstageAllAsync);

		Button stageAll = SmallButton("Stage All", "Put every change in the next commit");
		stageAll.Click += async (_, _) => await RunAsync("Stage All", git.StageAllAsync);

		// A StackPanel sizes the staged list to its content, while the unstaged list sits in a
		// DockPanel so it fills row 2.
		_stagedSection = new StackPanel();
		_stagedSection.Children.Add(SectionHeader(_stagedHeader, unstageAll));
		_stagedSection.Children.Add(_staged);

		DockPanel unstagedSection = new();
		DockPanel unstagedHeader = SectionHeader(_unstagedHeader, stageAll);
		DockPanel.SetDock(unstagedHeader, Avalonia.Controls.Dock.Top);
		unstagedSection.Children.Add(unstagedHeader);
		unstagedSection.Children.Add(_unstaged);

		Grid.SetRow(top, 0);
		Grid.SetRow(_stagedSection, 1);
		Grid.SetRow(unstagedSection, 2);
		_content.Children.Add(top);
		_content.Children.Add(_stagedSection);
		_content.Children.Add(unstagedSection);

		// _empty docks at the top and _content fills the rest; Update keeps exactly one of them
		// visible.
		DockPanel.SetDock(_empty, Avalonia.Controls.Dock.Top);
		Children.Add(_empty);
		Children.Add(_content);

		// Caps the staged list so a long staged set can't push the unstaged list out of view.
		_staged.MaxHeight = 300;
		ConfigureList(_staged, true);
		ConfigureList(_unstaged, false);

		git.StatusChanged += Update;
		// Draws the current state at once instead of waiting for the first StatusChanged.
		Update();
	}

	private static ListBox ChangeList() => new()
	{
		SelectionMode = SelectionMode.Multiple,
		VerticalAlignment = VerticalAlignment.Top
	};

	private static TextBlock Header() => new()
	{
		FontWeight = FontWeight.SemiBold,
		VerticalAlignment = VerticalAlignment.Center
	};

	private static Button SmallButton(string text, string tip)
	{
		Button button = new()
		{
			Content = text,
			Padding = new Thickness(6, 1),
			FontSize = 12
		};
		ToolTip.SetTip(button, tip);
		return button;
	}

	private static DockPanel SectionHeader(TextBlock title, Button action)
	{
		DockPanel header = new() { Margin = new Thickness(6, 6, 6, 2) };
		DockPanel.SetDock(action, Avalonia.Controls.Dock.Right);
		header.Children.Add(action);
		header.Children.Add(title);
		return header;
	}

	/// <summary>
	/// One change's row: its letter, its file name and its folder (or the name it was renamed from).
	/// </summary>
	private static Control Row(GitChange change, string? root)
	{
		// Added, copied and untracked files get the green brush, deleted and conflicted the red
		// one, and every other kind the Modified brush.
		IBrush brush = change.Kind switch
		{
			GitChangeKind.Added or GitChangeKind.Copied or GitChangeKind.Untracked => Added,
			GitChangeKind.Deleted or GitChangeKind.Conflicted => Deleted,
			_ => Modified
		};

		TextBlock name = new()
		{
			Text = Path.GetFileName(change.Path),
			VerticalAlignment = VerticalAlignment.Center
		};

		if (change.Kind == GitChangeKind.Deleted)
			name.TextDecorations = TextDecorations.Strikethrough;

		string location;

		if (change.OriginalPath is string original)
			location = "← " + Path.GetFileName(original);
		else if (root is not null)
		{
			string folder = Path.GetRelativePath(root, Path.GetDirectoryName(change.Path)!);
			location = folder != "." ? folder.Replace('\\', '/') : "";
		}
		else
			location = "";

		TextBlock folderText = new()
		{
			Text = location,
			Opacity = 0.55,
			FontSize = 12,
			VerticalAlignment = VerticalAlignment.Center,
			TextTrimming = TextTrimming.CharacterEllipsis
		};

		TextBlock letter = new()
		{
			Text = change.Letter,
			Foreground = brush,
			FontWeight = FontWeight.SemiBold,
			Width = 14,
			VerticalAlignment = VerticalAlignment.Center
		};

		StackPanel row = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
		row.Children.Add(letter);
		row.Children.Add(name);
		row.Children.Add(folderText);

		ToolTip.SetTip(row, change.OriginalPath is string from ? change.Path + "\n(renamed from " + from + ")" : change.Path);
		return row;
	}

	/// <summary>
	/// Sets up a change list's rows, its double-click compare, its context menu and its Space to stage or unstage.
	/// </summary>
	private void ConfigureList(ListBox list, bool staged)
	{
		// The root is read when each row is built; a null item yields an empty Panel, and false
		// turns off recycling of the template's controls.
		list.ItemTemplate = new FuncDataTemplate<GitChange>((change, _) => change is not null ? Row(change, _git.Status?.Root) : new Panel(), false);

		list.DoubleTapped += async (_, _) =>
		{
			// With multiple selection, SelectedItem is one item, so only one diff is opened.
			if (list.SelectedItem is GitChange change)
				await _compare(change);
		};

		MenuItem compare = new() { Header = "_Compare Changes", Icon = MenuIcons.For("diff") };
		compare.Click += async (_, _) =>
		{
			if (list.SelectedItem is GitChange change)
				await _compare(change);
		};

		MenuItem openFile = new() { Header = "_Open File", Icon = MenuIcons.For("open-file") };
		openFile.Click += async (_, _) =>
		{
			// Deleted files are skipped since there is no file to open; the rest open one after
			// another.
			foreach (GitChange change in Selected(list).Where(c => c.Kind != GitChangeKind.Deleted))
				await _open(change.Path);
		};

		MenuItem stage = new() { Header = staged ? "_Unstage" : "_Stage", Icon = MenuIcons.For(staged ? "remove" : "add") };
		stage.Click += async (_, _) =>
		{
			// The paths are copied before awaiting, so a selection change during the operation has
			// no effect.
			List<string> paths = Selected(list).Select(c => c.Path).ToList();
			await RunAsync(staged ? "Unstage" : "Stage", () => staged ? _git.UnstageAsync(paths) : _git.StageAsync(paths));
		};

		MenuItem discard = new() { Header = "_Discard Changes…", Icon = MenuIcons.For("delete") };
		discard.Click += async (_, _) => await DiscardAsync(Selected(list));

		ContextMenu menu = new();
		menu.Items.Add(compare);
		menu.Items.Add(openFile);
		menu.Items.Add(stage);

		// Discard is offered only in the unstaged list.
		if (!staged)
		{
			menu.Items.Add(new Separator());
			menu.Items.Add(discard);
		}

		list.ContextMenu = menu;
		// The menu doesn't open when nothing is selected, so its items always have a selection to
		// act on.
		menu.Opening += (_, e) => e.Cancel = list.SelectedItems?.Count is null or 0;

		// Space stages in the unstaged list and unstages in the staged one; Handled keeps the
		// ListBox from also treating the key as a selection toggle.
		list.KeyDown += async (_, e) =>
		{
			if (e.Key == Key.Space && Selected(list).Count > 0)
			{
				e.Handled = true;
				List<string> paths = Selected(list).Select(c => c.Path).ToList();
				await RunAsync(staged ? "Unstage" : "Stage", () => staged ? _git.UnstageAsync(paths) : _git.StageAsync(paths));
			}
		};
	}

	/// <summary>
	/// A null SelectedItems gives an empty list.
	/// </summary>
	private static List<GitChange> Selected(ListBox list) => list.SelectedItems?.OfType<GitChange>().ToList() ?? [];

	/// <summary>
	/// Shows the service's current status: the lists, their headers, the branch line and the buttons' states.
	/// </summary>
	private void Update()
	{
		GitStatus? status = _git.Status;

		_empty.IsVisible = status is null;
		_content.IsVisible = status is not null;
		_unavailable.Text = _git.Unavailable ?? "";
		// The initialize button appears only when the unavailable message contains this exact
		// phrase.
		_initialize.IsVisible = _git.Unavailable?.Contains("isn't in a Git repository", StringComparison.Ordinal) ?? false;

		if (status is null)
			return;

		Fill(_staged, status.Staged);
		Fill(_unstaged, status.Unstaged);
		_stagedHeader.Text = $"Staged Changes ({status.Staged.Count})";
		_unstagedHeader.Text = $"Changes ({status.Unstaged.Count})";
		// Hiding an empty staged section gives its space to the unstaged list.
		_stagedSection.IsVisible = status.Staged.Count > 0;

		ToolTip.SetTip(_commit, status.Branch is string branch ? "Commit the staged changes to " + branch + " (Ctrl+Enter)" : "Commit the staged changes (Ctrl+Enter)");

		// For example, branch main tracking origin/main with 2 to pull and 1 to push reads "main →
		// origin/main   ↓2 ↑1"; a null branch reads "Not on a branch".
		_branch.Text = status.Branch is null
			? "Not on a branch"
			: _git.IsSyncing
				? status.Branch + ": syncing…"
				: status.Upstream is string upstream
					? $"{status.Branch} → {upstream}   ↓{status.Behind} ↑{status.Ahead}"
					: status.Branch + " (not published)";

		ToolTip.SetTip(_branch, status.Upstream is string tracked ? $"{status.Behind} commit(s) to pull from {tracked}, {status.Ahead} to push" : "This branch isn't on a remote yet");

		// All three are off while syncing or with no branch; pull also needs an upstream, but push
		// stays on because it publishes an unpublished branch.
		_fetch.IsEnabled = _pull.IsEnabled = _push.IsEnabled = !_git.IsSyncing && status.Branch is not null;
		_pull.IsEnabled &= status.Upstream is not null;

		ToolTip.SetTip(_pull, status.Upstream is string pullFrom ? "Pull: bring in " + pullFrom + "'s new commits" : "Pull (publish the branch first)");
		ToolTip.SetTip(_push, status.Upstream is string pushTo ? "Push your commits to " + pushTo : "Publish: push this branch to the remote and track it");
	}

	/// <summary>
	/// Shows the changes in a list, sorted by path, keeping the files that were selected selected.
	/// </summary>
	private static void Fill(ListBox list, IReadOnlyList<GitChange> changes)
	{
		// Replacing ItemsSource drops the selection, so the paths are saved first,
		// case-insensitively, and the new items with matching paths are reselected.
		HashSet<string> selected = Selected(list).Select(c => c.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);

		list.ItemsSource = changes.OrderBy(c => c.Path, StringComparer.OrdinalIgnoreCase).ToList();

		foreach (GitChange change in changes.Where(c => selected.Contains(c.Path)))
			list.SelectedItems?.Add(change);
	}

	/// <summary>
	/// Commits the staged changes with the message box's text (offering to stage everything when nothing is), then runs the follow-up, if any.
	/// </summary>
	/// <param name="then">What to do after a successful commit - push, or sync - or `null`.</param>
	private async Task CommitAsync(Func<Task<bool>>? then = null)
	{
		// Returns quietly while an operation runs or when there is no status.
		if (_busy || _git.Status is not GitStatus status)
			return;

		// Surrounding whitespace is trimmed, so a message of only spaces counts as empty.
		string message = (_message.Text ?? "").Trim();
		bool amend = _amend.IsChecked == true;

		if (message.Length == 0)
		{
			_shell.SetStatus("Type a commit message first.");
			_message.Focus();
			return;
		}

		// Amend may run with nothing staged, so only a plain commit asks to stage everything.
		if (status.Staged.Count == 0 && !amend)
		{
			if (status.Unstaged.Count == 0)
			{
				_shell.SetStatus("Nothing to commit: there are no changes.");
				return;
			}

			// The reply is compared to the button label without its underscore; any other reply
			// cancels.
			if (await _shell.ShowMessageAsync("Commit", "There are no staged changes. Stage all changes and commit them?", ["_Stage All and Commit", "Cancel"]) != "Stage All and Commit")
				return;

			// If staging fails, RunAsync has already shown the error and the commit is not
			// attempted.
			if (!await RunAsync("Stage All", _git.StageAllAsync))
				return;
		}

		if (await RunAsync("Commit", () => _git.CommitAsync(message, amend)))
		{
			_message.Text = "";
			_amend.IsChecked = false;
			// Only the first line is shown, e.g. "Fix crash\n\nDetails" gives "Committed: Fix
			// crash".
			_shell.SetStatus((amend ? "Amended" : "Committed") + ": " + message.Split('\n')[0]);

			// The push or sync runs only after a successful commit; its result is ignored.
			if (then is not null)
				await then();
		}
	}

	/// <summary>
	/// Discards the changes, after asking: new files go to the trash, the other files are restored by Git.
	/// </summary>
	private async Task DiscardAsync(IReadOnlyList<GitChange> changes)
	{
		if (changes.Count == 0)
			return;

		// New files are moved to the trash, and every other change is restored by Git.
		List<GitChange> untracked = changes.Where(c => c.Kind == GitChangeKind.Untracked).ToList();
		List<GitChange> tracked = changes.Except(untracked).ToList();

		// One file is named in quotes, as in 'a.cs'; several are counted, as in "3 files".
		string what = changes.Count == 1 ? "'" + Path.GetFileName(changes[0].Path) + "'" : $"{changes.Count} files";
		string consequence = untracked.Count > 0
			? "\n\nNew files are moved to the " + Trash.Name + "; changes to other files are lost."
			: "\n\nThe changes are lost; this can't be undone.";

		if (await _shell.ShowMessageAsync("Discard Changes", "Discard the changes to " + what + "?" + consequence, ["_Discard", "Cancel"]) != "Discard")
			return;

		// Each file that can't be trashed is reported on its own and the loop continues; the
		// tracked files are still discarded.
		foreach (GitChange change in untracked)
		{
			try
			{
				Trash.Send(change.Path);
			}
			catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
			{
				await _shell.ShowMessageAsync("Discard Changes", $"'{Path.GetFileName(change.Path)}' couldn't be moved to the {Trash.Name}: {exception.Message}", ["OK"]);
			}
		}

		if (tracked.Count > 0)
			await RunAsync("Discard Changes", () => _git.DiscardAsync(tracked.Select(c => c.Path)));
		else
			await _git.RefreshAsync();
	}

	/// <summary>
	/// Runs one Git operation at a time, showing its error when it fails.
	/// </summary>
	/// <returns>Whether it ran and succeeded.</returns>
	private async Task<bool> RunAsync(string title, Func<Task<GitResult?>> operation)
	{
		// A call made while busy returns false, which callers treat like a failure.
		if (_busy)
			return false;

		_busy = true;

		try
		{
			GitResult? result = await operation();

			if (result is { Succeeded: true })
				return true;

			// A null result means Git couldn't be started; otherwise the result's own message is
			// shown.
			await _shell.ShowMessageAsync(title, result is null ? "Git couldn't be started." : result.Message, ["OK"]);
			return false;
		}
		finally
		{
			// Cleared in finally so an exception from the operation doesn't leave the view busy;
			// the exception still reaches the caller.
			_busy = false;
		}
	}

	/// <summary>
	/// Shared by every row's status letter.
	/// </summary>
	private static readonly IBrush Modified = new SolidColorBrush(Color.FromRgb(192, 138, 30));
	private static readonly IBrush Added = new SolidColorBrush(Color.FromRgb(46, 160, 67));
	private static readonly IBrush Deleted = new SolidColorBrush(Color.FromRgb(208, 58, 47));
}
