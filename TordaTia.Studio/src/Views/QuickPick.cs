/*
 * A filterable pick list that shows itself inside a host control, lists items from a
 * caller-supplied source on each text change, and runs the chosen item's action. Show records
 * which element had focus, installs the popup and fills the list. Keys tunnel through OnKeyDown:
 * Escape closes, Up and Down move the selection, and Enter runs the selected item. Running closes
 * the popup before awaiting the item's action and sends any exception to the error callback.
 * Losing focus to anything outside the popup closes it without restoring focus.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace TordaTia.Studio.Views;

/// <summary>
/// Run is only invoked after the popup has closed; Detail and Hint are drawn dimmed to the right of
/// Title.
/// </summary>
internal sealed record QuickPickItem(string Title, string Detail, string Hint, Func<Task> Run);

internal sealed class QuickPick : Border
{
    /// <summary>
    /// Caps the rows taken from the source per refresh, so a source yielding 500 matches shows the
    /// first 200.
    /// </summary>
    private const int MaxItems = 200;
    private readonly ContentControl _host;
    private readonly Action<Exception> _onError;
    private readonly TextBox _input = new() { MinWidth = 560 };
    private readonly ListBox _list = new() { MaxHeight = 420 };
    /// <summary>
    /// Empty until Show supplies a source, and reset by Close so a closed popup holds no reference
    /// to it.
    /// </summary>
    private Func<string, IEnumerable<QuickPickItem>> _source = _ => Array.Empty<QuickPickItem>();
    /// <summary>
    /// Captured in Show and refocused by Close when restoreFocus is true.
    /// </summary>
    private IInputElement? _previousFocus;

    public QuickPick(ContentControl host, Action<Exception> onError)
    {
        _host = host;
        _onError = onError;
        Width = 600;
        Padding = new(6);
        CornerRadius = new(6);
        BorderThickness = new(1);
        BoxShadow = BoxShadows.Parse("0 4 16 0 #50000000");
        Bind(BackgroundProperty, this.GetResourceObservable("SystemControlBackgroundAltHighBrush"));
        Bind(BorderBrushProperty, this.GetResourceObservable("SystemControlForegroundBaseLowBrush"));
        _list.ItemTemplate = new FuncDataTemplate<QuickPickItem?>((item, _) => item is null ? new Panel() : CreateRow(item));
        // A tap anywhere in the list runs whichever item is selected at that moment.
        _list.AddHandler(InputElement.TappedEvent, async (_, _) => await RunSelectedAsync(), RoutingStrategies.Direct | RoutingStrategies.Bubble);
        _input.TextChanged += (_, _) => UpdateItems();
        var stack = new StackPanel { Spacing = 4 };
        stack.Children.Add(_input);
        stack.Children.Add(_list);
        Child = stack;
        // Tunnel routing lets the popup see Up, Down, Enter and Escape before the TextBox acts on
        // them.
        AddHandler(InputElement.KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
        // Posted at Background priority so focus has settled on its new element before
        // CloseIfFocusLeft checks it; moving into the list keeps the popup open.
        _input.LostFocus += (_, _) => Dispatcher.UIThread.Post(CloseIfFocusLeft, DispatcherPriority.Background);
    }

    public event Action? Closed;

    public void Show(string placeholder, Func<string, IEnumerable<QuickPickItem>> source, string initialText = "")
    {
        // Read before the input takes focus, so it names the element the user was in.
        _previousFocus = TopLevel.GetTopLevel(_host)?.FocusManager?.GetFocusedElement();
        _source = source;
        _input.PlaceholderText = placeholder;
        _input.Text = initialText;
        _host.Content = this;
        _host.IsVisible = true;
        UpdateItems();
        // Deferred to Loaded so the input is attached before it is focused; the caret goes to the
        // end of any initial text.
        Dispatcher.UIThread.Post(() => { _input.Focus(); _input.CaretIndex = _input.Text?.Length ?? 0; }, DispatcherPriority.Loaded);
    }

    public void UpdateSource(Func<string, IEnumerable<QuickPickItem>> source)
    {
        _source = source;
        if (_host.IsVisible) UpdateItems();
    }

    public void Close(bool restoreFocus = true)
    {
        // Makes repeat calls harmless, so Closed fires only once even if a focus loss follows an
        // Enter that already closed.
        if (!_host.IsVisible) return;
        _host.IsVisible = false;
        _host.Content = null;
        _source = _ => Array.Empty<QuickPickItem>();
        _list.ItemsSource = null;
        if (restoreFocus) _ = _previousFocus?.Focus();
        Closed?.Invoke();
    }

    private void UpdateItems()
    {
        var items = _source(_input.Text ?? "").Take(MaxItems).ToList();
        _list.ItemsSource = items;
        // Preselecting the first row lets Enter run the top match at once; an empty result hides
        // the list entirely.
        _list.SelectedIndex = items.Count > 0 ? 0 : -1;
        _list.IsVisible = items.Count > 0;
    }

    private async void OnKeyDown(object? sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Escape: Close(); break;
            case Key.Down: Move(1); break;
            case Key.Up: Move(-1); break;
            case Key.Enter:
                // Marked handled before the await, because routing continues as soon as the
                // handler yields.
                e.Handled = true;
                await RunSelectedAsync();
                return;
            // Other keys stay unhandled and reach the TextBox for normal editing.
            default: return;
        }
        e.Handled = true;
    }

    private void Move(int delta)
    {
        if (_list.ItemCount == 0) return;
        // Clamped so Up on the first row stays at 0 and Down on the last row stays at ItemCount -
        // 1.
        _list.SelectedIndex = Math.Clamp(_list.SelectedIndex + delta, 0, _list.ItemCount - 1);
        _list.ScrollIntoView(_list.SelectedIndex);
    }

    private async Task RunSelectedAsync()
    {
        if (_list.SelectedItem is not QuickPickItem item) return;
        // Closing first puts focus back on the previous element before the action runs.
        Close();
        try { await item.Run(); }
        catch (Exception ex) { _onError(ex); }
    }

    private void CloseIfFocusLeft()
    {
        var focused = TopLevel.GetTopLevel(_host)?.FocusManager?.GetFocusedElement() as Visual;
        // Focus outside the popup closes it; focus is not restored so it stays where the user
        // moved it.
        if (focused is null || !this.IsVisualAncestorOf(focused)) Close(restoreFocus: false);
    }

    private static Control CreateRow(QuickPickItem item)
    {
        // The middle column takes the remaining width, so only the detail text is trimmed with an
        // ellipsis.
        var grid = new Grid { ColumnDefinitions = new("Auto,*,Auto") };
        var title = new TextBlock { Text = item.Title, VerticalAlignment = VerticalAlignment.Center };
        var detail = new TextBlock { Text = item.Detail, Opacity = .6, FontSize = 12, Margin = new(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        var hint = new TextBlock { Text = item.Hint, Opacity = .6, FontSize = 12, Margin = new(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(detail, 1);
        Grid.SetColumn(hint, 2);
        grid.Children.AddRange(new Control[] { title, detail, hint });
        return grid;
    }

    /// <summary>
    /// Every space-separated term must occur somewhere in text, ignoring case and order: "fi op"
    /// matches "Open File". An empty or all-space filter has no terms and matches everything.
    /// </summary>
    public static bool Matches(string filter, string text)
        => filter.Split(' ', StringSplitOptions.RemoveEmptyEntries).All(term => text.Contains(term, StringComparison.OrdinalIgnoreCase));
}
