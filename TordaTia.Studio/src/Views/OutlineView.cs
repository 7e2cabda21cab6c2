using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.VisualTree;
using TordaTia.Studio.Services;
using TordaTia.Studio.Services.Lsp;

namespace TordaTia.Studio.Views;

/// <summary>The classes and members of the open document, in a tree: the
/// symbols the language server found, nested as it nests them.</summary>
/// <remarks>Everything here comes from the server. Where there is none,
/// there are no symbols and the outline says so.</remarks>
internal sealed class OutlineView : DockPanel
{
    private readonly TreeView _tree;
    private readonly TextBlock _message;

    /// <summary>
    /// Keyed by the symbol objects themselves, not by their values, so the exact symbols returned
    /// by SymbolPath map back to the nodes built from them. Symbols that look alike stay apart.
    /// </summary>
    private readonly Dictionary<LspDocumentSymbol, SymbolNode> _nodes =
        new(ReferenceEqualityComparer.Instance);

    private DocumentStructure? _structure;

    /// <summary>Which branches the user has folded, by their paths. Kept
    /// apart from the nodes, which are discarded and rebuilt whenever the
    /// document changes, so a rebuild keeps the folding as it was.</summary>
    private HashSet<string> _collapsed = [];

    /// <summary>True while the tree is falling in behind the editor.</summary>
    private bool _syncing;

    /// <summary>Builds an empty outline.</summary>
    public OutlineView()
    {
        _tree = new TreeView();
        _message = new TextBlock { Margin = new Thickness(10, 8), Opacity = 0.7, TextWrapping = TextWrapping.Wrap };

        // The message is added before the tree, so the tree, as the panel's last child, fills the
        // space that is left.
        DockPanel.SetDock(_message, Avalonia.Controls.Dock.Top);
        Children.Add(_message);

        _tree.ItemTemplate = new FuncTreeDataTemplate<SymbolNode>(
            // A panel with nothing in it shows nothing: the row is empty
            // where there is no node to label.
            (node, _) => node is not null
                ? SymbolKinds.Label(node.Symbol.Kind, node.Symbol.Name)
                : new Panel(),
            node => node.Children);

        // Each branch opens or folds as its node says, and the node hears of
        // it when the user does either.
        _tree.Styles.Add(new Style(x => x.OfType<TreeViewItem>())
        {
            Setters = { new Setter(TreeViewItem.IsExpandedProperty, new Binding("IsExpanded") { Mode = BindingMode.TwoWay }) },
        });

        _tree.Tapped += OnTapped;

        Children.Add(_tree);

        // With no structure, this shows the "open a document" message.
        Show(null);
    }

    /// <summary>Shows this <paramref name="structure"/>'s symbols, or, with
    /// none, says why not.</summary>
    /// <param name="structure">The open document's structure, or <c>null</c> to clear.</param>
    public void Show(DocumentStructure? structure)
    {
        if (_structure is not null)
        {
            // The old document stops rebuilding this view and stops moving its selection.
            _structure.SymbolsChanged -= Rebuild;
            _structure.Document.Editor.TextArea.Caret.PositionChanged -= OnCaretMoved;
        }

        _structure = structure;
        // Folding belongs to one document and does not carry over to the next.
        _collapsed = [];
        // Cleared before Rebuild, so the old document's nodes do not write their folding into the
        // new set.
        _nodes.Clear();

        if (structure is not null)
        {
            structure.SymbolsChanged += Rebuild;
            structure.Document.Editor.TextArea.Caret.PositionChanged += OnCaretMoved;
        }

        Rebuild();
    }

    /// <summary>Rebuilds the tree from the structure's current symbols — at
    /// first, and again whenever the server returns new ones.</summary>
    private void Rebuild()
    {
        // A branch already built remembers how the user folded it before
        // being thrown away.
        foreach (var node in _nodes.Values)
        {
            if (node.IsExpanded)
            {
                // A branch the user reopened is dropped from the set, so reopening is remembered
                // too.
                _collapsed.Remove(node.Key);
            }
            else
            {
                _collapsed.Add(node.Key);
            }
        }

        _nodes.Clear();

        var symbols = _structure?.Symbols ?? [];

        // ToList builds every node now, which fills _nodes before SyncToCaret looks nodes up. A
        // lazy Select would leave it empty.
        _tree.ItemsSource = symbols.Select(s => CreateNode(s, "")).ToList();
        _message.Text = _structure is null
            ? "Open a document to see its outline."
            : symbols.Count == 0
                ? "No symbols to show. The outline comes from the language server for this kind of file, if there is one."
                : "";
        _message.IsVisible = symbols.Count == 0;

        SyncToCaret();
    }

    /// <summary>Wraps one symbol, its children among them.</summary>
    /// <param name="symbol">The symbol.</param>
    /// <param name="parentKey">The path of its parent's branch, or <c>""</c> at the top.</param>
    private SymbolNode CreateNode(LspDocumentSymbol symbol, string parentKey)
    {
        // The path is made of names, e.g. class Foo holding method Bar gives "/Foo/Bar". Siblings
        // with the same name share a key, and so share their folding.
        var key = parentKey + "/" + symbol.Name;

        var node = new SymbolNode(
            symbol,
            key,
            symbol.Children.Select(c => CreateNode(c, key)).ToList())
        {
            // A branch not recorded as folded, including one that is new, starts open.
            IsExpanded = !_collapsed.Contains(key),
        };

        _nodes[symbol] = node;

        return node;
    }

    /// <summary>Follows the caret with the selection.</summary>
    private void OnCaretMoved(object? sender, EventArgs e)
    {
        SyncToCaret();
    }

    /// <summary>Selects the symbol the caret is in, or nothing.</summary>
    private void SyncToCaret()
    {
        var structure = _structure;

        if (structure is null)
        {
            return;
        }

        var editor = structure.Document.Editor;

        var path = Lsp.SymbolPath(structure.Symbols, Lsp.PositionAt(editor.Document, editor.CaretOffset));

        // The path's last symbol is the one selected. An empty path, or a symbol with no node,
        // clears the selection.
        SymbolNode? node = path.Count > 0 && _nodes.TryGetValue(path[^1], out var found) ? found : null;

        // Nothing is set when the selection is already right, so most caret moves change nothing.
        if (ReferenceEquals(_tree.SelectedItem, node))
        {
            return;
        }

        // The flag is raised only while the selection is set. The finally clears it even if
        // setting the selection throws.
        _syncing = true;

        try
        {
            _tree.SelectedItem = node;
        }
        finally
        {
            _syncing = false;
        }
    }

    /// <summary>Opens the document at a symbol the user clicked.</summary>
    private void OnTapped(object? sender, TappedEventArgs e)
    {
        // A click that lands on the expander — or that the selection the
        // sync just made provoked — is not a request to go anywhere.
        if (
            _syncing
            || (e.Source as Visual)?.FindAncestorOfType<ToggleButton>(true) is not null)
        {
            return;
        }

        // Each row's DataContext is its SymbolNode, and the lookup starts from the visual that was
        // tapped.
        if ((e.Source as Visual)?.FindAncestorOfType<TreeViewItem>(true)?.DataContext is not SymbolNode node)
        {
            return;
        }

        var structure = _structure;

        if (structure is null)
        {
            return;
        }

        // The symbol's name — where it is written — not its whole range,
        // which may begin with the comment above it.
        var at = node.Symbol.SelectionRange.Start;

        structure.Document.GoTo(at.Line + 1, at.Character + 1);
    }

    /// <summary>One symbol in the tree, with the state of its branch.</summary>
    private sealed class SymbolNode(LspDocumentSymbol symbol, string key, List<SymbolNode> children) : INotifyPropertyChanged
    {
        private bool _isExpanded = true;

        /// <summary>The symbol itself.</summary>
        public LspDocumentSymbol Symbol => symbol;

        /// <summary>Where this node's branch sits among those of the document
        /// as a whole, so its folding is remembered across a rebuild.</summary>
        public string Key => key;

        /// <summary>The symbol's own, nested symbols.</summary>
        public List<SymbolNode> Children => children;

        /// <summary>Whether the branch is shown open; two-way with the
        /// tree.</summary>
        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                // No event is raised when the value is unchanged, so the two-way binding does not
                // echo back and forth.
                if (_isExpanded == value)
                {
                    return;
                }

                _isExpanded = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsExpanded)));
            }
        }

        /// <summary>Raised when the branch opens or folds.</summary>
        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
