using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace TordaTia.Studio.Views;

/// <summary>
/// The Ctrl+Tab switcher over the main window: the open documents (most recently used first) and the tool
/// windows. Each further Ctrl+Tab moves the selection on (Ctrl+Shift+Tab back); releasing Ctrl goes to it.
/// </summary>
internal sealed class WindowSwitcher
{
    private readonly ContentControl _host;
    private readonly ListBox _documents = new() { MinWidth = 260, MaxHeight = 420 };
    private readonly ListBox _tools = new() { MinWidth = 180, MaxHeight = 420 };
    private List<SwitcherEntry> _entries = [];
    private int _index;

    public WindowSwitcher(ContentControl host)
    {
        _host = host;
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto"), RowDefinitions = new RowDefinitions("Auto,*") };
        grid.Children.Add(new TextBlock { Text = "Active Files", FontWeight = FontWeight.SemiBold, Margin = new Thickness(6, 4) });
        grid.Children.Add(new TextBlock { Text = "Tool Windows", FontWeight = FontWeight.SemiBold, Margin = new Thickness(6, 4) }.Also(t => Grid.SetColumn(t, 1)));
        Grid.SetRow(_documents, 1);
        Grid.SetRow(_tools, 1);
        Grid.SetColumn(_tools, 1);
        grid.Children.Add(_documents);
        grid.Children.Add(_tools);
        _documents.SelectionChanged += (_, _) => Follow(_documents, 0);
        _tools.SelectionChanged += (_, _) => Follow(_tools, _documents.ItemCount);
        _documents.DoubleTapped += (_, _) => Commit();
        _tools.DoubleTapped += (_, _) => Commit();
        _host.Content = new Border
        {
            Padding = new Thickness(8),
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
            BorderBrush = Brushes.Gray,
            [!Border.BackgroundProperty] = new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("SystemControlBackgroundAltHighBrush"),
            BoxShadow = BoxShadows.Parse("0 4 16 0 #60000000"),
            Child = grid,
        };
    }

    public bool IsOpen => _host.IsVisible;

    /// <summary>Opens the switcher on the entry after the current document (or before it, backwards); when it is
    /// already open, moves the selection one step.</summary>
    public void Show(IReadOnlyList<SwitcherEntry> tools, IReadOnlyList<SwitcherEntry> documents, bool backwards)
    {
        if (IsOpen)
        {
            Select(_index + (backwards ? -1 : 1));
            return;
        }
        _entries = [.. documents, .. tools];
        _documents.ItemsSource = documents.Select(d => Item(d)).ToList();
        _tools.ItemsSource = tools.Select(t => Item(t)).ToList();
        _host.IsVisible = true;
        // The first document is the current one, so the switcher starts on the one used before it.
        Select(backwards ? _entries.Count - 1 : Math.Min(1, _entries.Count - 1));
    }

    /// <summary>Goes to the selected entry and closes the switcher.</summary>
    public void Commit()
    {
        if (!IsOpen) return;
        _host.IsVisible = false;
        if (_index >= 0 && _index < _entries.Count)
            _entries[_index].Activate();
    }

    private void Select(int index)
    {
        if (_entries.Count == 0) return;
        _index = ((index % _entries.Count) + _entries.Count) % _entries.Count;
        if (_index < _documents.ItemCount)
        {
            _documents.SelectedIndex = _index;
            _tools.SelectedIndex = -1;
        }
        else
        {
            _tools.SelectedIndex = _index - _documents.ItemCount;
            _documents.SelectedIndex = -1;
        }
    }

    private void Follow(ListBox list, int offset)
    {
        if (list.SelectedIndex >= 0) _index = offset + list.SelectedIndex;
    }

    private static Control Item(SwitcherEntry entry)
    {
        var panel = new StackPanel { Margin = new Thickness(2) };
        panel.Children.Add(new TextBlock { Text = entry.Title });
        if (!string.IsNullOrEmpty(entry.Detail))
            panel.Children.Add(new TextBlock { Text = entry.Detail, FontSize = 11, Opacity = 0.6, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 360 });
        ToolTip.SetTip(panel, entry.Detail);
        return panel;
    }
}
