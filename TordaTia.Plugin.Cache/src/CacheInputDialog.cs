/*
 * Shows a modal Avalonia window that collects one or more text values, and optionally a choice
 * from a combo box, then hands them back to the caller. ShowAsync builds the dialog, awaits
 * ShowDialog on the owner, and returns the stored result. That result is set only when Accept runs
 * the check callback and the callback returns null. A non-null message from the check appears in
 * the error line and keeps the window open. Cancel, Escape or closing the window leaves the result
 * null. Internal accessors let tests read the boxes, choice and error, and call Accept directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace TordaTia.Plugin.Cache;

// One labelled text box in a CacheInputDialog. Initial and Placeholder are optional.
internal sealed record CacheInputField(string Label, string Initial = "", string? Placeholder = null);

// A small modal for entering one or more values, optionally with a choice from a list.
// `Boxes` is every text box in order, `Choice` is the one combo box when there is one.
internal sealed class CacheInputDialog : Window
{
    private readonly ComboBox? _choice;
    private readonly TextBox[] _boxes;
    private readonly TextBlock _error;
    private readonly Func<IReadOnlyList<string>, string?, string?> _check;
    /// <summary>
    /// Stays null unless Accept succeeds, so a null return from ShowAsync means the user backed
    /// out.
    /// </summary>
    private (IReadOnlyList<string> Values, string? Choice)? _result;

    private CacheInputDialog(string title, string? intro, IReadOnlyList<CacheInputField> fields,
        (string Label, IReadOnlyList<string> Items)? choice, string accept,
        Func<IReadOnlyList<string>, string?, string?> check)
    {
        _error = new TextBlock { Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap, MaxWidth = 420, IsVisible = false };
        _check = check;
        Title = title;
        SizeToContent = SizeToContent.WidthAndHeight;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // Two columns - label, then field - so every text box lines up whatever the labels say.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), RowSpacing = 8, ColumnSpacing = 12 };
        // One box per field, in field order, so index i of the values passed to the check matches
        // fields[i].
        _boxes = [.. fields.Select(f => new TextBox { Text = f.Initial, PlaceholderText = f.Placeholder, MinWidth = 300 })];
        // The choice row is added before the text rows, so when present it takes grid row 0 and
        // the fields start at row 1.
        if (choice is { } c)
        {
            // SelectedIndex 0 preselects the first item; with an empty list nothing is selected
            // and Accept passes a null choice.
            _choice = new ComboBox { ItemsSource = c.Items, SelectedIndex = 0, HorizontalAlignment = HorizontalAlignment.Stretch };
            AddRow(c.Label, _choice, grid);
        }
        foreach (var (field, box) in fields.Zip(_boxes))
            AddRow(field.Label, box, grid);

        var ok = new Button
        {
            Content = accept, MinWidth = 80, IsDefault = true,
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        var cancel = new Button
        {
            Content = "Cancel", MinWidth = 80, IsCancel = true,
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        // IsDefault lets Enter trigger Accept, and IsCancel lets Escape press Cancel, which closes
        // without setting a result.
        ok.Click += (_, _) => Accept();
        cancel.Click += (_, _) => Close();

        var panel = new StackPanel { Margin = new Thickness(20), Spacing = 12 };
        if (intro is not null)
            panel.Children.Add(new TextBlock { Text = intro, Opacity = 0.7, TextWrapping = TextWrapping.Wrap, MaxWidth = 420 });
        panel.Children.Add(grid);
        panel.Children.Add(_error);
        panel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { ok, cancel } });
        Content = panel;

        // Focus the first box after layout and select its text.
        Opened += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            var first = _boxes.FirstOrDefault();
            first?.Focus();
            first?.SelectAll();
        }, Avalonia.Threading.DispatcherPriority.Input);
    }

    public static async Task<(IReadOnlyList<string> Values, string? Choice)?> ShowAsync(
        Window owner, string title, string? intro, IReadOnlyList<CacheInputField> fields,
        string accept = "OK", (string Label, IReadOnlyList<string> Items)? choice = null,
        Func<IReadOnlyList<string>, string?, string?>? check = null)
    {
        // Without a check every entry is accepted, since the default always returns null.
        var dialog = new CacheInputDialog(title, intro, fields, choice, accept, check ?? ((_, _) => null));
        await dialog.ShowDialog(owner);
        return dialog._result;
    }

    internal IReadOnlyList<TextBox> Boxes => _boxes;
    internal ComboBox? Choice => _choice;
    /// <summary>
    /// Returns the message only while it is shown, so it is null before any failed attempt.
    /// </summary>
    internal string? Error => _error.IsVisible ? _error.Text : null;

    internal void AcceptForTest() => Accept();

    private void Accept()
    {
        // A null box text becomes an empty string, so the check never sees null values.
        var values = _boxes.Select(b => b.Text ?? "").ToArray();
        var choice = _choice?.SelectedItem as string;
        var problem = _check(values, choice);
        // A failed check shows its message and returns early; the next attempt overwrites the
        // text, and a later success closes the window instead of hiding it.
        if (problem is not null)
        {
            _error.Text = problem;
            _error.IsVisible = true;
            return;
        }
        _result = (values, choice);
        Close();
    }

    private static void AddRow(string label, Control control, Grid grid)
    {
        // The new row index is the current row count; for example, after the choice row the first
        // field lands in row 1.
        var row = grid.RowDefinitions.Count;
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        // Target links the label to its control; the label stays in column 0 by default while the
        // control goes to column 1.
        var l = new Label { Content = label, Target = control, VerticalAlignment = VerticalAlignment.Center, Padding = new Thickness(0) };
        Grid.SetRow(l, row);
        Grid.SetRow(control, row);
        Grid.SetColumn(control, 1);
        grid.Children.Add(l);
        grid.Children.Add(control);
    }
}
