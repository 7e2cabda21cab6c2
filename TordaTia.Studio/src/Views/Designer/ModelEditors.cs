/*
 * Modal editors let the user change a list of items or a table model on working copies and return
 * a new value only when OK is accepted. TableModelDraft copies a DesignTableModel into mutable
 * column and row lists, keeps every row as wide as the column list, checks cells against their
 * column type and builds a fresh model. EditTableAsync binds controls to one draft: column edits
 * replace the column record and rebuild the grids, while cell edits write straight into the draft
 * rows. Both editors go through Dialog, whose OK runs an accept callback that either sets the
 * captured result and closes, or returns a message that the window shows; Cancel leaves the result
 * null.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using TordaTia.Sdk;

namespace TordaTia.Studio.Views.Designer;

/// Working-model editors for the items (enum) and table-row editors.
/// Both are pure edits of the configuration values — nothing is generated
/// or saved until the Properties panel's own Save.

internal sealed class TableModelDraft
{
    /// <summary>
    /// Offered column types, in picker order: a ComboBox index maps straight into this array. Fits
    /// checks all but Object and String, which accept any text.
    /// </summary>
    public static readonly string[] Types = { "java.lang.Object", "java.lang.String",
        "java.lang.Boolean", "java.lang.Integer", "java.lang.Long", "java.lang.Short",
        "java.lang.Byte", "java.lang.Float", "java.lang.Double", "java.lang.Character" };

    public List<DesignTableColumn> Columns { get; }
    /// <summary>
    /// Each inner list holds exactly Columns.Count cells, and null marks an empty cell.
    /// </summary>
    public List<List<string?>> Rows { get; }

    public TableModelDraft(DesignTableModel model)
    {
        Columns = model.Columns.ToList();
        // Pads short rows with null and cuts long rows to the column count, so with 3 columns the
        // row ["a"] becomes ["a", null, null].
        Rows = model.Rows.Select(r => Enumerable.Range(0, Columns.Count).Select(i => i < r.Count ? r[i] : null).ToList()).ToList();
    }

    public void AddColumn()
    {
        // The default title counts from the current size, so a third column is named "Title 3"; it
        // starts as Object and editable, and every row gains a null cell to stay aligned.
        Columns.Add(new DesignTableColumn($"Title {Columns.Count + 1}", "java.lang.Object", true));
        foreach (var row in Rows)
            row.Add(null);
    }

    public void RemoveColumn(int index)
    {
        // Every row drops the same index as the column, which keeps the cells under their headers.
        Columns.RemoveAt(index);
        foreach (var row in Rows)
            row.RemoveAt(index);
    }

    public void SetRowCount(int count)
    {
        // A negative count is clamped to 0; shrinking discards the last rows with their values,
        // and growing adds all-null rows as wide as the current columns.
        count = Math.Max(0, count);
        while (Rows.Count > count)
            Rows.RemoveAt(Rows.Count - 1);
        while (Rows.Count < count)
            Rows.Add(Enumerable.Repeat<string?>(null, Columns.Count).ToList());
    }

    /// A human problem (value that does not fit the column's type), or null
    /// when every cell is either blank or parses.
    public string? Problem()
    {
        // Scans row by row and reports only the first failing cell; null cells are skipped, and
        // values are trimmed before checking but quoted untrimmed. For "abc" in an Integer column
        // titled Age on the second row, the message is: Row 2, Age: "abc" isn't a Integer.
        for (var r = 0; r < Rows.Count; r++)
            for (var c = 0; c < Columns.Count; c++)
            {
                var value = Rows[r][c];
                if (value != null && !Fits(value.Trim(), Columns[c].Type))
                    return $"Row {r + 1}, {Columns[c].Title}: \"{value}\" isn't a {Columns[c].Type.Split('.').Last()}.";
            }

        return null;
    }

    /// <summary>
    /// Boolean needs exactly lowercase "true" or "false"; the integer types allow a sign and the
    /// invariant culture, and Byte is parsed as sbyte, so "200" fails while "-5" fits. Float and
    /// Double share the double range, Character needs exactly one UTF-16 char, and Object, String
    /// or any unlisted type always fits. A cell holding only spaces trims to "", which fails every
    /// number type.
    /// </summary>
    private static bool Fits(string value, string type) => type switch
    {
        "java.lang.Boolean" => value == "true" || value == "false",
        "java.lang.Integer" => int.TryParse(value, System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out _),
        "java.lang.Long" => long.TryParse(value, System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out _),
        "java.lang.Short" => short.TryParse(value, System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out _),
        "java.lang.Byte" => sbyte.TryParse(value, System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out _),
        "java.lang.Float" or "java.lang.Double" => double.TryParse(value, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out _),
        "java.lang.Character" => value.Length == 1,
        _ => true,
    };

    /// <summary>
    /// Columns and rows are copied into arrays, so later draft edits don't reach the returned
    /// model.
    /// </summary>
    public DesignTableModel ToModel() => new(Columns.ToArray(),
        Rows.Select(IReadOnlyList<string?> (r) => r.ToArray()).ToList().ToArray());
}

internal static class ModelEditors
{
    public static async Task<DesignItems?> EditItemsAsync(Window owner, string title, DesignItems items)
    {
        var box = new TextBox { Text = string.Join('\n', items.Items), AcceptsReturn = true, Height = 220, Width = 320,
            TextWrapping = Avalonia.Media.TextWrapping.NoWrap };
        DesignItems? result = null;
        await Dialog(title, new StackPanel { Spacing = 6, Children = { new TextBlock { Text = "One item per line:" }, box } },
            () =>
            {
                // CRLF is normalized first; trailing blank lines are dropped but inner ones stay
                // as empty items, so "a\n\nb\n\n" gives ["a", "", "b"]. Returning null means OK
                // always closes.
                var lines = (box.Text ?? "").Replace("\r\n", "\n").Split('\n').ToList();
                while (lines.Count > 0 && lines[^1].Length == 0)
                    lines.RemoveAt(lines.Count - 1);
                result = new DesignItems(lines);
                return null;
            }).ShowDialog(owner);
        return result;
    }

    public static async Task<DesignTableModel?> EditTableAsync(Window owner, string title, DesignTableModel model)
    {
        var draft = new TableModelDraft(model);
        // Title stretches and the type, editable and remove controls size to content; grid row 0
        // holds the headings and column i sits on row i + 1.
        var columns = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto"), ColumnSpacing = 6, RowSpacing = 4 };
        var cells = new Grid { ColumnSpacing = 2, RowSpacing = 2 };

        void BuildColumns()
        {
            columns.Children.Clear();
            columns.RowDefinitions.Clear();
            columns.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            Add(new TextBlock { Text = "Title", FontWeight = Avalonia.Media.FontWeight.SemiBold }, 0, 0);
            Add(new TextBlock { Text = "Type", FontWeight = Avalonia.Media.FontWeight.SemiBold }, 0, 1);
            Add(new TextBlock { Text = "Editable", FontWeight = Avalonia.Media.FontWeight.SemiBold }, 0, 2);
            for (var i = 0; i < draft.Columns.Count; i++)
            {
                // Each handler captures its own copy of the index, so it edits the column it was
                // built for; a removal rebuilds everything so indices are renumbered.
                var index = i;
                var column = draft.Columns[i];
                columns.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                var titleBox = new TextBox { Text = column.Title, MinWidth = 140 };
                titleBox.TextChanged += (_, _) =>
                {
                    // Only the header texts are refreshed, not the whole cell grid, so typed cell
                    // values and their text boxes are left alone.
                    draft.Columns[index] = draft.Columns[index] with { Title = titleBox.Text ?? "" };
                    RebuildCellTitles();
                };
                var type = new ComboBox { ItemsSource = TableModelDraft.Types.Select(t => t.Split('.').Last()).ToList(),
                    SelectedIndex = Math.Max(0, Array.IndexOf(TableModelDraft.Types, column.Type)), MinWidth = 110 };
                type.SelectionChanged += (_, _) => draft.Columns[index] = draft.Columns[index]
                    with { Type = TableModelDraft.Types[Math.Max(0, type.SelectedIndex)] };
                var editable = new CheckBox { IsChecked = column.Editable, HorizontalAlignment = HorizontalAlignment.Center };
                editable.IsCheckedChanged += (_, _) => draft.Columns[index] = draft.Columns[index]
                    with { Editable = editable.IsChecked == true };
                var remove = new Button { Content = "Remove" };
                remove.Click += (_, _) =>
                {
                    // Removing shifts later indices, so both grids are rebuilt from the draft.
                    draft.RemoveColumn(index);
                    BuildColumns();
                    RebuildCells();
                };
                Add(titleBox, i + 1, 0);
                Add(type, i + 1, 1);
                Add(editable, i + 1, 2);
                Add(remove, i + 1, 3);
            }

            void Add(Control control, int row, int column)
            {
                Grid.SetRow(control, row);
                Grid.SetColumn(control, column);
                columns.Children.Add(control);
            }
        }

        void RebuildCellTitles()
        {
            // Headers are the only TextBlocks in the cell grid; the list is a snapshot taken
            // before texts change.
            foreach (var header in cells.Children.OfType<TextBlock>().ToList())
            {
                var cell = Grid.GetColumn(header);
                if (cell < draft.Columns.Count)
                    header.Text = draft.Columns[cell].Title;
            }
        }

        // Fixed 110-pixel columns, header row 0, and data row r on grid row r + 1.
        void RebuildCells()
        {
            cells.Children.Clear();
            cells.RowDefinitions.Clear();
            cells.ColumnDefinitions.Clear();
            foreach (var _ in draft.Columns)
                cells.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(110)));
            cells.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            for (var c = 0; c < draft.Columns.Count; c++)
            {
                var header = new TextBlock { Text = draft.Columns[c].Title, FontWeight = Avalonia.Media.FontWeight.SemiBold,
                    TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis };
                Grid.SetColumn(header, c);
                cells.Children.Add(header);
            }

            for (var r = 0; r < draft.Rows.Count; r++)
            {
                cells.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                for (var c = 0; c < draft.Columns.Count; c++)
                {
                    var row = r;
                    var column = c;
                    var cell = new TextBox { Text = draft.Rows[r][c] ?? "", MinHeight = 0, Padding = new Avalonia.Thickness(4, 2) };
                    // Empty text is stored as null, so Problem skips the cell and the model holds
                    // no value for it.
                    cell.TextChanged += (_, _) => draft.Rows[row][column] = string.IsNullOrEmpty(cell.Text) ? null : cell.Text;
                    Grid.SetRow(cell, r + 1);
                    Grid.SetColumn(cell, c);
                    cells.Children.Add(cell);
                }
            }
        }

        // Limits the table to 0 to 1000 rows; the initial value is set before the change handler
        // exists, so no rebuild fires here.
        var rowCount = new NumericUpDown { Minimum = 0, Maximum = 1000, Increment = 1, Value = draft.Rows.Count, FormatString = "0", Width = 120 };
        BuildColumns();
        RebuildCells();
        var add = new Button { Content = "_Add Column" };
        add.Click += (_, _) =>
        {
            draft.AddColumn();
            BuildColumns();
            RebuildCells();
        };
        rowCount.ValueChanged += (_, _) =>
        {
            // A cleared box gives a null Value, taken as 0, which drops every row.
            draft.SetRowCount((int)(rowCount.Value ?? 0));
            RebuildCells();
        };

        DesignTableModel? result = null;
        await Dialog(title, new StackPanel
        {
            Spacing = 8,
            Width = 560,
            Children =
            {
                new TextBlock { Text = "Columns", FontWeight = Avalonia.Media.FontWeight.Bold },
                columns,
                add,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { new TextBlock { Text = "Rows:", VerticalAlignment = VerticalAlignment.Center }, rowCount } },
                new TextBlock { Text = "Values (empty for none)", FontWeight = Avalonia.Media.FontWeight.Bold },
                new ScrollViewer { Content = cells, MaxHeight = 260, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto },
            },
        }, () =>
        {
            // A problem keeps the dialog open with the message, and result stays null until the
            // draft validates.
            var problem = draft.Problem();
            if (problem != null)
                return problem;
            result = draft.ToModel();
            return null;
        }).ShowDialog(owner);
        return result;
    }

    /// OK/Cancel dialog: OK runs accept() and stays open when it returns an
    /// error message to show.
    private static Window Dialog(string title, Control editor, Func<string?> accept)
    {
        // Hidden until accept returns a message; wrapping at the editor width keeps long messages
        // from widening the window.
        var error = new TextBlock { Foreground = Avalonia.Media.Brushes.Firebrick, IsVisible = false, TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxWidth = 560 };
        // IsDefault and IsCancel let Enter trigger OK and Escape trigger Cancel.
        var ok = new Button { Content = "OK", MinWidth = 80, IsDefault = true, HorizontalContentAlignment = HorizontalAlignment.Center };
        var cancel = new Button { Content = "Cancel", MinWidth = 80, IsCancel = true, HorizontalContentAlignment = HorizontalAlignment.Center };
        var window = new Window
        {
            Title = title,
            SizeToContent = SizeToContent.WidthAndHeight,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new StackPanel
            {
                Margin = new Avalonia.Thickness(16),
                Spacing = 10,
                Children =
                {
                    editor,
                    error,
                    new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { ok, cancel } },
                },
            },
        };
        ok.Click += (_, _) =>
        {
            // Any text from accept is shown and the window stays open; only null closes it, so the
            // caller's captured result is set exactly when accept succeeds.
            var message = accept();
            if (message != null)
            {
                error.Text = message;
                error.IsVisible = true;
                return;
            }

            window.Close();
        };
        // Cancel closes without calling accept, so the editor returns null.
        cancel.Click += (_, _) => window.Close();
        return window;
    }
}
