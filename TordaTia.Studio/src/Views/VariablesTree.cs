/*
 * Shows debugger variables as a tree of VariableNode items whose rows are built by Row. A node
 * with a positive reference starts with a placeholder child, and expanding it, through the two-way
 * IsExpanded binding, raises ExpansionChanged: this records the path key and starts a one-time
 * child request through the supplied loader. Show replaces the roots and, on a new pause, rotates
 * the value snapshots so that values differing from the previous pause render red. A version
 * counter bumped by Show and Clear makes late child responses drop.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Styling;
using TordaTia.Studio.Services;
using TordaTia.Studio.Services.Debugging;
using System.ComponentModel;

namespace TordaTia.Studio.Views;

/// <summary>
/// Lazy expandable variables tree: children loaded on first expand
/// (one request per node); its own context menu Copy Value / Copy Name.
/// </summary>
internal sealed class VariablesTree : TreeView
{
    private static readonly IBrush ChangedBrush = new SolidColorBrush(Color.FromRgb(229, 20, 0));
    private static readonly IBrush ErrorBrush = Brushes.Gray;
    private const int MaxValueLength = 2000;
    private readonly Func<int, Task<IReadOnlyList<DebugVariable>>> _loadChildren;
    /// <summary>
    /// Path keys the user expanded or collapsed; they persist across Show calls, so a re-shown tree
    /// restores them, and a collapsed key suppresses expandByDefault.
    /// </summary>
    private readonly HashSet<string> _expanded = new();
    private readonly HashSet<string> _collapsed = new();
    /// <summary>
    /// Values keyed by path: _previous is the last pause's snapshot to compare against, while
    /// _current fills up during this pause.
    /// </summary>
    private Dictionary<string, string> _previous = new();
    private Dictionary<string, string> _current = new();
    private int _version;
    /// <summary>
    /// When false, new nodes are still compared with _previous but are not recorded in _current, so
    /// the next pause has nothing to compare them with.
    /// </summary>
    private bool _trackValues = true;

    public VariablesTree(Func<int, Task<IReadOnlyList<DebugVariable>>> loadChildren)
    {
        _loadChildren = loadChildren;
        ItemTemplate = new FuncTreeDataTemplate<VariableNode>(
            (node, _) => node is null ? new Panel() : Row(node),
            node => node.Children);
        // Binds each TreeViewItem's IsExpanded to the node, so user toggles reach VariableNode and
        // code-set expansion reaches the view.
        var expandedStyle = new Style(x => x.OfType<TreeViewItem>());
        expandedStyle.Setters.Add(
            new Setter(TreeViewItem.IsExpandedProperty, new Binding("IsExpanded") { Mode = BindingMode.TwoWay }));
        Styles.Add(expandedStyle);
        var copyValue = new MenuItem { Header = "Copy _Value" };
        copyValue.Click += async (_, _) => await CopyAsync(n => n.Variable.Value);
        var copyName = new MenuItem { Header = "Copy _Name" };
        copyName.Click += async (_, _) => await CopyAsync(n => n.Variable.EvaluateName ?? n.Variable.Name);
        ContextMenu = new ContextMenu { Items = { copyValue, copyName } };
        // No selection (empty area click deselects) → no menu at all.
        ContextMenu.Opening += (_, e) => e.Cancel = Selected is null or { IsPlaceholder: true };
    }

    protected override Type StyleKeyOverride => typeof(TreeView);
    public VariableNode? Selected => SelectedItem as VariableNode;

    /// <summary>
    /// Example: _current holds "/x"="1" and newPause is true, so that becomes _previous; if x now
    /// shows "2", its row is red. Without newPause, _current keeps accumulating and comparison
    /// stays against the older snapshot.
    /// </summary>
    public void Show(IReadOnlyList<DebugVariable> roots, bool newPause,
        Func<DebugVariable, int, bool>? expandByDefault = null, bool trackValues = true)
    {
        _version++;
        _trackValues = trackValues;
        if (newPause)
        {
            _previous = _current;
            _current = new Dictionary<string, string>();
        }
        ItemsSource = roots.Select((v, i) =>
        {
            // Root keys are "/"+name and child keys append "/"+name, so same-named variables share
            // one key.
            var key = "/" + v.Name;
            var expand = _expanded.Contains(key) || (!_collapsed.Contains(key) && expandByDefault is { } f && f(v, i));
            return CreateNode(v, key, expand);
        }).ToList();
    }

    public void Clear()
    {
        _version++;
        ItemsSource = null;
    }

    /// <summary>Forget the last value snapshot so an expression is not marked changed right
    /// after being cleared and re-entered (the previous paused value survived otherwise).</summary>
    public void ForgetValues()
    {
        _previous = new Dictionary<string, string>();
        _current = new Dictionary<string, string>();
    }

    private VariableNode CreateNode(DebugVariable variable, string key, bool expand)
    {
        if (_trackValues) _current[key] = variable.Value;
        var changed = _previous.TryGetValue(key, out var previous) && previous != variable.Value && !variable.IsError;
        var node = new VariableNode(variable, key, changed);
        node.ExpansionChanged += OnExpansionChanged;
        // Setting IsExpanded here fires the already-subscribed handler, so a default-expanded node
        // starts loading at once.
        if (expand && variable.Reference > 0) node.IsExpanded = true;
        return node;
    }

    private void OnExpansionChanged(VariableNode node)
    {
        if (node.IsExpanded)
        {
            _expanded.Add(node.Key);
            _collapsed.Remove(node.Key);
            // The IsLoaded check limits each node to one child request.
            if (!node.IsLoaded) DebugViews.Run(() => LoadAsync(node));
        }
        else
        {
            _expanded.Remove(node.Key);
            _collapsed.Add(node.Key);
        }
    }

    private async Task LoadAsync(VariableNode node)
    {
        // Flagged before the await so that re-expanding during the request starts no second one;
        // if the result is then dropped by the version check, the node keeps its "Loading…" child.
        node.IsLoaded = true;
        var version = _version;
        var children = await _loadChildren(node.Variable.Reference);
        if (version != _version) return;                  // pause/values changed meanwhile
        node.Children.Clear();
        foreach (var child in children)
        {
            var key = node.Key + "/" + child.Name;
            // Children reopen only if the user expanded them before; expandByDefault applies to
            // roots alone.
            node.Children.Add(CreateNode(child, key, _expanded.Contains(key)));
        }
        if (children.Count == 0) node.Children.Add(VariableNode.Placeholder("(no members)"));
    }

    private async Task CopyAsync(Func<VariableNode, string> text)
    {
        // Does nothing with no selection, a placeholder selection, or no clipboard on the top
        // level.
        if (Selected is { IsPlaceholder: false } sel && TopLevel.GetTopLevel(this)?.Clipboard is { } clipboard)
            await clipboard.SetTextAsync(text(sel));
    }

    private static Control Row(VariableNode node)
    {
        var item = node.Variable;
        var text = new TextBlock
        {
            FontFamily = EditorDocument.EditorFont,
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        if (node.IsPlaceholder)
        {
            // Placeholder rows show just their text in grey italic.
            text.Inlines.Add(new Run(item.Name) { FontStyle = FontStyle.Italic, Foreground = ErrorBrush });
            return text;
        }
        // Longer values are cut to 2000 characters plus "…", and the tooltip uses the cut value
        // too.
        var value = item.Value.Length > MaxValueLength ? item.Value[..MaxValueLength] + "…" : item.Value;
        // The value carries the change markup: red when it differs from the last
        // pause; errors (raw exception text) render grey italic.
        text.Inlines.Add(new Run(item.Name) { FontWeight = item.Value.Length == 0 && item.Reference > 0 ? FontWeight.SemiBold : FontWeight.Normal });
        // Name-only rows (empty, non-error value) get no " = " part.
        if (value.Length > 0 || item.IsError)
        {
            text.Inlines.Add(new Run(" = ") { Foreground = ErrorBrush });
            // Line breaks become a visible marker so each row stays one line.
            var run = new Run(value.ReplaceLineEndings(" ⏎ "));
            if (item.IsError) { run.Foreground = ErrorBrush; run.FontStyle = FontStyle.Italic; }
            else if (node.IsChanged) run.Foreground = ChangedBrush;
            text.Inlines.Add(run);
        }
        if (item.Type is { Length: > 0 } type)
            text.Inlines.Add(new Run("   " + type) { Foreground = ErrorBrush });
        if (value.Length > 0) ToolTip.SetTip(text, item.Type is null ? value : value + "\n(" + item.Type + ")");
        return text;
    }
}

/// <summary>A variables-tree node; lazily loads its children on expand. INotifyPropertyChanged
/// so the TreeViewItem two-way IsExpanded binding syncs.</summary>
internal sealed class VariableNode : INotifyPropertyChanged
{
    private bool _isExpanded;

    /// <summary>
    /// A node with children starts with one "Loading…" child so the tree shows an expander;
    /// LoadAsync clears it.
    /// </summary>
    public VariableNode(DebugVariable variable, string key, bool isChanged)
    {
        Variable = variable;
        Key = key;
        IsChanged = isChanged;
        if (variable.Reference > 0) Children.Add(Placeholder("Loading…"));
    }

    /// <summary>
    /// Placeholders have reference 0, an empty key and IsLoaded true, so they never load or gain
    /// children.
    /// </summary>
    private VariableNode(string text)
    {
        Variable = new DebugVariable(text, "", null, 0, null);
        Key = "";
        IsPlaceholder = true;
        IsLoaded = true;
    }

    public static VariableNode Placeholder(string text) => new(text);

    public DebugVariable Variable { get; }
    public string Key { get; }
    /// <summary>Changed since the previous pause — shown in red.</summary>
    public bool IsChanged { get; }
    public bool IsPlaceholder { get; }
    public bool IsLoaded { get; set; }
    public System.Collections.ObjectModel.ObservableCollection<VariableNode> Children { get; } = new();

    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            // The equality check stops a binding write-back of the same value from re-raising both
            // events and updating the expanded and collapsed sets again.
            if (_isExpanded == value) return;
            _isExpanded = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsExpanded)));
            ExpansionChanged?.Invoke(this);
        }
    }

    public event Action<VariableNode>? ExpansionChanged;
    public event PropertyChangedEventHandler? PropertyChanged;
}
