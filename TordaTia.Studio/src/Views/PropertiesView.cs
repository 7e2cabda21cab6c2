using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using TordaTia.Core;

namespace TordaTia.Studio.Views;

/// <summary>
/// The Properties panel. For a file or folder picked in the tree it shows name, path, type, size
/// and dates. For a selected design element it lists the properties, and simple values can be
/// edited in place.
/// </summary>
sealed class PropertiesView : ScrollViewer
{
    readonly LanguageRegistry _languages;
    readonly Grid _grid;
    /// <summary>
    /// Kept across ShowDesign calls, so the next element selected opens on the tab last picked. It
    /// is only consulted when that element has events; otherwise the property rows show.
    /// </summary>
    bool _showEvents;

    public PropertiesView(LanguageRegistry languages)
    {
        _grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), Margin = new Thickness(10) };
        _languages = languages;
        Content = _grid;
        // Starts on the "nothing selected" hint, since both Exists checks return false for null.
        Show(null);
    }

    /// <summary>Shows a path's facts; a null or empty path shows the "nothing selected" hint.</summary>
    public void Show(string? path)
    {
        // Rows are appended at index RowDefinitions.Count, so both collections must be cleared
        // together, or stale definitions would push the new rows down.
        _grid.Children.Clear();
        _grid.RowDefinitions.Clear();

        FileSystemInfo? info = null;
        // Directories are checked first. The null-forgiving operator holds because Exists is false
        // for null.
        if (Directory.Exists(path)) info = new DirectoryInfo(path!);
        else if (File.Exists(path)) info = new FileInfo(path!);

        if (info is null)
        {
            AddRow("", "Select a file or folder to see its properties.");
            return;
        }

        AddRow("Name", info.Name);
        AddRow("Full Path", info.FullName);

        if (info is FileInfo file)
        {
            // Falls back to "File" when no registered language claims the file.
            AddRow("Type", _languages.FindForFile(file.FullName)?.DisplayName ?? "File");
            AddRow("Size", FormatSize(file.Length));
            AddRow("Read-only", file.IsReadOnly ? "Yes" : "No");
        }
        else
        {
            AddRow("Type", "Folder");
        }

        AddRow("Created", info.CreationTime.ToString("g"));
        AddRow("Modified", info.LastWriteTime.ToString("g"));
    }

    /// <summary>Shows a selected design element's properties, sorted by name. Editable values get an
    /// in-place editor when an edit callback is given; supplied events add an Events tab.</summary>
    public void ShowDesign(TordaTia.Sdk.DesignElement element,
        Action<string, TordaTia.Sdk.DesignValue>? edit = null,
        DesignEvents? events = null)
    {
        _grid.Children.Clear();
        _grid.RowDefinitions.Clear();

        // A null or empty events list shows no tabs, since the lifted comparison with null is
        // false.
        if (events is not null && events.Events?.Count > 0)
        {
            AddTabs(element, edit, events);
            if (_showEvents)
            {
                ShowEvents(element, events);
                return;
            }
        }
        AddRow("(Name)", NameOf(element));
        AddRow("Type", element.Type);
        foreach (var (name, value) in element.Properties.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase))
        {
            // Name is the property shown as (Name) above, taken from the element's id. The match
            // is exact, so a differently cased key is still listed.
            if (name == "Name") continue;
            // Each iteration captures its own name, so every row's edit callback reports its own
            // property.
            if (edit is null || !IsEditable(value)) AddRow(name, Display(value));
            else AddEditableRow(name, value, changed => edit(name, changed));
        }
    }

    /// <summary>Properties ⇄ Events, at the top of the panel, above the (Name) row; clicking a tab
    /// redraws the panel with that tab's rows.</summary>
    void AddTabs(TordaTia.Sdk.DesignElement element,
        Action<string, TordaTia.Sdk.DesignValue>? edit, DesignEvents events)
    {
        // Taken before the definition is added, so the tabs get the row just created, which is 0
        // after clearing.
        var row = _grid.RowDefinitions.Count;
        _grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

        Avalonia.Controls.Primitives.ToggleButton tab(string label, bool events_)
        {
            var button = new Avalonia.Controls.Primitives.ToggleButton
            {
                Content = label, Padding = new Thickness(10, 2), Margin = new Thickness(0, 0, 4, 8),
                IsChecked = _showEvents == events_,
            };
            // Each click rebuilds the panel with fresh buttons, so the checked state always comes
            // from _showEvents. Whatever a click does to the old button, even unchecking the
            // active tab, is thrown away.
            button.Click += (_, _) => { _showEvents = events_; ShowDesign(element, edit, events); };
            return button;
        }
        var tabs = new StackPanel { Orientation = Orientation.Horizontal, Children = { tab("Properties", false), tab("Events", true) } };
        Grid.SetRow(tabs, row);
        Grid.SetColumnSpan(tabs, 2);
        _grid.Children.Add(tabs);
    }

    /// <summary>"(none)" for the synthetic page root, whose id starts with '#'.</summary>
    static string NameOf(TordaTia.Sdk.DesignElement element) => element.Id.StartsWith('#') ? "(none)" : element.Id;

    /// <summary>The Events rows: each event with its handler's name, editable; the default event in
    /// bold; double click applies the current handler or a newly named one.</summary>
    void ShowEvents(TordaTia.Sdk.DesignElement element, DesignEvents events)
    {
        AddRow("(Name)", NameOf(element));
        foreach (var info in events.Events)
        {
            var row = _grid.RowDefinitions.Count;
            _grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var label = new TextBlock
            {
                Text = info.Name, FontWeight = info.IsDefault ? FontWeight.Bold : FontWeight.SemiBold,
                Margin = new Thickness(0, 3, 12, 3), VerticalAlignment = VerticalAlignment.Center,
            };
            // An event without a handler shows blank, so leaving the box blank isn't taken as
            // removing it.
            var shown = events.HandlerOf(info.Name) ?? "";
            var box = new TextBox { Text = shown, Margin = new Thickness(0, 1), MinHeight = 0, Padding = new Thickness(4, 2) };
            // Typing names the handler on blur or Enter; a blank removes it.
            void commit()
            {
                var name = (box.Text ?? "").Trim();
                // A blur after no edit, or after adding only surrounding spaces, doesn't call
                // SetHandler.
                if (name == shown) return;
                shown = name;
                events.SetHandler(info.Name, name.Length == 0 ? null : name);
            }
            box.KeyDown += (_, e) =>
            {
                // Handled so the key doesn't also reach parent controls. Escape restores the last
                // committed name without applying it.
                if (e.Key == Avalonia.Input.Key.Enter) { commit(); e.Handled = true; }
                else if (e.Key == Avalonia.Input.Key.Escape) { box.Text = shown; e.Handled = true; }
            };
            box.LostFocus += (_, _) => commit();
            // Double click in either cell applies the handler, naming a new one when there is none.
            void next(object? s, Avalonia.Input.TappedEventArgs e) => events.SetHandler(info.Name, events.HandlerOf(info.Name) ?? events.NewName(info.Name));
            box.DoubleTapped += next;
            label.DoubleTapped += next;
            Grid.SetRow(label, row);
            Grid.SetRow(box, row);
            Grid.SetColumn(box, 1);
            _grid.Children.Add(label);
            _grid.Children.Add(box);
        }
    }

    /// <summary>The Events tab's source: the element's events, each one's current handler (null until it
    /// has one), how to set or remove a handler, and how to name a new one.</summary>
    internal sealed record DesignEvents(
        IReadOnlyList<TordaTia.Sdk.DesignEventInfo> Events,
        Func<string, string?> HandlerOf,
        Action<string, string?> SetHandler,
        Func<string, string> NewName);

    /// <summary>Whether a value gets an editor rather than plain text: the simple typed ones, and the
    /// three with a structure worth seeing, the items list, the table and the reference.</summary>
    static bool IsEditable(TordaTia.Sdk.DesignValue value) => value is TordaTia.Sdk.DesignText
        or TordaTia.Sdk.DesignNumber or TordaTia.Sdk.DesignBool or TordaTia.Sdk.DesignEnum
        or TordaTia.Sdk.DesignPoint or TordaTia.Sdk.DesignSize or TordaTia.Sdk.DesignSpacing
        or TordaTia.Sdk.DesignReference or TordaTia.Sdk.DesignItems or TordaTia.Sdk.DesignTableModel;

    /// <summary>Turns edited text back into a value of the same kind, or null when it doesn't parse.
    /// Point, size and spacing text is split on commas or semicolons and read in the current culture.</summary>
    internal static TordaTia.Sdk.DesignValue? ParseValue(TordaTia.Sdk.DesignValue old, string text) => old switch
    {
        TordaTia.Sdk.DesignText => new TordaTia.Sdk.DesignText(text),
        TordaTia.Sdk.DesignNumber => double.TryParse(text.Trim(), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.CurrentCulture, out var n) ? new TordaTia.Sdk.DesignNumber(n) : null,
        TordaTia.Sdk.DesignBool => bool.TryParse(text.Trim(), out var b) ? new TordaTia.Sdk.DesignBool(b) : null,
        TordaTia.Sdk.DesignEnum => text.Trim().Length == 0 ? null
            : new TordaTia.Sdk.DesignEnum(string.Join(", ", text.Split(new[] { ',', '|' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))),
        TordaTia.Sdk.DesignPoint => ParseNumbers(text, 2) is { Length: 2 } pair ? new TordaTia.Sdk.DesignPoint(pair[0], pair[1]) : null,
        TordaTia.Sdk.DesignSize => ParseNumbers(text, 2) is { Length: 2 } pair ? new TordaTia.Sdk.DesignSize(pair[0], pair[1]) : null,
        TordaTia.Sdk.DesignSpacing => ParseNumbers(text, 4) is { Length: 4 } four ? new TordaTia.Sdk.DesignSpacing(four[0], four[1], four[2], four[3])
            : ParseNumbers(text, 1) is { Length: 1 } one ? new TordaTia.Sdk.DesignSpacing(one[0], one[0], one[0], one[0]) : null,
        TordaTia.Sdk.DesignReference => new TordaTia.Sdk.DesignReference(text.Trim()),
        _ => null,
    };

    /// <summary>An editable row: a button opening the items or table editor, a check box for a bool,
    /// or a box of its value's text, committed on blur or Enter, with Escape showing the value again.</summary>
    void AddEditableRow(string label, TordaTia.Sdk.DesignValue value, Action<TordaTia.Sdk.DesignValue> changed)
    {
        var row = _grid.RowDefinitions.Count;
        _grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        var name = new TextBlock { Text = label, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 3, 12, 3), VerticalAlignment = VerticalAlignment.Center };
        Control editor;
        // Items and the table each get a Button beside the value's own text that opens their editor.
        async void open()
        {
            // The editors need a Window as owner; when the panel isn't hosted in one, the button
            // does nothing.
            if (TopLevel.GetTopLevel(this) is not Avalonia.Controls.Window window) return;
            TordaTia.Sdk.DesignValue? edited = value switch
            {
                TordaTia.Sdk.DesignItems items => await TordaTia.Studio.Views.Designer.ModelEditors.EditItemsAsync(window, label, items),
                TordaTia.Sdk.DesignTableModel table => await TordaTia.Studio.Views.Designer.ModelEditors.EditTableAsync(window, label, table),
                _ => null,
            };
            // A null result means the editor was closed without a change.
            if (edited is not null) changed(edited);
        }
        if (value is TordaTia.Sdk.DesignItems or TordaTia.Sdk.DesignTableModel)
        {
            var button = new Button { Content = "…", Padding = new Thickness(8, 0), Margin = new Thickness(6, 1, 0, 1), VerticalAlignment = VerticalAlignment.Center };
            ToolTip.SetTip(button, "Edit " + label);
            button.Click += (_, _) => open();
            var text = new TextBlock { Text = Display(value), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            // DockPanel fills its last child, so the text must come after the button to take the
            // remaining width.
            var panel = new DockPanel { Margin = new Thickness(0, 1), Children = { button, text } };
            DockPanel.SetDock(button, Avalonia.Controls.Dock.Right);
            editor = panel;
        }
        else if (value is TordaTia.Sdk.DesignBool boolean)
        {
            var check = new CheckBox { IsChecked = boolean.Value, Margin = new Thickness(0, 1) };
            // Toggling applies the change at once.
            check.IsCheckedChanged += (_, _) => changed(new TordaTia.Sdk.DesignBool(check.IsChecked ?? false));
            editor = check;
        }
        else
        {
            var shown = Display(value);
            var box = new TextBox { Text = shown, Margin = new Thickness(0, 1), MinHeight = 0, Padding = new Thickness(4, 2) };
            void commit()
            {
                if (box.Text == shown) return;
                // A null result means the text didn't parse and the box reverts. For example, "5"
                // for a spacing gives 5 on all four sides, "1, 2" for a spacing fails, and
                // "Left|Top" for an enum becomes "Left, Top".
                var parsed = ParseValue(value, box.Text ?? "");
                if (parsed is null) { box.Text = shown; return; }
                // Keeps the text as typed rather than re-displaying the parsed value, so the box
                // doesn't change under the user. Typing the same text again then counts as no
                // change.
                shown = box.Text ?? "";
                changed(parsed);
            }
            box.KeyDown += (_, e) =>
            {
                if (e.Key == Avalonia.Input.Key.Enter) { commit(); e.Handled = true; }
                else if (e.Key == Avalonia.Input.Key.Escape) { box.Text = shown; e.Handled = true; }
            };
            box.LostFocus += (_, _) => commit();
            editor = box;
        }
        Grid.SetRow(name, row);
        Grid.SetRow(editor, row);
        Grid.SetColumn(editor, 1);
        _grid.Children.Add(name);
        _grid.Children.Add(editor);
    }

    /// <summary>
    /// The text shown for a value, also an editor's starting text; numbers are written in the
    /// current culture, as ParseValue reads them. A color is its name, or "10, 20, 30" when fully
    /// opaque and "128, 10, 20, 30" with alpha. A font reads like "Arial, 9pt, style=Bold, Italic".
    /// </summary>
    internal static string Display(TordaTia.Sdk.DesignValue value) => value switch
    {
        TordaTia.Sdk.DesignText text => text.Value,
        TordaTia.Sdk.DesignNumber number => number.Value.ToString(System.Globalization.CultureInfo.CurrentCulture),
        TordaTia.Sdk.DesignBool boolean => boolean.Value ? "True" : "False",
        TordaTia.Sdk.DesignEnum enumeration => enumeration.Value,
        TordaTia.Sdk.DesignColor color => color.Name ?? (color.A == 255 ? $"{color.R}, {color.G}, {color.B}" : $"{color.A}, {color.R}, {color.G}, {color.B}"),
        TordaTia.Sdk.DesignFont font => $"{font.Family}, {font.Size}pt" + (font.Bold || font.Italic || font.Underline ? ", style=" + string.Join(", ", new[] { font.Bold ? "Bold" : null, font.Italic ? "Italic" : null, font.Underline ? "Underline" : null }.OfType<string>()) : ""),
        TordaTia.Sdk.DesignPoint point => $"{point.X}, {point.Y}",
        TordaTia.Sdk.DesignSize size => $"{size.Width}, {size.Height}",
        TordaTia.Sdk.DesignSpacing spacing => $"{spacing.Left}, {spacing.Top}, {spacing.Right}, {spacing.Bottom}",
        TordaTia.Sdk.DesignReference reference => reference.ElementId,
        TordaTia.Sdk.DesignItems items when items.Items?.Count == 1 => "1 item",
        TordaTia.Sdk.DesignItems items => $"{items.Items.Count} items",
        TordaTia.Sdk.DesignTableModel table => $"{table.Columns.Count} column{(table.Columns.Count == 1 ? "" : "s")}, {table.Rows.Count} row{(table.Rows.Count == 1 ? "" : "s")}",
        _ => value.Source ?? "",
    };

    void AddRow(string label, string value)
    {
        var row = _grid.RowDefinitions.Count;
        _grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

        var name = new TextBlock { Text = label, FontWeight = Avalonia.Media.FontWeight.SemiBold, Margin = new Thickness(0, 3, 12, 3) };
        // Selectable so a path or value can be copied.
        var editor = new SelectableTextBlock { Text = value, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Margin = new Thickness(0, 3) };

        Grid.SetRow(name, row);
        Grid.SetRow(editor, row);
        Grid.SetColumn(editor, 1);

        _grid.Children.Add(name);
        _grid.Children.Add(editor);
    }

    /// <summary>The text split on commas or semicolons and read as numbers in the current culture;
    /// null when it isn't exactly count numbers. Where the comma is also the decimal separator and
    /// that gives the wrong count, only a comma followed by a space splits.</summary>
    static double[]? ParseNumbers(string text, int count)
    {
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // Empty entries are kept, so "1,,2" or a trailing comma fails rather than being skipped.
        // Commas split the text before any number is read, so "3, 4" reads as 3 and 4.
        var parts = text.Split(new[] { ',', ';' }, StringSplitOptions.TrimEntries);
        // Display writes 1.5 and 2 as "1,5, 2" there.
        if (parts.Length != count && culture.NumberFormat.NumberDecimalSeparator == ",")
            parts = text.Split(new[] { ", ", ";" }, StringSplitOptions.TrimEntries);
        if (parts.Length != count) return null;
        var numbers = new double[count];
        for (var i = 0; i < count; i++)
            if (!double.TryParse(parts[i], System.Globalization.NumberStyles.Float, culture, out numbers[i])) return null;
        return numbers;
    }

    /// <summary>
    /// 1023 gives "1023 bytes", 1536 gives "1.5 KB" and 1048576 gives "1 MB". Larger sizes stay in
    /// MB, so 5 GiB shows as "5120 MB".
    /// </summary>
    static string FormatSize(long bytes) => bytes < 1024 ? $"{bytes} bytes" : bytes < 1024 * 1024 ? $"{bytes / 1024.0:0.#} KB" : $"{bytes / (1024.0 * 1024.0):0.#} MB";
}
