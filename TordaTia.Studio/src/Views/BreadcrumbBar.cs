/*
 * Shows the chain of symbols enclosing the caret in one editor document, with each crumb opening a
 * menu of its siblings to jump to. The constructor subscribes to the structure's SymbolsChanged
 * and the caret's PositionChanged, and both lead to Update, which sets visibility, computes the
 * symbol path at the caret and rebuilds the crumbs. Caret moves rebuild only when the path differs
 * from the cached one, while symbol changes always rebuild. Detach removes both subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using TordaTia.Studio.Services;
using TordaTia.Studio.Services.Lsp;

namespace TordaTia.Studio.Views;

/// <summary>A breadcrumb above one editor document: the chain of symbols that
/// encloses the caret's position, each crumb a dropdown of its siblings. Hidden
/// when the document's structure holds no symbols.</summary>
internal sealed class BreadcrumbBar : Border
{
    private readonly EditorDocument _document;
    private readonly DocumentStructure _structure;
    private readonly StackPanel _crumbs = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// The last path shown, compared with the new path on caret moves so an unchanged path skips
    /// the rebuild.
    /// </summary>
    private List<LspDocumentSymbol> _path = [];

    public BreadcrumbBar(EditorDocument document, DocumentStructure structure)
    {
        _document = document;
        _structure = structure;
        Padding = new Thickness(6, 1);
        BorderThickness = new Thickness(0, 0, 0, 1);
        BorderBrush = new SolidColorBrush(Color.FromArgb(48, 128, 128, 128));
        Child = _crumbs;
        IsVisible = false;
        structure.SymbolsChanged += OnSymbolsChanged;
        document.Editor.TextArea.Caret.PositionChanged += OnCaretMoved;
        Update(force: true);
    }

    public void Detach()
    {
        _structure.SymbolsChanged -= OnSymbolsChanged;
        _document.Editor.TextArea.Caret.PositionChanged -= OnCaretMoved;
    }

    private void OnSymbolsChanged() => Update(force: true);
    private void OnCaretMoved(object? sender, EventArgs e) => Update(force: false);

    private void Update(bool force)
    {
        var symbols = _structure.Symbols;
        bool show = symbols.Count > 0;
        // The document is told only when visibility actually flips, not on every update.
        if (IsVisible != show)
        {
            IsVisible = show;
            _document.UpdateBreadcrumbVisibility();
        }
        if (!show) return;

        var path = Lsp.SymbolPath(symbols, Lsp.PositionAt(_document.Editor.Document, _document.Editor.CaretOffset));
        // Symbol changes pass force, so the crumbs are rebuilt even when the new path compares
        // equal to the cached one.
        if (!force && path.SequenceEqual(_path)) return;
        _path = path;

        _crumbs.Children.Clear();
        // The root crumb shows the document title, offers the top-level symbols, and marks none of
        // them as current.
        _crumbs.Children.Add(Crumb(new TextBlock { Text = _document.Title, VerticalAlignment = VerticalAlignment.Center }, symbols, null));
        for (int i = 0; i < path.Count; i++)
        {
            _crumbs.Children.Add(new TextBlock
            {
                Text = "›", Opacity = 0.5, Margin = new Thickness(2, 0), VerticalAlignment = VerticalAlignment.Center
            });
            // A crumb's siblings are its parent's children: for i = 0 the top-level symbols, for i
            // = 2 the children of path[1].
            var siblings = i == 0 ? symbols : path[i - 1].Children;
            _crumbs.Children.Add(Crumb(SymbolKinds.Label(path[i].Kind, path[i].Name), siblings, path[i]));
        }
    }

    private Button Crumb(Control content, IReadOnlyList<LspDocumentSymbol> siblings, LspDocumentSymbol? current)
    {
        // A flat, unbordered crumb with the caption font size; MinHeight 0 lets it
        // shrink below the theme's minimum button height.
        var button = new Button
        {
            Content = content,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(4, 1),
            MinHeight = 0,
            FontSize = 12
        };
        button.Click += delegate
        {
            var menu = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
            foreach (var symbol in siblings)
            {
                var item = new MenuItem { Header = SymbolKinds.Label(symbol.Kind, symbol.Name) };
                // The crumb's own symbol is found by reference and shown in bold.
                if (ReferenceEquals(symbol, current)) item.FontWeight = FontWeight.Bold;
                item.Click += delegate
                {
                    _document.GoTo(symbol.SelectionRange.Start.Line + 1, symbol.SelectionRange.Start.Character + 1);
                };
                menu.Items.Add(item);
            }
            // An empty sibling list opens no menu.
            if (menu.Items.Count > 0) menu.ShowAt(button);
        };
        return button;
    }
}
