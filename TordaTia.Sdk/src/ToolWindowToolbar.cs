using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;

namespace TordaTia.Sdk;

/// <summary>
/// The icon button bar at the top of a tool window.
/// Actions go on the left. The search box sits right after them, and everything pushed to the
/// right with AddRight goes beside it.
/// A button with a label beside its icon shows the label while they fit and only the icon once
/// they don't, re-deciding as the panel width changes.
/// </summary>
public sealed class ToolWindowToolbar : DockPanel
{
    /// <summary>
    /// Makes an icon control from an icon name. It may return null, and then a button goes without
    /// an image or shows its tooltip as text.
    /// </summary>
    private readonly Func<string, Control> _icons;
    private readonly WrapPanel _actions;
    private readonly StackPanel _right;
    /// <summary>
    /// Holds only buttons whose label may collapse, each mapped to the label that hides when space
    /// runs short.
    /// </summary>
    private readonly Dictionary<Control, TextBlock> _labels;
    private TextBox _search;

    /// <summary>The least the search box will shrink to.</summary>
    private const double SearchMinWidth = 100;

    /// <summary>
    /// The width the actions asked for with every label showing. Null means it must be measured
    /// again on the next pass.
    /// </summary>
    private double? _widthWithLabels;

    public ToolWindowToolbar(IShell shell) : this(shell.CreateIcon) { }

    public ToolWindowToolbar(Func<string, Control> icons)
    {
        _icons = icons;
        Margin = new Thickness(4, 2);
        _actions = new WrapPanel { Orientation = Orientation.Horizontal, ItemSpacing = 2, LineSpacing = 2 };
        _right = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, VerticalAlignment = VerticalAlignment.Top };
        _labels = [];
        SetDock(_right, Dock.Right);
        Children.Add(_right); // pushed to the right edge before the actions take the left space
        Children.Add(_actions);
    }

    public Button AddAction(string icon, string label, string tip, bool alwaysLabelled = false)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        if (icon is not null)
        {
            var image = _icons(icon);
            if (image is not null)
                content.Children.Add(image);
        }
        var accessKey = new AccessText { Text = label, VerticalAlignment = VerticalAlignment.Center };
        content.Children.Add(accessKey);
        var button = Styled(new Button { Content = content }, tip);
        // Only a button with both an icon and a label may collapse, since hiding the label of one
        // without an image would leave it empty.
        if (content.Children.Count > 1 && !alwaysLabelled)
            _labels[button] = accessKey;
        _actions.Children.Add(button);
        Fit();
        return button;
    }

    /// <summary>
    /// Adds a control such as a context picker to the left of the buttons. It decides its own
    /// width (a combo box can), so it's never crowded into squares.
    /// </summary>
    public T AddItem<T>(T item) where T : Control
    {
        item.VerticalAlignment = VerticalAlignment.Center;
        _actions.Children.Add(item);
        Fit();
        return item;
    }

    /// <summary>
    /// A search box that fills whatever room the toolbar has, shrinking to
    /// <see cref="SearchMinWidth"/> before the buttons are pushed off the right edge.
    /// </summary>
    public TextBox AddSearch(string placeholder, string tip)
    {
        if (_search is not null)
            throw new InvalidOperationException("The toolbar already has a search box.");
        _search = new TextBox
        {
            PlaceholderText = placeholder,
            MinWidth = SearchMinWidth,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(2, 0, 4, 0)
        };
        _search.Classes.Add("clearButton"); // the stock inside mark that clears the box
        ToolTip.SetTip(_search, tip);
        AutomationProperties.SetName(_search, placeholder);
        _search.KeyDown += (_, e) =>
        {
            // Escape clears the query before it bubbles up and closes the tool window.
            if (e.Key == Key.Escape && !string.IsNullOrEmpty(_search.Text))
            {
                _search.Text = "";
                e.Handled = true;
            }
        };
        // Until a search box exists, the actions are the last child and fill the rest. Once they
        // dock left, the search box takes that space instead.
        SetDock(_actions, Dock.Left);
        Children.Add(_search); // last, so it eats what's left between the two
        Fit();
        return _search;
    }

    /// <summary>A thin rule between groups of buttons.</summary>
    public void AddSeparator()
    {
        AddItem(new Border
        {
            Width = 1,
            Height = 16,
            Margin = new Thickness(4, 0),
            Background = Brushes.Gray,
            Opacity = 0.4
        });
    }

    /// <summary>A button pushed to the far right, after the search box.</summary>
    public Button AddRight(string icon, string tip)
    {
        var button = new Button();
        var content = _icons(icon);
        if (content is null)
        {
            content = new TextBlock();
            ((TextBlock)content).Text = tip;
        }
        button.Content = content;
        return AddRight(button, tip);
    }

    /// <summary>A toggle pushed to the far right, after the search box.</summary>
    public ToggleButton AddToggle(string icon, string tip)
    {
        var button = new ToggleButton();
        var content = _icons(icon);
        if (content is null)
        {
            content = new TextBlock();
            ((TextBlock)content).Text = tip;
        }
        button.Content = content;
        return AddRight(button, tip);
    }

    /// <summary>
    /// A null tip leaves any tooltip the button already had in place.
    /// </summary>
    public T AddRight<T>(T button, string tip = null) where T : Button
    {
        _right.Children.Add(Styled(button, tip));
        Fit();
        return button;
    }

    public void Remove(Control button)
    {
        _actions.Children.Remove(button);
        _right.Children.Remove(button);
        _labels.Remove(button);
        Fit();
    }

    public IEnumerable<Control> Actions => _actions.Children;

    /// <summary>Whether the buttons currently show their labels.</summary>
    public bool ShowsLabels => _labels.Values.All(l => l.IsVisible);

    private static T Styled<T>(T button, string tip) where T : Button
    {
        button.Padding = new Thickness(6, 3);
        button.VerticalAlignment = VerticalAlignment.Top;
        if (!button.Classes.Contains("toolbar"))
            button.Classes.Add("toolbar");
        if (tip is not null)
            ToolTip.SetTip(button, tip);
        return button;
    }

    /// <summary>
    /// Whether a bar of this width fits the labelled buttons in the room left over.
    /// </summary>
    public static bool FitsLabels(double widthWithLabels, double room) => room > 0 && widthWithLabels <= room;

    /// <summary>
    /// The width the labelled buttons need, and how much is left over. The width is remembered,
    /// so the icons-only pass can name the size again after it's over.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        // With nothing to collapse, the layout is the DockPanel's own.
        if (_labels.Count > 0)
        {
            if (_widthWithLabels is null && !ShowsLabels)
                ShowLabels(true); // the first pass has to use them
            if (ShowsLabels)
            {
                // An infinite width keeps the wrap panel on one row, so this is the full labelled
                // width. It's only measured while labels show; otherwise the remembered width
                // stands.
                _actions.Measure(Size.Infinity);
                _widthWithLabels = _actions.DesiredSize.Width;
            }
            _right.Measure(Size.Infinity);
            // 106 is the search box's minimum of 100 plus its margins of 2 and 4. For example, 500
            // wide with 60 of right buttons and a search box gives 500 - 60 - 4 - 106 = 330, so
            // labels show if the actions need at most 330.
            var room = availableSize.Width - _right.DesiredSize.Width - 4 - (_search is null ? 0 : 106);
            // Value is always set by now, because labels were shown above whenever no width was
            // known. Zero or negative room always hides them.
            ShowLabels(FitsLabels(_widthWithLabels.Value, room));
        }
        return base.MeasureOverride(availableSize);
    }

    private void Fit()
    {
        // Forget the labelled width so the next measure shows the labels and measures them afresh.
        _widthWithLabels = null;
        InvalidateMeasure();
    }

    private void ShowLabels(bool show)
    {
        // Only labels that change are touched, so a repeated call with the same value invalidates
        // nothing.
        foreach (var label in _labels.Values)
            if (label.IsVisible != show)
            {
                label.IsVisible = show;
                // Change the width the buttons ask for, not just whether they paint.
                for (Visual v = label; v is not null && v != this; v = v.GetVisualParent())
                    (v as Layoutable)?.InvalidateMeasure();
            }
    }
}
