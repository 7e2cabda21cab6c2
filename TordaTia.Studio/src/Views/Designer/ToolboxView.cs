/*
 * Shows the active designer's toolbox items as clickable rows, one expandable group per category,
 * each group headed by a Pointer row that stands for no tool. ShowFor moves the ToolUsed
 * subscription from the old surface to the new one and rebuilds every row. Row wires each row's
 * presses to Pick or to the surface's AddTool, and Highlight paints the row whose item is the
 * pending tool. _rows holds the rows of all categories, so one Highlight call repaints them all.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using TordaTia.Sdk;

namespace TordaTia.Studio.Views.Designer;

/// <summary>
/// The designer's tool palette: the active document's <see cref="DesignFramework.Toolbox"/>,
/// grouped by category.
/// </summary>
internal sealed class ToolboxView : ScrollViewer
{
    public ToolboxView()
    {
        _panel = new StackPanel { Margin = new Thickness(0, 4) };
        _rows = new List<(Border, DesignToolboxItem?)>();

        Content = _panel;
        ShowFor(null);
    }

    private readonly StackPanel _panel;
    private readonly List<(Border Row, DesignToolboxItem? Item)> _rows;
    private DesignerView? _designer;

    /// <summary>The designer whose palette is shown, if any.</summary>
    public DesignerView? Designer => _designer;

    /// <summary>Rebuilds the palette for <paramref name="designer"/> (or clears it).</summary>
    public void ShowFor(DesignerView? designer)
    {
        // The Count check lets the constructor's ShowFor(null) through even though _designer is
        // already null, so the hint text gets built once.
        if (designer == _designer && _panel.Children.Count > 0)
        {
            return;
        }

        // Clearing the old surface's pending tool stops it from keeping a tool picked from a
        // palette that is no longer shown.
        if (_designer is not null)
        {
            _designer.Surface.ToolUsed -= OnToolUsed;
            _designer.Surface.PendingTool = null;
        }

        _designer = designer;
        _panel.Children.Clear();
        _rows.Clear();

        var items = designer?.Framework.Toolbox ?? [];
        // Non-editable or toolbox-less designs get only the hint text and no ToolUsed
        // subscription, but _designer is still set, so a later ShowFor with the same designer
        // returns early.
        if (designer is null || !designer.Surface.IsEditable || items.Count == 0)
        {
            _panel.Children.Add(new TextBlock
            {
                Text = designer is null
                    ? "Open a design (View Designer, Shift+F7) to use the Toolbox."
                    : $"{designer.Framework.DisplayName} has no Toolbox.",
                Opacity = 0.7,
                TextWrapping = global::Avalonia.Media.TextWrapping.Wrap,
                Margin = new Thickness(10, 6)
            });
            return;
        }

        designer.Surface.ToolUsed += OnToolUsed;

        // Each category starts with a Pointer, then the framework's own
        // controls.
        var byCategory = items.GroupBy(i => i.Category);
        // Every category gets its own Pointer row with a null item, so Highlight(null) lights the
        // Pointer row in every group at once.
        foreach (var category in byCategory)
        {
            var stack = new StackPanel();
            stack.Children.Add(Row(null));
            foreach (var item in category)
            {
                stack.Children.Add(Row(item));
            }

            _panel.Children.Add(new Expander
            {
                Header = category.Key,
                Content = stack,
                IsExpanded = true,
                HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Stretch,
                Padding = new Thickness(0)
            });
        }

        Highlight(null);
    }

    private Border Row(DesignToolboxItem? item)
    {
        var border = new Border
        {
            Child = new TextBlock
            {
                Text = item?.DisplayName ?? "Pointer",
                Margin = new Thickness(item is null ? 8 : 20, 3, 8, 3)
            },
            Background = Brushes.Transparent,
            Cursor = new global::Avalonia.Input.Cursor(global::Avalonia.Input.StandardCursorType.Hand)
        };

        border.PointerPressed += (_, e) =>
        {
            if (!e.GetCurrentPoint(border).Properties.IsLeftButtonPressed)
            {
                return;
            }

            // The first press of a double-click arrives with ClickCount 1 and has already picked
            // the item. A double-click on a Pointer row falls through to Pick(null).
            if (e.ClickCount == 2 && item is not null)
            {
                // Double-clicking a tool drops one on the canvas, as in classic
                // designers.
                _designer?.Surface.AddTool(item);
                _designer?.Surface.Focus();
            }
            else
            {
                Pick(item);
            }

            e.Handled = true;
        };

        _rows.Add((border, item));
        return border;
    }

    /// <summary>Selects <paramref name="item"/> as the designer's pending tool.</summary>
    internal void Pick(DesignToolboxItem? item)
    {
        // With no designer there is no surface to give a tool to, so the row highlight is left
        // unchanged.
        if (_designer is null)
        {
            return;
        }

        _designer.Surface.PendingTool = item;
        Highlight(item);
    }

    /// <summary>Used the tool — back to the pointer.</summary>
    private void OnToolUsed() => Highlight(null);

    private void Highlight(DesignToolboxItem? item)
    {
        // Rows are matched with ==, so the null item passed after a tool is used matches only the
        // Pointer rows.
        var picked = new SolidColorBrush(Color.FromArgb(64, 47, 127, 95));
        foreach (var (row, rowItem) in _rows)
        {
            row.Background = rowItem == item ? picked : Brushes.Transparent;
        }
    }
}
