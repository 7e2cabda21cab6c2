using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Threading;
using TordaTia.Studio.Services;
using TordaTia.Studio.Services.Git;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
namespace TordaTia.Studio.Views;

using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.VisualTree;

using Sdk;
using Dock = Avalonia.Controls.Dock;
using MenuItem = Avalonia.Controls.MenuItem;

/// <summary>Every folder and file in the project folder, shown under a search box and a view selector: either just the folder that was opened, or the whole solution it belongs to.</summary>
sealed class ProjectExplorerView : DockPanel
{
	/// <summary>
	/// The icons are drawn in a 16-unit box and shown at 13×13.
	/// </summary>
	static readonly Geometry FolderIcon = Geometry.Parse("M1,3 L6,3 L8,5 L15,5 L15,14 L1,14 Z");
	static readonly Geometry FileIcon = Geometry.Parse(
		"M3,1 L10,1 L13,4 L13,15 L3,15 Z");
	static readonly Geometry SolutionIcon = Geometry.Parse("M2,2 L14,2 L14,14 L2,14 Z M4,5 L12,5 L12,7 L4,7 Z M4,9 L12,9 L12,11 L4,11 Z");
	static readonly Geometry ProjectIcon = Geometry.Parse("M2,3 L14,3 L14,14 L2,14 Z M2,3 L5,1 L11,1 L14,3");
	static readonly Geometry DependencyIcon = Geometry.Parse("M8,1 L14,4 L14,11 L8,15 L2,11 L2,4 Z");
	static readonly Geometry ScriptIcon = Geometry.Parse("M4,2 L13,8 L4,14 Z");

	static readonly IBrush FolderBrush = new SolidColorBrush(Color.Parse("#DCB67A")), FileBrush = new SolidColorBrush(Color.Parse("#8A8A8A")),
		SolutionBrush = new SolidColorBrush(Color.Parse("#7E57C2")), ProjectBrush = new SolidColorBrush(Color.Parse("#388A34")),
		DependencyBrush = new SolidColorBrush(Color.Parse("#0288D1")), ScriptBrush = new SolidColorBrush(Color.Parse("#E07A00"));

	/// <summary>The startup project is drawn in bold.</summary>
	static readonly FuncValueConverter<bool, FontWeight> StartupWeight = new(isStartup => isStartup ? FontWeight.Bold : FontWeight.Normal);

	static readonly IBrush GitModified = new SolidColorBrush(Color.FromRgb(192, 138, 30)),
		GitAdded = new SolidColorBrush(Color.FromRgb(46, 160, 67)),
		GitDeleted = new SolidColorBrush(Color.FromRgb(208, 58, 47));

	/// <summary>A file that's ignored by Git is still shown, just faded.</summary>
	static readonly FuncValueConverter<GitFileState, double> GitOpacity = new(state => state == GitFileState.Ignored ? 0.5 : 1);

	/// <summary>A file's single letter for its state with Git.</summary>
	static readonly FuncValueConverter<GitFileState, string> GitLetter = new(state => state switch
	{
		GitFileState.Modified => "M",
		GitFileState.Added => "A",
		GitFileState.Untracked => "U",
		GitFileState.Deleted => "D",
		GitFileState.Conflicted => "!",
		_ => ""
	});

	readonly IShell _shell;
	readonly DocumentService _documents;
	readonly ProjectService _projects;
	readonly BuildTargets _targets;
	readonly TreeView _tree = new();
	readonly ToggleButton _solutionView;
	readonly TextBlock _status = new() { Margin = new Thickness(8, 2), Opacity = 0.7, TextWrapping = TextWrapping.Wrap, IsVisible = false },
		_placeholder = new() { Text = "No project folder is open.\n\nUse File › Open Project Folder… to browse a project.", Margin = new Thickness(12), TextWrapping = TextWrapping.Wrap, Opacity = 0.7 },
		_searchNote = new() { Margin = new Thickness(8, 2), Opacity = 0.7, TextWrapping = TextWrapping.Wrap, IsVisible = false };
	readonly TextBox _search;
	readonly DispatcherTimer _refreshTimer = new() { Interval = TimeSpan.FromMilliseconds(300) };
	readonly DispatcherTimer _searchTimer = new() { Interval = TimeSpan.FromMilliseconds(200) };

	/// <summary>The search running right now, or <c>null</c>.</summary>
	CancellationTokenSource? _searching;

	/// <summary>The matching tree, while the search has taken over the tree.</summary>
	FileNode? _searchRoot;

	/// <summary>
	/// Entries are compared case-sensitively.
	/// </summary>
	readonly HashSet<string> _expandedInSolution = new(StringComparer.Ordinal);
	FolderWatcher? _watcher;

	FileNode? _folderRoot, _solutionRoot;

	/// <summary>The last solution tree turned into nodes, to tell a project being added or removed apart from a rebuild of one that's already there.</summary>
	ProjectNode? _shownTree;

	/// <param name="shell">What prompts, dialogs and the status bar are handled by.</param>
	/// <param name="documents">Editing and saving files when you open one from the tree.</param>
	/// <param name="projects">The solution projects in the current folder are resolved by.</param>
	/// <param name="targets">Which project is the startup project, so the tree can show it.</param>
	public ProjectExplorerView(IShell shell, DocumentService documents, ProjectService projects, BuildTargets targets)
	{
		_shell = shell;
		_documents = documents;
		_projects = projects;
		_targets = targets;
		// Only the solution and search trees can hold projects, so only they are re-marked when
		// the startup project changes.
		targets.Changed += () =>
		{
			_solutionRoot?.MarkStartup(targets.IsStartupProject);
			_searchRoot?.MarkStartup(targets.IsStartupProject);
		};

		var toolbar = new ToolWindowToolbar(name => MenuIcons.Create(name));
		_search = toolbar.AddSearch("Search files", "Show the files whose names have this in them; * and ? match any characters (*.cs)");
		// Restarting the timer on each change means the search runs only once typing pauses for
		// 200 ms.
		_search.TextChanged += (_, _) => { _searchTimer.Stop(); _searchTimer.Start(); };
		_search.KeyDown += (_, e) =>
		{
			// Down moves from the box into the tree.
			if (e.Key == Key.Down && _tree.ItemCount > 0)
			{
				// With nothing selected, focus goes to the root's row, which is the tree's single
				// item.
				_tree.SelectedItem ??= ShownRoot;
				(_tree.ContainerFromItem(_tree.SelectedItem) ?? (Control)_tree).Focus();
				e.Handled = true;
			}
		};
		// The timer stops itself so that each pause in typing gives a single tick.
		_searchTimer.Tick += (_, _) => { _searchTimer.Stop(); ShowRoot(); };

		// Which folder the tree's showing: the project folder the folder was opened as, or the whole solution it's one project of.
		toolbar.AddRight(_solutionView = new ToggleButton { Content = MenuIcons.For("solution-view"), Padding = new Thickness(5, 3), IsChecked = true, IsVisible = false }, "Solution view");
		AutomationProperties.SetName(_solutionView, "Solution view");
		_solutionView.IsCheckedChanged += (_, _) => ShowRoot();
		// Refresh also reloads the projects, so the solution tree is rebuilt along with the
		// folder.
		toolbar.AddRight("refresh", "Refresh").Click += (_, _) => { Refresh(); _projects.Reload(); };
		DockPanel.SetDock(toolbar, Dock.Top);
		Children.Add(toolbar);
		DockPanel.SetDock(_status, Dock.Top);
		Children.Add(_status);
		DockPanel.SetDock(_searchNote, Dock.Top);
		Children.Add(_searchNote);

		// A null item gets an empty panel rather than a row.
		_tree.ItemTemplate = new FuncTreeDataTemplate<FileNode>(
			(node, _) => node is null ? new Panel() : CreateRow(node),
			node => node.Children);
		// TwoWay keeps node.IsExpanded and the row in step both ways. Code that sets IsExpanded
		// opens the row, and CollectExpanded sees rows the user opened.
		_tree.Styles.Add(new Style(x => x.OfType<TreeViewItem>())
		{
			Setters = { new Setter(TreeViewItem.IsExpandedProperty, new Binding(nameof(FileNode.IsExpanded)) { Mode = BindingMode.TwoWay }) }
		});

		// Nodes with an empty FullPath are reported as nothing selected.
		_tree.SelectionChanged += (_, _) => SelectionChanged?.Invoke(Selected?.FullPath is { Length: > 0 } path ? path : null);
		// handledEventsToo is true, so this still runs after the TreeViewItem has handled the
		// double tap itself. Only childless nodes or files open, so a folder's own expand toggle
		// isn't doubled.
		_tree.AddHandler(InputElement.DoubleTappedEvent, (_, _) =>
		{
			if (Selected is { IsOpenable: true } node && (node.Children.Count is 0 || node.IsFile))
			{
				// A file with children opens and also toggles its own rows.
				if (node.Children.Count > 0) node.IsExpanded = !node.IsExpanded;
				FileActivated?.Invoke(node.FullPath);
			}
		}, RoutingStrategies.Bubble, true);
		// Tunnelling sees Enter, F2 and Delete before the TreeView's own key handling can consume
		// them.
		_tree.AddHandler(InputElement.KeyDownEvent, OnTreeKeyDown, RoutingStrategies.Tunnel);

		// Right-clicking a row selects it first, so the menu acts on the row under the pointer.
		_tree.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
		{
			// This tunnels so the selection changes before the context menu opens and reads
			// Selected.
			if (e.GetCurrentPoint(_tree).Properties.IsRightButtonPressed &&
				e.Source is Visual visual && visual.FindAncestorOfType<TreeViewItem>(true)?.DataContext is FileNode node)
				_tree.SelectedItem = node;
		}, RoutingStrategies.Tunnel);
		_tree.ContextMenu = CreateContextMenu();
		_refreshTimer.Tick += (_, _) => { _refreshTimer.Stop(); Refresh(); };
		projects.Changed += OnProjectsChanged;
		Children.Add(new Panel { Children = { _tree, _placeholder } });
	}

	/// <summary>Raised with the full path of the file that was chosen, to be opened in the editor.</summary>
	public event Action<string>? FileActivated;

	/// <summary>Raised with the full path of the selected file, or <c>null</c> when nothing is selected.</summary>
	public event Action<string>? SelectionChanged;

	public event Action<ProjectNode>? PropertiesRequested;
	public event Action<string>? HistoryRequested;
	public event Action<string, bool>? PreviewRequested;

	/// <summary>Raised with the path of the project whose run settings are to be shown.</summary>
	public event Action<string>? RunSettingsRequested;

	public event Action<ProjectNode>? NewProjectRequested;

	public event Action<ProjectNode, IReadOnlyList<string>>? ExistingProjectRequested;

	FileNode? Selected => _tree.SelectedItem is FileNode { IsPlaceholder: false } node ? node : null;

	/// <summary>
	/// Solution view falls back on the folder when no solution tree has been loaded.
	/// </summary>
	FileNode? ActiveRoot => _solutionView.IsChecked == true && _solutionRoot is not null ? _solutionRoot : _folderRoot;

	/// <summary>While there's text in the search box, the tree shows only the matching files; otherwise it shows the whole of whichever folder the toolbar above the tree is set to.</summary>
	FileNode? ShownRoot => _searchRoot ?? ActiveRoot;

	/// <summary>
	/// The roots are excluded from rename and delete.
	/// </summary>
	bool IsRoot(FileNode node) => node == ActiveRoot || node == _searchRoot;

	/// <summary>What's been typed to search for, trimmed; empty when nothing has been typed.</summary>
	string SearchText => (_search.Text ?? "").Trim();

	/// <summary>Opens a project folder in the tree, or clears it when none is open.</summary>
	public void SetRoot(string? path)
	{
		_watcher?.Dispose();
		_watcher = null;
		_placeholder.IsVisible = path is null;
		// A newly opened folder starts with its top level showing.
		_folderRoot = path is not null ? new FileNode(path, true) { IsExpanded = true } : null;
		_solutionRoot = null;
		_shownTree = null;
		// Expanded rows from a previous folder's solution aren't carried over to a new one.
		_expandedInSolution.Clear();
		// Setting this may raise IsCheckedChanged and call ShowRoot early. That is harmless
		// because the roots are already reset.
		_solutionView.IsChecked = true;
		// Clearing the text raises TextChanged, which restarts the search timer. Stopping the
		// timer after that keeps a stale search from firing once ShowRoot below has run.
		_search.Text = "";
		_searchTimer.Stop();
		ShowRoot();
		if (path is not null) Watch(path);
	}

	/// <summary>Re-reads the whole tree from disk — the refresh button does this.</summary>
	public void Refresh()
	{
		ActiveRoot?.Refresh();
		// The search's matches were taken from the tree before the re-read, so they are searched
		// again to pick up added or removed files.
		if (SearchText.Length > 0) ShowRoot();
	}

	void OnProjectsChanged()
	{
		_status.Text = _projects.Status ?? "";
		_status.IsVisible = _projects.Status is not null;
		// A solution folder is where Solution view is on offer; anywhere else keeps it hidden.
		_solutionView.IsVisible = _projects.System is not null;

		// The same tree object means only the status or startup changed, so the existing nodes and
		// their expanded state stay as they are. A different object means the project tree was
		// reloaded.
		if (!ReferenceEquals(_projects.Tree, _shownTree))
		{
			_shownTree = _projects.Tree;
			// This has to run before the old root is replaced, since it reads which rows were
			// expanded in it. The new root reopens those rows.
			_solutionRoot?.CollectExpanded(_expandedInSolution);
			_solutionRoot = _shownTree is null ? null : new FileNode(_shownTree, null, _expandedInSolution);
			_solutionRoot?.MarkStartup(_targets.IsStartupProject);
		}
		ShowRoot();
	}

	/// <summary>Points the tree at whichever folder the toolbar above it is set to, or at the search's matches while something's been typed into the box.</summary>
	void ShowRoot()
	{
		_searching?.Cancel();
		_searching = null;
		if (SearchText.Length == 0 || ActiveRoot is null)
		{
			_searchRoot = null;
			_searchNote.IsVisible = false;
			// The tree always has a single top item: the root itself.
			_tree.ItemsSource = ActiveRoot is { } root ? new[] { root } : null;
			return;
		}

		_ = SearchAsync(ActiveRoot, SearchText);
	}

	/// <summary>Finds the files whose name has what was typed in it, off the window's thread so it doesn't freeze while a folder is read from disk, and only shows them if that's still what was asked for. Every search but the latest is cancelled, so typing doesn't queue one search per keystroke.</summary>
	async Task SearchAsync(FileNode root, string text)
	{
		// The local copy lets this search recognise later whether it is still the latest one:
		// ShowRoot cancels whatever _searching holds before a newer search replaces it.
		var searching = _searching = new CancellationTokenSource();
		var matches = FileNode.NameMatcher(text);
		FileNode? found;
		int matchesFound;
		try
		{
			(found, matchesFound) = await Task.Run(() =>
			{
				// Filter counts this down as it finds matches, and what is left comes back as
				// matchesFound. At zero or below, the 1000-match cap was hit and the note below
				// says so.
				var remaining = 1000;
				return (root.Filter(matches, ref remaining, searching.Token), remaining);
			}, searching.Token);
		}
		catch (OperationCanceledException) { return; }
		// The results are dropped if a newer search cancelled this one, or if the view switched to
		// the other root meanwhile. _searching is left alone here because a newer search may own
		// it.
		if (searching.IsCancellationRequested || root != ActiveRoot) return;
		// Cleared only once this search is known to be the latest, so it never drops a newer
		// search's token.
		_searching = null;

		_searchRoot = found;
		// The matching nodes get their Git states before they are shown, so their rows are
		// coloured from the start.
		if (found is not null && GitStateOf is { } stateOf) found.UpdateGitStates(stateOf);
		_tree.ItemsSource = found is null ? null : new[] { found };
		_searchNote.Text = found is null ? $"No files match '{text}'."
			: matchesFound <= 0 ? $"Showing the first {1000:N0} matches. Type more to narrow them down."
			: "";
		_searchNote.IsVisible = _searchNote.Text.Length > 0;
	}

	/// <summary>
	/// Only names are watched, because content changes don't add or remove rows.
	/// </summary>
	void Watch(string path) => _watcher = FolderWatcher.TryStart(path, NotifyFilters.FileName | NotifyFilters.DirectoryName,
		OnFileSystemChanged, RefreshSoon);

	/// <summary>A file rewritten in place doesn't change which rows there are, so that's left out, as is anything under a hidden path.</summary>
	void OnFileSystemChanged(FileSystemEventArgs e)
	{
		// Hidden is judged on the path relative to the opened folder, not on the full path.
		if (e.ChangeType == WatcherChangeTypes.Changed ||
			_folderRoot is null || FileNode.IsHiddenPath(Path.GetRelativePath(_folderRoot.FullPath, e.FullPath))) return;
		RefreshSoon();
	}

	/// <summary>Changes come a few files at a time, so the explorer waits a moment and then re-reads the whole thing once.</summary>
	void RefreshSoon() => Dispatcher.UIThread.Post(() => { _refreshTimer.Stop(); _refreshTimer.Start(); });

	/// <summary>
	/// The case order matters. Alt+Enter is checked first. A file opens even when it has children.
	/// Other nodes with children toggle. Only childless openable nodes open last. Keys not handled
	/// return early and go on to the tree.
	/// </summary>
	void OnTreeKeyDown(object? sender, KeyEventArgs e)
	{
		if (Selected is not { } node) return;
		switch (e.Key)
		{
			case Key.Enter when e.KeyModifiers == KeyModifiers.Alt && node.Project is { Kind: ProjectNodeKind.Project } owner:
				PropertiesRequested?.Invoke(owner);
				break;
			case Key.Enter when node.IsFile && node.IsOpenable:
				FileActivated?.Invoke(node.FullPath);
				break;
			case Key.Enter when node.Children.Count > 0:
				node.IsExpanded = !node.IsExpanded;
				break;
			case Key.Enter when node.IsOpenable:
				FileActivated?.Invoke(node.FullPath);
				break;
			case Key.F2 when node.IsFileSystemEntry:
				_ = RenameAsync(node);
				break;
			case Key.Delete when node.IsFileSystemEntry:
				_ = DeleteAsync(node);
				break;
			default: return;
		}
		e.Handled = true;
	}

	ContextMenu CreateContextMenu()
	{
		MenuItem Command(string header, Func<FileNode, Task> action, string? gesture = null, string? icon = null)
		{
			var item = new MenuItem { Header = header, InputGesture = gesture is null ? null : KeyGesture.Parse(gesture), Icon = MenuIcons.For(icon) };
			item.Click += async (_, _) => { if (Selected is { } node) await action(node); };
			return item;
		}

		var open = Command("_Open", node => { if (node.IsOpenable) FileActivated?.Invoke(node.FullPath); return Task.CompletedTask; }, null, "open-file");
		var preview = Command("Open Pre_view", node => { PreviewRequested?.Invoke(node.FullPath, false); return Task.CompletedTask; }, null, "preview");
		var previewToSide = Command("Open Preview to the _Side", node => { PreviewRequested?.Invoke(node.FullPath, true); return Task.CompletedTask; }, null, "split-horizontal");
		var newFile = Command("New _File…", node => CreateAsync(node, false), null, "new-file");
		var newFolder = Command("New Fol_der…", node => CreateAsync(node, true), null, "new-folder");
		var rename = Command("Re_name…", RenameAsync, "F2", "rename");
		var delete = Command("_Delete", DeleteAsync, "Delete", "delete");
		var startup = Command("Set as Start_up Project", node => { _targets.SetStartupProject(node.FullPath); return Task.CompletedTask; }, icon: null);
		var runSettings = Command("Run Se_ttings…", node => { RunSettingsRequested?.Invoke(node.FullPath); return Task.CompletedTask; }, icon: "settings");
		var history = Command("View _History", node => { HistoryRequested?.Invoke(node.FullPath); return Task.CompletedTask; }, icon: "history");
		var copyPath = Command("Copy _Path", CopyPathAsync, icon: "copy");
		var properties = Command("P_roperties…", node => { if (node.Project is { } project) PropertiesRequested?.Invoke(project); return Task.CompletedTask; }, "Alt+Enter", "properties");
		var propertiesSeparator = new Separator();
		var systemCommands = new List<Control>();
		// Adds a project to the solution, or an item to a project.
		var @add = new MenuItem { Header = "_Add", Icon = MenuIcons.For("add") };
		var reveal = Command("Open Containing _Folder", RevealAsync, icon: "open-folder");
		var menu = new ContextMenu
		{
			Items = { open, preview, previewToSide, startup, runSettings, new Separator(), @add, newFile, newFolder, new Separator(), rename, delete, new Separator(), history, copyPath, reveal,
				propertiesSeparator, properties, }
		};
		// Click handlers of the items rebuilt each time the menu opens, so they can be detached again.
		var pluginClicks = new List<(MenuItem Item, EventHandler<RoutedEventArgs> Handler)>();
		void Track(MenuItem item, EventHandler<RoutedEventArgs> handler)
		{
			item.Click += handler;
			pluginClicks.Add((item, handler));
		}
		void ClearPluginClicks()
		{
			foreach (var (item, handler) in pluginClicks) item.Click -= handler;
			pluginClicks.Clear();
		}
		// Detached once the menu has finished raising its events, not while it's still closing.
		menu.Closed += (_, _) => Dispatcher.UIThread.Post(ClearPluginClicks, DispatcherPriority.Background);

		// Fits the menu to what was right-clicked: which commands apply, what can be added there, and what the project system offers for it.
		menu.Opening += (_, e) =>
		{
			// With no selection, or only a placeholder row selected, the menu doesn't open at all.
			if (Selected is not { } node) { e.Cancel = true; return; }
			// Handlers from the previous opening are detached here too, in case the Closed
			// callback posted earlier hasn't run yet.
			ClearPluginClicks();
			var owner = node.OwningProject;
			// On a solution node, the node itself is the solution. Otherwise its owner is used.
			var solution = node.Project?.Kind == ProjectNodeKind.Solution ? node.Project : owner;
			IReadOnlyList<string> extensions = solution is null ? [] : AddableProjectExtensionsFor(solution);

			open.IsVisible = node.IsOpenable;
			preview.IsVisible = previewToSide.IsVisible = node.IsFile;
			newFile.IsVisible = newFolder.IsVisible = node.TargetDirectory is not null;
			rename.IsVisible = delete.IsVisible = node.IsFileSystemEntry && !IsRoot(node);
			copyPath.IsVisible = reveal.IsVisible = node.IsFileSystemEntry;
			startup.IsVisible = runSettings.IsVisible = node.Project is { Kind: ProjectNodeKind.Project };
			// A missing IsInRepository counts as not in a repository.
			history.IsVisible = IsInRepository?.Invoke(node.FullPath) == true;
			properties.IsVisible = propertiesSeparator.IsVisible = node.Project is not null;

			@add.Items.Clear();
			if (solution is not null && extensions.Count > 0)
			{
				var newProject = new MenuItem { Header = "_New Project…" };
				Track(newProject, (_, _) => NewProjectRequested?.Invoke(solution));
				var existingProject = new MenuItem { Header = "_Existing Project…" };
				Track(existingProject, (_, _) => ExistingProjectRequested?.Invoke(solution, extensions));
				@add.Items.Add(newProject);
				@add.Items.Add(existingProject);
			}
			if (owner is not null)
			{
				var templates = ItemTemplatesFor(owner);
				// The separator goes in only when project entries already sit above the templates.
				if (templates.Count > 0 && @add.Items.Count > 0) @add.Items.Add(new Separator());
				foreach (var template in templates)
				{
					var item = new MenuItem { Header = $"New {template.Name}…" };
					Track(item, async (_, _) => await AddItemAsync(node, owner, template));
					@add.Items.Add(item);
				}
			}
			@add.IsVisible = @add.Items.Count > 0;

			// The project system's own commands for this node go just above Properties.
			foreach (var control in systemCommands) menu.Items.Remove(control);
			systemCommands.Clear();
			foreach (var command in CommandsFor(node))
			{
				var item = new MenuItem { Header = command.Title };
				Track(item, async (_, _) =>
				{
					try { await command.Execute(); }
					catch (Exception ex)
					{
						Log.Write($"'{command.Title}' failed: {ex}");
						// The trailing ellipsis or dots are trimmed for the message title:
						// "Publish…" becomes "Publish".
						await _shell.ShowMessageAsync(command.Title.TrimEnd('…', '.'), ex.Message, "OK");
					}
				});
				systemCommands.Add(item);
			}
			// The index moves forward with each insert, so the commands keep their order just
			// above the separator.
			var at = menu.Items.IndexOf(propertiesSeparator);
			foreach (var control in systemCommands) menu.Items.Insert(at++, control);
		};
		return menu;
	}

	/// <summary>The commands the project system offers for the node, or none when it fails to list them.</summary>
	IReadOnlyList<ProjectCommand> CommandsFor(FileNode node)
	{
		// A failing project system is logged and offers nothing, so the menu still opens.
		if (node.Project is not { } project || _projects.System is not { } system) return [];
		try { return system.GetCommands(project); }
		catch (Exception ex)
		{
			Log.Write($"{system.DisplayName} failed to list commands: {ex}");
			return [];
		}
	}

	IReadOnlyList<string> AddableProjectExtensionsFor(ProjectNode solution)
	{
		if (_projects.System is not { } system) return [];
		try { return system.GetAddableProjectExtensions(solution); }
		catch (Exception ex)
		{
			Log.Write($"{system.DisplayName} failed to list project kinds: {ex}");
			return [];
		}
	}

	IReadOnlyList<ProjectItemTemplate> ItemTemplatesFor(ProjectNode project)
	{
		if (_projects.System is not { } system) return [];
		try { return system.GetItemTemplates(project); }
		catch (Exception ex)
		{
			Log.Write($"{system.DisplayName} failed to list item templates: {ex}");
			return [];
		}
	}

	async Task AddItemAsync(FileNode node, ProjectNode project, ProjectItemTemplate template)
	{
		if (node.TargetDirectory is not { } directory) return;
		var title = "Add " + template.Name;
		// The suggestion is the first of DefaultName1…DefaultName1000 not yet on disk. If
		// Class1.cs exists, it suggests Class2. If all 1000 are taken, it falls back to the bare
		// DefaultName.
		var suggestion = Enumerable.Range(1, 1000).Select(i => template.DefaultName + i)
			.FirstOrDefault(name => !File.Exists(Path.Combine(directory, name + template.Extension))) ?? template.DefaultName;
		var answer = await _shell.PromptAsync(title, template.Name + " name (in " + Path.GetFileName(directory) + "):", suggestion);
		var name = answer?.Trim();
		if (string.IsNullOrEmpty(name)) return;
		// An extension typed by the user is stripped so it isn't doubled: "Foo.cs" becomes "Foo",
		// then "Foo.cs".
		if (template.Extension.Length > 0 && name.EndsWith(template.Extension, StringComparison.OrdinalIgnoreCase))
			name = name[..^template.Extension.Length];
		// The name can become empty after stripping, for example when only ".cs" was typed.
		if (name.Length is 0 || !await ValidateNameAsync(name + template.Extension)) return;
		if (File.Exists(Path.Combine(directory, name + template.Extension)))
		{
			await _shell.ShowMessageAsync(title, $"'{name}{template.Extension}' already exists.", "OK");
			return;
		}

		string file;
		try { file = await template.Create(new ProjectItemRequest(name, directory, project)); }
		catch (Exception ex)
		{
			Log.Write($"'{title}' failed: {ex}");
			await _shell.ShowMessageAsync(title, ex.Message, "OK");
			return;
		}
		node.IsExpanded = true;
		// The returned path is opened only if the template actually left a file there.
		if (File.Exists(file)) FileActivated?.Invoke(file);
	}

	async Task CreateAsync(FileNode node, bool folder)
	{
		if (node.TargetDirectory is not { } directory) return;
		var kind = folder ? "Folder" : "File";
		var answer = await _shell.PromptAsync("New " + kind, kind + " name (in " + Path.GetFileName(directory) + "):", "");
		var name = answer?.Trim();
		if (string.IsNullOrEmpty(name) || !await ValidateNameAsync(name)) return;
		var path = Path.Combine(directory, name);
		// Both are checked, since a file and a folder can't share a name in one directory.
		if (File.Exists(path) || Directory.Exists(path))
		{
			await _shell.ShowMessageAsync("New " + kind, $"'{name}' already exists.", "OK");
			return;
		}
		await TryFileOperationAsync("New " + kind, () => { if (folder) Directory.CreateDirectory(path); else File.WriteAllText(path, ""); });
		node.IsExpanded = true;
		// The result of the operation is ignored. This existence check is what keeps a failed
		// create from opening anything.
		if (!folder && File.Exists(path)) FileActivated?.Invoke(path);
	}

	async Task RenameAsync(FileNode node)
	{
		if (!node.IsFileSystemEntry || IsRoot(node)) return;
		var answer = await _shell.PromptAsync("Rename", "New name:", node.Name);
		var name = answer?.Trim();
		if (string.IsNullOrEmpty(name) || name == node.Name || !await ValidateNameAsync(name)) return;
		var newPath = Path.Combine(Path.GetDirectoryName(node.FullPath)!, name);
		if (await TryFileOperationAsync("Rename", () => { if (node.IsDirectory) Directory.Move(node.FullPath, newPath); else File.Move(node.FullPath, newPath); }))
			_documents.OnPathRenamed(node.FullPath, newPath);
	}

	async Task DeleteAsync(FileNode node)
	{
		if (!node.IsFileSystemEntry || IsRoot(node)) return;
		// The button is labelled "_Delete" and its answer compared as "Delete". Anything else,
		// including Cancel, stops here.
		if (await _shell.ShowMessageAsync("Delete", $"Delete '{node.Name}'?\n\nIt will be moved to the {Trash.Name}.", "_Delete", "Cancel") != "Delete") return;
		// The early return after a successful trash skips the permanent delete below.
		try { Trash.Send(node.FullPath); Refresh(); return; }
		// When it can't go to the trash, it's deleted for good, but only if the user agrees to that.
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or DllNotFoundException or EntryPointNotFoundException)
		{
			Log.Write($"Moving {node.FullPath} to the {Trash.Name} failed: {ex.Message}");
			if (await _shell.ShowMessageAsync("Delete", $"'{node.Name}' couldn't be moved to the {Trash.Name}.\n\n{ex.Message}\n\nDelete it permanently instead? This cannot be undone.",
				"Cancel", "Delete _Permanently") != "Delete Permanently") return;
		}
		// A folder is deleted with everything in it.
		await TryFileOperationAsync("Delete", () => { if (node.IsDirectory) Directory.Delete(node.FullPath, true); else File.Delete(node.FullPath); });
	}

	async Task CopyPathAsync(FileNode node)
	{
		if (TopLevel.GetTopLevel(this)?.Clipboard is { } clipboard)
		{
			await clipboard.SetTextAsync(node.FullPath);
			_shell.SetStatus("Copied " + node.FullPath);
		}
	}

	async Task RevealAsync(FileNode node)
	{
		// For a file, its parent folder is the one revealed.
		var dir = node.IsDirectory ? node.FullPath : Path.GetDirectoryName(node.FullPath)!;
		if (TopLevel.GetTopLevel(this)?.Launcher is { } launcher)
			await launcher.LaunchDirectoryInfoAsync(new DirectoryInfo(dir));
	}

	async Task<bool> ValidateNameAsync(string name)
	{
		// "." and ".." contain no invalid characters but would name the folder itself or its
		// parent.
		if (name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && name is not "." and not "..") return true;
		await _shell.ShowMessageAsync("Invalid Name", $"'{name}' is not a valid file or folder name.", "OK");
		return false;
	}

	/// <summary>Performs a file operation, refreshing on success and showing the reason when the system refuses.</summary>
	async Task<bool> TryFileOperationAsync(string title, Action operation)
	{
		// Only IO and access failures become a message. Refresh runs only after the operation
		// succeeded.
		try { operation(); Refresh(); return true; }
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			await _shell.ShowMessageAsync(title, ex.Message, "OK");
			return false;
		}
	}

	/// <summary>The colour a file's name takes for its state with Git, or <c>null</c> to leave its own colour.</summary>
	static IBrush? GitBrush(GitFileState state) => state switch
	{
		GitFileState.Modified or GitFileState.ContainsChanges => GitModified,
		GitFileState.Added or GitFileState.Untracked => GitAdded,
		GitFileState.Deleted or GitFileState.Conflicted => GitDeleted,
		_ => null
	};

	/// <summary>Colours a text by its file's state with Git, and follows that state as it changes while the text is shown.</summary>
	static void ColourByGitState(TextBlock text, FileNode node)
	{
		// Clearing the value restores whatever foreground the row would have without a Git colour.
		void Colour() { if (GitBrush(node.GitState) is { } brush) text.Foreground = brush; else text.ClearValue(TextBlock.ForegroundProperty); }
		// The subscription lasts only while the text is shown, so the node doesn't hold detached
		// rows. Colouring on attach picks up changes made while detached.
		text.AttachedToVisualTree += (_, _) => { Colour(); node.PropertyChanged += Changed; };
		text.DetachedFromVisualTree += (_, _) => node.PropertyChanged -= Changed;
		void Changed(object? sender, PropertyChangedEventArgs e) { if (e.PropertyName == nameof(FileNode.GitState)) Colour(); }
	}

	/// <summary>Brings every shown file's state with Git up to date, once a (re)load has settled.</summary>
	public void RefreshGitStates()
	{
		if (GitStateOf is { } stateOf) ShownRoot?.UpdateGitStates(stateOf);
	}

	/// <summary>Asks Git for the state of the file at a path; <c>null</c> when there's no repository to ask, and then the rows show no Git state.</summary>
	public Func<string, GitFileState>? GitStateOf { get; set; }

	/// <summary>Whether a path is inside the opened folder's Git repository at all.</summary>
	public Func<string, bool>? IsInRepository { get; set; }

	Control CreateRow(FileNode node)
	{
		// Nodes with no Git path are never looked up. The state is read once, when the row is
		// built, and later changes come through RefreshGitStates.
		if (GitStateOf is { } stateOf && node.GitPath.Length > 0) node.GitState = stateOf(node.GitPath);
		return CreateRowCore(node);
	}

	/// <summary>A row's icon says what it is, and the startup project's name is in bold.</summary>
	static Control CreateRowCore(FileNode node)
	{
		// Nodes outside the project system have no kind and are told apart only by whether they
		// are directories.
		var (icon, brush) = node.Project?.Kind switch
		{
			ProjectNodeKind.Solution => (SolutionIcon, SolutionBrush),
			ProjectNodeKind.SolutionFolder or ProjectNodeKind.Folder => (FolderIcon, FolderBrush),
			ProjectNodeKind.Project => (ProjectIcon, ProjectBrush),
			ProjectNodeKind.Dependencies or ProjectNodeKind.Dependency or ProjectNodeKind.Package => (DependencyIcon, DependencyBrush),
			ProjectNodeKind.Script or ProjectNodeKind.Executable => (ScriptIcon, ScriptBrush),
			ProjectNodeKind.File => (FileIcon, FileBrush),
			_ => node.IsDirectory ? (FolderIcon, FolderBrush) : (FileIcon, FileBrush),
		};

		var label = new TextBlock { Text = node.Name, VerticalAlignment = VerticalAlignment.Center };
		// These bindings have no source, so they read the node through the row's DataContext.
		label[!TextBlock.FontWeightProperty] = new Binding(nameof(FileNode.IsStartup)) { Converter = StartupWeight };
		ColourByGitState(label, node);
		var row = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Spacing = 6,
			Children =
			{
				new PathIcon { Data = icon, Width = 13, Height = 13, Foreground = brush, IsVisible = !node.IsPlaceholder },
				label,
			}
		};
		// The fading applies to the whole row, not just the name.
		row[!Visual.OpacityProperty] = new Binding(nameof(FileNode.GitState)) { Converter = GitOpacity };

		// A project's detail goes after its name, faded.
		if (node.Project?.Detail is { Length: > 0 } detail)
			row.Children.Add(new TextBlock { Text = detail, Opacity = 0.55, VerticalAlignment = VerticalAlignment.Center });

		// A letter after the name tells what Git has to say about the file.
		var change = new TextBlock { FontSize = 11, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center };
		change[!TextBlock.TextProperty] = new Binding(nameof(FileNode.GitState)) { Converter = GitLetter };
		ColourByGitState(change, node);
		row.Children.Add(change);
		return row;
	}
}
