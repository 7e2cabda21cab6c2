/*
 * Builds a modal options window whose edits go into a private working copy and are written back to
 * each page's values only when OK is pressed. The constructor seeds that copy from every option on
 * every page, and `ShowPage` rebuilds the right-hand editor each time the category selection
 * changes. Each editor control gets a setter callback that writes into the working copy, so edits
 * survive switching pages. `ShowAsync` opens the window modally, then copies the working values
 * back through `SetValue` if the user accepted.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using TordaTia.Core;
using TordaTia.Sdk;

namespace TordaTia.Studio.Views;

/// <summary>Host-owned options editor: left category list, right page editor, OK/Cancel. Edits are kept in a working copy until OK is pressed.</summary>
internal sealed class OptionsDialog : Window
{
    private readonly IReadOnlyList<RegisteredOptionsPage> _pages;
    /// <summary>
    /// Keyed by page and option key, so two pages may reuse a key without clashing. The boxed
    /// values must be bool, double or string to match the casts in `CreateEditor`.
    /// </summary>
    private readonly Dictionary<(RegisteredOptionsPage Page, string Key), object> _working = new();
    private readonly ScrollViewer _content = new() { Padding = new Avalonia.Thickness(20, 12) };
    /// <summary>
    /// Set only by the OK handler. Cancel, Escape (through `IsCancel`) or closing the window all
    /// leave it false.
    /// </summary>
    private bool _accepted;

    private OptionsDialog(IReadOnlyList<RegisteredOptionsPage> pages, string title)
    {
        _pages = pages;
        // Every page is seeded up front, so `ShowAsync` can look up every key even for pages the
        // user never opened.
        foreach (var page in pages)
        foreach (var option in page.Page.Options)
            _working[(page, option.Key)] = page.Values.GetValue(option);

        Title = title;
        Width = 760;
        Height = 500;
        MinWidth = 600;
        MinHeight = 360;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var list = new ListBox { ItemsSource = pages.Select(p => p.Page.Title).ToList(), SelectedIndex = 0, Margin = new Avalonia.Thickness(8) };
        // Attached after `SelectedIndex` is already set, which is why the first page is shown
        // explicitly at the end of the constructor.
        list.SelectionChanged += (_, _) => ShowPage(list.SelectedIndex);

        var ok = new Button { Content = "OK", MinWidth = 80, IsDefault = true, HorizontalContentAlignment = HorizontalAlignment.Center };
        var cancel = new Button { Content = "Cancel", MinWidth = 80, IsCancel = true, HorizontalContentAlignment = HorizontalAlignment.Center };
        ok.Click += (_, _) => { _accepted = true; Close(); };
        cancel.Click += (_, _) => Close();
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Avalonia.Thickness(12) };
        buttons.Children.Add(ok);
        buttons.Children.Add(cancel);

        var body = new Grid { ColumnDefinitions = new ColumnDefinitions("200,Auto,*") };
        var divider = new Border { Width = 1, Opacity = 0.2, Background = Brushes.Gray };
        Grid.SetColumn(divider, 1);
        Grid.SetColumn(_content, 2);
        body.Children.AddRange([list, divider, _content]);

        var root = new DockPanel();
        DockPanel.SetDock(buttons, Avalonia.Controls.Dock.Bottom);
        root.Children.AddRange([buttons, body]);
        Content = root;
        // Posted at Input priority after opening, so the selected item's container has had a
        // chance to exist. If it does not, the list itself takes focus.
        Opened += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(() => (list.ContainerFromIndex(list.SelectedIndex) ?? (Avalonia.Input.IInputElement)list).Focus(), Avalonia.Threading.DispatcherPriority.Input);
        ShowPage(0);
    }

    /// <summary>Opens the editor, writes edits back on OK, and returns whether anything was changed.</summary>
    public static async System.Threading.Tasks.Task<bool> ShowAsync(Window owner, IReadOnlyList<RegisteredOptionsPage> pages, string title = "Options")
    {
        var dialog = new OptionsDialog(pages, title);
        await dialog.ShowDialog(owner);
        // On cancel the page values are left untouched and no change is reported.
        if (!dialog._accepted)
            return false;
        var changed = false;
        foreach (var page in pages)
        foreach (var option in page.Page.Options)
            changed |= page.Values.SetValue(option, dialog._working[(page, option.Key)]);
        return changed;
    }

    private void ShowPage(int index)
    {
        // Covers -1 when the selection is cleared, and an empty page list.
        if (index < 0 || index >= _pages.Count)
            return;
        var page = _pages[index];
        var stack = new StackPanel { Spacing = 14, MaxWidth = 520, HorizontalAlignment = HorizontalAlignment.Left };
        stack.Children.Add(new TextBlock { Text = page.Page.Title, FontSize = 18, FontWeight = FontWeight.SemiBold });
        if (page.Page.Description is { } pageDescription)
            stack.Children.Add(new TextBlock { Text = pageDescription, Opacity = 0.75, TextWrapping = TextWrapping.Wrap });
        foreach (var option in page.Page.Options)
            stack.Children.Add(CreateEditor(page, option));
        // Replacing the content discards the previous page's controls. Their edits already live in
        // `_working`.
        _content.Content = stack;
    }

    private Control CreateEditor(RegisteredOptionsPage page, OptionDefinition option)
    {
        var key = (page, option.Key);
        var current = _working[key];
        // Editors start from the working value, not the stored one, so revisiting a page shows
        // unsaved edits.
        var editor = option switch
        {
            BoolOption b => (Control)Labeled(null, CheckBoxFor(option.Label, (bool)current, v => _working[key] = v)),
            NumberOption n => Labeled(option.Label, NumberBoxFor(n, (double)current, v => _working[key] = v)),
            ChoiceOption c => Labeled(option.Label, ComboBoxFor(c, (string)current, v => _working[key] = v)),
            StringOption s => Labeled(option.Label, TextBoxFor(s, (string)current, v => _working[key] = v)),
            _ => new TextBlock { Text = option.Label + ": unsupported option type" },
        };
        if (option.Description is null)
            return editor;
        var holder = new StackPanel { Spacing = 3 };
        holder.Children.Add(editor);
        holder.Children.Add(new TextBlock { Text = option.Description, FontSize = 12, Opacity = 0.65, TextWrapping = TextWrapping.Wrap });
        return holder;
    }

    private static Control Labeled(string? label, Control control)
    {
        if (label is null)
            return control;
        var stack = new StackPanel { Spacing = 4 };
        stack.Children.Add(new TextBlock { Text = label });
        stack.Children.Add(control);
        return stack;
    }

    private static CheckBox CheckBoxFor(string label, bool value, Action<object> set)
    {
        var box = new CheckBox { Content = label, IsChecked = value };
        box.IsCheckedChanged += (_, _) => set(box.IsChecked ?? false);
        return box;
    }

    private static NumericUpDown NumberBoxFor(NumberOption option, double value, Action<object> set)
    {
        // Bounds are clamped to half the decimal range because converting an out-of-range or
        // infinite double to decimal throws. A Maximum of `double.MaxValue` becomes
        // `decimal.MaxValue / 2`.
        var box = new NumericUpDown { Value = (decimal)value, Minimum = (decimal)Math.Max(option.Minimum, (double)decimal.MinValue / 2), Maximum = (decimal)Math.Min(option.Maximum, (double)decimal.MaxValue / 2) };
        // With Decimals = 2 the step is 0.01 and the format is "0.00". With 0 it is 1 and "0".
        box.Increment = option.Decimals == 0 ? 1 : (decimal)Math.Pow(10, -option.Decimals);
        box.FormatString = option.Decimals == 0 ? "0" : "0." + new string('0', option.Decimals);
        box.Width = 160;
        box.HorizontalAlignment = HorizontalAlignment.Left;
        box.ValueChanged += (_, e) =>
        {
            // A cleared box gives a null NewValue, which leaves the working value as it was.
            // Otherwise the value is rounded with decimal's default to-even rule, so 1.235 at 2
            // decimals becomes 1.24.
            if (e.NewValue is { } rounded)
                set((double)Math.Round(rounded, option.Decimals));
        };
        return box;
    }

    private static ComboBox ComboBoxFor(ChoiceOption option, string value, Action<object> set)
    {
        var box = new ComboBox { ItemsSource = option.Choices, SelectedItem = value, MinWidth = 160 };
        box.SelectionChanged += (_, _) =>
        {
            // A null selection is ignored, keeping the last chosen string.
            if (box.SelectedItem is string chosen)
                set(chosen);
        };
        return box;
    }

    /// <summary>
    /// Instance method because the pickers use this window's `StorageProvider`.
    /// </summary>
    private Control TextBoxFor(StringOption option, string value, Action<object> set)
    {
        var box = new TextBox { Text = value, PlaceholderText = option.Placeholder, MinWidth = 360 };
        // A null text is stored as an empty string, so the working value stays a string.
        box.TextChanged += (_, _) => set(box.Text ?? "");
        if (option.Browse == PathKind.None)
            return box;
        var browse = new Button { Content = "Browse…" };
        browse.Click += async (_, _) =>
        {
            string? picked;
            if (option.Browse == PathKind.Folder)
            {
                var folders = await StorageProvider.OpenFolderPickerAsync(new Avalonia.Platform.Storage.FolderPickerOpenOptions { Title = option.Label });
                // A cancelled picker returns no items, and a non-local item yields no path. Either
                // way `picked` stays null and the text is left alone.
                picked = folders.FirstOrDefault()?.TryGetLocalPath();
            }
            else
            {
                var files = await StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions { Title = option.Label });
                picked = files.FirstOrDefault()?.TryGetLocalPath();
            }
            if (picked is not null)
                box.Text = picked;
        };
        var row = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(browse, Avalonia.Controls.Dock.Right);
        browse.Margin = new Avalonia.Thickness(6, 0, 0, 0);
        // The browse button is added first and docked right, so the text box, as the last child,
        // fills the remaining width.
        row.Children.AddRange([browse, box]);
        return row;
    }
}
