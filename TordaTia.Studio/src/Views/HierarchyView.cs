using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using TordaTia.Studio.Services.Lsp;

namespace TordaTia.Studio.Views;

/// <summary>
/// The Call/Type Hierarchy pane: the symbol being explored, with a Callers-Callees (or
/// Base-Derived) tree under it that browses lazily — the server is only asked for the
/// children of an item once it's expanded. Double-clicking (or Enter on) an item opens
/// it — or, when climbing a call tree, the exact position the call was made from. Lazy
/// loading is what makes this work on big workspaces: a full transitive call hierarchy
/// would ask the language server to resolve practically the whole solution at once,
/// which it times out on.
/// </summary>
internal sealed class HierarchyView : DockPanel
{
    private readonly Func<IHierarchySource, LspHierarchyItem, LspRange, Task> _navigate;
    private readonly Func<string?> _workspaceRoot;
    private readonly TextBlock _title;
    private readonly ComboBox _direction;
    private readonly TreeView _tree;
    private IHierarchySource? _source;
    private IReadOnlyList<LspHierarchyItem> _roots = [];
    private bool _types;
    private bool _showing; // suppresses a rebuild while the controls are repopulated

    public HierarchyView(Func<IHierarchySource, LspHierarchyItem, LspRange, Task> navigate,
        Func<string?> workspaceRoot)
    {
        _navigate = navigate;
        _workspaceRoot = workspaceRoot;

        _title = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Text = "Use View Call Hierarchy (Shift+Alt+H) or View Type Hierarchy (Shift+Alt+T) on a symbol."
        };
        _direction = new ComboBox { MinWidth = 150, IsVisible = false };

        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Margin = new Thickness(8, 4) };
        header.Children.Add(_direction);
        header.Children.Add(_title);
        DockPanel.SetDock(header, Avalonia.Controls.Dock.Top);
        Children.Add(header);
        // Show sets ItemsSource and SelectedIndex while _showing is true, so the picker's own
        // change events cannot rebuild from half-updated state; Show rebuilds once at the end.
        _direction.SelectionChanged += (_, _) => { if (!_showing) Rebuild(); };

        _tree = new TreeView();
        _tree.ItemTemplate = new FuncTreeDataTemplate<Node>(
            (node, _) => node is null ? new Panel() : CreateRow(node),
            node => node.Children);
        // Two-way binding ties each TreeViewItem to Node.IsExpanded: a user expanding a row starts
        // its load, and setting the flag from code expands the row.
        _tree.Styles.Add(new Style(x => x.OfType<TreeViewItem>())
        {
            Setters =
            {
                new Setter(TreeViewItem.IsExpandedProperty, new Avalonia.Data.Binding("IsExpanded")
                {
                    Mode = Avalonia.Data.BindingMode.TwoWay
                })
            }
        });
        // handledEventsToo is true, so the double-tap still arrives when an inner control has
        // already marked it handled.
        _tree.AddHandler(InputElement.DoubleTappedEvent, (_, _) => GoToSelectedAsync(), RoutingStrategies.Direct | RoutingStrategies.Bubble, true);
        _tree.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                _ = GoToSelectedAsync();
            }
        };
        Children.Add(_tree);
    }

    /// True while showing callers (or base types) — climbing repeats the call at the
    /// position it was made from, which is what a level of the tree means to you.
    public bool Upward => _direction.SelectedIndex <= 0;

    internal IReadOnlyList<Node> Nodes => _tree.ItemsSource as IReadOnlyList<Node> ?? [];

    /// Shows the roots of a hierarchy, with a direction picker for everything that
    /// climbs out of them.
    public void Show(IHierarchySource source, IReadOnlyList<LspHierarchyItem> roots, bool types)
    {
        _source = source;
        _roots = roots;
        _types = types;
        _showing = true;
        // The cast gives both branches one type. Index 0 is always the upward direction, which
        // Upward and SetUpward rely on.
        _direction.ItemsSource = types
            ? (string[])["Base types", "Derived types"]
            : ["Callers", "Callees"];
        _direction.SelectedIndex = 0; // "climb out of them" is the common reason to be here
        _direction.IsVisible = true;
        _showing = false;
        Rebuild();
    }

    /// <summary>
    /// Changing the index raises SelectionChanged, which rebuilds the tree outside Show.
    /// </summary>
    public void SetUpward(bool upward) => _direction.SelectedIndex = upward ? 0 : 1;

    private void Rebuild()
    {
        if (_source is null) return;
        // The title names only the first root. With no roots the name is empty and the tree has no
        // rows.
        var name = _roots.Count > 0 ? _roots[0].Name : "";
        _title.Text = _types
            ? (Upward ? $"Types '{name}' derives from" : $"Types derived from '{name}'")
            : (Upward ? $"Calls to '{name}'" : $"Calls from '{name}'");
        // Roots are at depth 0 with no call ranges, so opening a root goes to its declaration.
        var root = _roots.Select(item => new Node(this, item, [], 0)).ToList();
        _tree.ItemsSource = root;
        foreach (var node in root) node.IsExpanded = true; // expansion is what loads their children
    }

    private Control CreateRow(Node node)
    {
        var item = node.Item;
        if (item is null)
            return new TextBlock { Text = node.Message, Opacity = 0.6, FontStyle = FontStyle.Italic };
        // The detail is dropped when the name already contains it, so the same text is not shown
        // twice.
        var detail = item.Detail is not null && item.Name.Contains(item.Detail, StringComparison.Ordinal) ? null : item.Detail;
        var row = SymbolKinds.Label(item.Kind, item.Name, detail);
        if (row is StackPanel panel)
        {
            var where = item.Path is not null ? $"{Relative(item.Path)}({item.SelectionRange.Start.Line + 1})" : Lsp.VirtualTitle(item.Uri);
            if (node.CallSites > 1) where += $" · {node.CallSites} calls";
            panel.Children.Add(new TextBlock { Text = where, Opacity = 0.5, VerticalAlignment = VerticalAlignment.Center });
        }
        return row;
    }

    /// A workspace file shown by its path, not its whole disk path.
    private string Relative(string path)
    {
        var root = _workspaceRoot();
        // A path outside the root, or no root at all, is shown unchanged.
        return root is null || !path.StartsWith(root, StringComparison.OrdinalIgnoreCase)
            ? path
            : Path.GetRelativePath(root, path);
    }

    /// Double-click and Enter both open the selected item.
    private Task GoToSelectedAsync() => _tree.SelectedItem is Node node ? GoToAsync(node) : Task.CompletedTask;

    internal async Task GoToAsync(Node node)
    {
        var item = node.Item;
        if (item is null || _source is null) return;
        // Climbing a call tree lands on the exact position each call was made from, not on
        // the method declaration.
        var at = !_types && Upward && node.Depth > 0 && node.FromRanges.Count > 0
            ? node.FromRanges[0]
            : item.SelectionRange;
        await _navigate(_source, item, at);
    }

    private async Task LoadChildrenAsync(Node node)
    {
        if (_source is not { } source || node.Item is not { } item) return;
        // The direction is captured so a reply meant for the other direction can be discarded
        // below.
        var upward = Upward;
        // On timeout, others stays null and the row says the server didn't answer.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var others = null as IReadOnlyList<Node>;
        try
        {
            if (_types)
            {
                var types = await source.TypesAsync(item, upward, timeout.Token);
                others = types?.Select(t => new Node(this, t, [], node.Depth + 1)).ToList();
            }
            else
            {
                var calls = await source.CallsAsync(item, upward, timeout.Token);
                others = calls?.Select(c => new Node(this, c.Item, c.FromRanges, node.Depth + 1)).ToList();
            }
        }
        catch (OperationCanceledException)
        {
            // An answer with nothing in it is more honest than a perpetual "Loading…".
        }
        if (!ReferenceEquals(_source, source) || Upward != upward) return; // re-shown meanwhile
        // This removes the "Loading…" placeholder.
        node.Children.Clear();
        // This covers both a cancelled request and a server that returned null.
        if (others is null)
        {
            node.Children.Add(Node.Note(this, "The language server didn't answer."));
            return;
        }
        if (others.Count == 0)
        {
            node.Children.Add(Node.Note(this, _types
                ? (upward ? "No base types" : "No derived types")
                : (upward ? "No callers" : "No calls")));
            return;
        }
        foreach (var other in others) node.Children.Add(other);
    }

    /// One row of the tree: a symbol (its incoming/outgoing calls, or its base/derived
    /// types) that loads its own children the first time it's expanded.
    internal sealed class Node : System.ComponentModel.INotifyPropertyChanged
    {
        private readonly HierarchyView _owner;
        /// <summary>
        /// _loaded makes the children load once only; collapsing and re-expanding a row does not
        /// ask the server again.
        /// </summary>
        private bool _isExpanded, _loaded;

        public Node(HierarchyView owner, LspHierarchyItem? item, IReadOnlyList<LspRange> fromRanges, int depth)
        {
            _owner = owner;
            Item = item;
            FromRanges = fromRanges;
            Depth = depth;
            // The placeholder child gives the row an expander; without it the row could not be
            // expanded, so it would never load. Note rows have no item and never get one.
            if (item is not null) Children.Add(Note(owner, "Loading…"));
        }

        /// A single-line placeholder row, because TreeView can't be given an empty node back.
        public static Node Note(HierarchyView owner, string message) =>
            new(owner, null, [], 0) { Message = message };

        public LspHierarchyItem? Item { get; }
        public IReadOnlyList<LspRange> FromRanges { get; }
        /// How many call sites this item has with the selected item — the row's caption,
        /// so one caller calling it five times doesn't read as five different callers.
        public int CallSites => FromRanges.Count;
        public string Message { get; private init; } = "";
        public int Depth { get; }
        public ObservableCollection<Node> Children { get; } = [];
        /// <summary>
        /// This stays completed until the first expansion starts a load.
        /// </summary>
        public Task Loading { get; private set; } = Task.CompletedTask;

        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                if (_isExpanded == value) return;
                _isExpanded = value;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsExpanded)));
                if (value && !_loaded && Item is not null)
                {
                    // The flag is set before the call, so a re-entrant set cannot start a second
                    // load.
                    _loaded = true;
                    Loading = _owner.LoadChildrenAsync(this); // fire-and-forget: it re-checks the source and direction before touching the tree
                }
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    }
}
