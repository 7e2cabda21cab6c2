/*
 * Shows one Cache Explorer node: a connected server's info as a table, a key's value as text or as
 * rows, or a short note for databases, prefixes and nodes whose server isn't connected. ShowAsync
 * reads off the UI thread and keeps the node and the value it read, and Target joins them for each
 * change. Saves, cell edits, adds, removes and expiry changes run through ChangeAsync, which makes
 * the session call, reports a refused or failed change and then calls ShowAsync again. A counter
 * raised by each ShowAsync lets a read that finishes after a newer one drop its result.
 */
using System.ComponentModel;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Cache;

/// <summary>
/// A key read from a Redis or Memcached server: its text, or its fields, items, members or entries
/// as a table, with whether and when it expires.
///
/// <para>Unless the server is read-only, a string's text can be rewritten (its expiry is kept), a field,
/// an item or a score edited in its cell, rows added and removed, the expiry set and the key renamed.
/// A change made elsewhere since the key was read is refused, and the key is shown again as it is now.</para>
/// </summary>
internal sealed class CacheKeyView : DockPanel
{
    /// <summary>The most rows a collection shows of the ones the server has.</summary>
    internal const int RowLimit = 1000;

    private readonly IShell _shell;
    private readonly TextBlock _title;
    private readonly TextBlock _detail;
    private readonly TextBox _text;
    private readonly DataGrid _grid;
    private readonly Panel _body;
    private readonly ToolWindowToolbar _toolbar;
    private readonly Button _save;
    private readonly Button _revert;
    private readonly Button _add;
    private readonly Button _remove;
    private readonly Button _rename;
    private readonly Button _expiry;
    /// <summary>
    /// Raised once per ShowAsync call; a read compares its own number with this after each await
    /// and stops if another read has begun since.
    /// </summary>
    private int _showing;
    /// <summary>
    /// The node on display, set at the start of every ShowAsync, even one that then shows only a
    /// message.
    /// </summary>
    private CacheNode? _node;
    /// <summary>
    /// The value as last read; null while a read is under way, after a failure and for nodes that
    /// aren't keys, which makes Target null and turns every change action into a no-op.
    /// </summary>
    private CacheValue? _value;

    /// <summary>Raised when a change creates or removes a key, so the tree refills.</summary>
    public event Action<CacheNode>? KeysChanged;

    public CacheKeyView(IShell shell)
    {
        _shell = shell;
        _toolbar = new ToolWindowToolbar(shell);
        _save = _toolbar.AddAction("save", "Save", "Save the string's new text (its expiry is kept)");
        _save.Click += async (_, _) => await SaveAsync();
        _revert = _toolbar.AddAction("undo", "Revert", "Put back the text as it was read");
        // Restores the text as read; the TextChanged handler then disables Save and Revert, since
        // the text no longer differs.
        _revert.Click += (_, _) => _text.Text = _value?.Text ?? "";
        _add = _toolbar.AddAction("add", "Add", "Add to the key");
        _add.Click += async (_, _) => await AddAsync();
        _remove = _toolbar.AddAction("delete", "Remove", "Remove the selected row from the key");
        _remove.Click += async (_, _) => await RemoveAsync();
        _toolbar.AddSeparator();
        _expiry = _toolbar.AddAction("history", "Expiry", "Set when the key expires, or that it doesn't");
        _expiry.Click += async (_, _) => await ExpiryAsync();
        _rename = _toolbar.AddAction("rename", "Rename", "Rename the key (not over another key)");
        _rename.Click += async (_, _) => await RenameAsync();
        // Reads the current node again; the returned task isn't awaited, and ShowAsync catches its
        // own errors.
        _toolbar.AddRight("refresh", "Read the key again").Click += (_, _) => ShowAsync(_node);
        // Hidden until a key is shown that the connection lets be changed.
        _toolbar.IsVisible = false;

        _title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        _detail = new TextBlock
        {
            Opacity = 0.7,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        };

        _text = new TextBox
        {
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            FontFamily = new FontFamily("Cascadia Mono,Consolas,Menlo,DejaVu Sans Mono,monospace"),
            BorderThickness = new Avalonia.Thickness(0),
        };
        // Keeps Save and Revert enabled only while the text differs from what was read.
        _text.TextChanged += (_, _) => UpdateSave();

        _grid = new DataGrid
        {
            IsReadOnly = true,
            CanUserReorderColumns = false,
            GridLinesVisibility = DataGridGridLinesVisibility.All,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            FontSize = 12,
            RowHeight = 22,
        };
        // Remove needs a selected row; ShowToolbar sets the same rule when a key is first shown.
        _grid.SelectionChanged += (_, _) => _remove.IsEnabled = _grid.SelectedItem is not null;
        _grid.CellEditEnded += async (_, e) =>
        {
            // A cancelled edit is ignored; only a committed one is sent to the server.
            if (e.EditAction == DataGridEditAction.Commit && e.Row.DataContext is GridRow row)
                await EditCellAsync(row);
        };

        var header = new StackPanel { Margin = new Avalonia.Thickness(8, 6), Spacing = 2 };
        header.Children.Add(_title);
        header.Children.Add(_detail);
        var top = new StackPanel();
        top.Children.Add(_toolbar);
        top.Children.Add(header);
        DockPanel.SetDock(top, Dock.Top);
        Children.Add(top);

        // The text box and the grid share one cell of the panel; ShowText and ShowGrid make just
        // one of them visible.
        _body = new Panel();
        _body.Children.Add(_text);
        _body.Children.Add(_grid);
        Children.Add(_body);

        _title.Text = "";
        ShowMessage("Select a key in Cache Explorer to see its value.");
    }

    /// <summary>Reads a node's key, or its database, or server. The work is off the UI thread.</summary>
    public async Task ShowAsync(CacheNode? node)
    {
        // Taken before the first await, so this call can tell afterwards whether it is still the
        // latest.
        int generation = ++_showing;
        _node = node;
        _value = null;
        _toolbar.IsVisible = false;
        var session = node?.Session;
        // A non-null session implies a non-null node, which is why node! is allowed here.
        if (session is null || !session.IsConnected || node!.Kind == CacheNodeKind.Note)
        {
            _title.Text = "";
            ShowMessage(node is { Kind: CacheNodeKind.Server }
                ? $"{node.Text} isn't connected."
                : "Select a key in Cache Explorer to see its value.");
            return;
        }
        // A key node shows its key and falls back to its text; a server shows its own text.
        _title.Text = node.Kind != CacheNodeKind.Server ? node.Key ?? node.Text : node.Text;
        _detail.Text = "Reading…";
        try
        {
            switch (node.Kind)
            {
                case CacheNodeKind.Server:
                    // Task.Run with an async delegate waits for the inner task, so the info list
                    // itself comes back.
                    var info = await Task.Run(session.InfoAsync);
                    if (generation != _showing) return;
                    // OfType<string>() drops a missing version or shape, so no empty segment
                    // appears between the dots.
                    _detail.Text = string.Join(" · ", new[] { session.ServerVersion, session.Shape,
                        session.Connection.ReadOnly ? "read-only" : "changes allowed" }.OfType<string>());
                    // -1 means no column is editable, so the grid is read-only.
                    ShowGrid(["Section", "Name", "Value"],
                        info.Select(i => new[] { i.Section, i.Property, i.Value }).ToList(), -1);
                    break;
                case CacheNodeKind.Key:
                    // Asks for at most RowLimit rows; Describe notes when the key holds more than
                    // were returned.
                    var value = await Task.Run(() => session.ReadAsync(node.Database!.Value, node.Key!, RowLimit));
                    if (generation != _showing) return;
                    _value = value;
                    // A key of type "none" can't be changed, and neither can any key on a
                    // read-only connection.
                    bool canChange = !session.Connection.ReadOnly && value.Type != "none";
                    // A non-null NotEditable blocks editing the value itself, but expiry and
                    // rename still appear, because the toolbar follows canChange.
                    bool editsValue = canChange && value.NotEditable is null;
                    // Memcached gets no database, so Describe adds no db part; the reason the
                    // value can't be edited goes on its own line.
                    _detail.Text = Describe(value, session.IsMemcached ? null : node.Database)
                        + (canChange && value.NotEditable is { } why ? "\n" + why : "");
                    // A value with no columns is shown as text, and only a string's text can be
                    // edited.
                    if (value.Columns.Count == 0)
                        ShowText(value.Text ?? "", editable: editsValue && value.Type == "string");
                    else
                        ShowGrid(value.Columns, value.Rows,
                            editable: editsValue ? CacheEditing.EditableColumn(value.Type) : -1);
                    // Run after the text or grid is shown, so UpdateSave and the Remove button see
                    // the new state.
                    ShowToolbar(value, canChange, editsValue);
                    break;
                default:
                    // Database nodes are titled db and their number; any other kind, a prefix for
                    // example, keeps its key.
                    _title.Text = node.Kind == CacheNodeKind.Database ? $"db{node.Database}" : node.Key;
                    ShowMessage(node.Kind == CacheNodeKind.Database
                        ? node.Detail?.Trim('(', ')') + " on " + session.Connection.ServerName
                        : "Keys listed under this prefix: " + node.Detail?.Trim('(', ')'));
                    break;
            }
        }
        catch (Exception ex)
        {
            // An error from a read that has been replaced isn't shown over the newer result.
            if (generation == _showing) ShowMessage(ex.Message);
        }
    }

    private void ShowToolbar(CacheValue value, bool canChange, bool editsValue)
    {
        // Hidden entirely when nothing can change; otherwise expiry is always offered.
        _toolbar.IsVisible = canChange;
        // Rename is hidden for memcached sessions.
        _rename.IsVisible = _node?.Session?.IsMemcached != true;
        bool isString = editsValue && value.Type == "string";
        _save.IsVisible = _revert.IsVisible = isString;
        UpdateSave();
        // Actions gives the add and remove labels for a type, or null when that type has no row
        // actions; then both buttons are hidden.
        var actions = editsValue ? CacheEditing.Actions(value.Type) : null;
        _add.IsVisible = _remove.IsVisible = actions is not null;
        if (actions is { } found)
        {
            var (add, remove) = found;
            SetLabel(_add, add + "…");
            SetLabel(_remove, remove);
            ToolTip.SetTip(_add, add);
            ToolTip.SetTip(_remove, remove + " (the selected row)");
        }
        _remove.IsEnabled = _grid.SelectedItem is not null;
    }

    private static void SetLabel(Button button, string label)
    {
        // Changes the first TextBlock inside a button whose content is a panel; any other content
        // keeps its label.
        if (button.Content is Panel panel && panel.Children.OfType<TextBlock>().FirstOrDefault() is { } text)
            text.Text = label;
    }

    /// <summary>
    /// Revert follows the same rule as Save: a string shown as editable whose text differs from
    /// what was read.
    /// </summary>
    private void UpdateSave() =>
        _save.IsEnabled = _revert.IsEnabled = _value is
        {
            Type: "string"
        } && !_text.IsReadOnly && _text.Text != _value.Text;

    /// <summary>"string · 14 bytes · expires in 1 h 0 min · db1"; for memcached there is no database.</summary>
    internal static string Describe(CacheValue value, int? database)
    {
        // Example: a hash with Length 1500 and 1000 rows, no TTL and database 0 gives "hash ·
        // 1,500 fields · first 1,000 shown · no expiry · db0", with digit grouping in the current
        // culture.
        var parts = new List<string> { value.Type };
        var unit = value.Type switch
        {
            "string" => "bytes",
            "hash" => "fields",
            "list" or "stream" => "entries",
            "set" or "zset" => "members",
            _ => null,
        };
        // A type outside the list, such as "none", gets no count part.
        if (unit is not null) parts.Add($"{value.Length:N0} {unit}");
        // Skipped for strings, whose length is in bytes, and when no rows came back, so it never
        // says first 0 shown.
        if (value.Type != "string" && value.Length > value.Rows.Count && value.Rows.Count > 0)
            parts.Add($"first {value.Rows.Count:N0} shown");
        parts.Add(value.TimeToLive is { } ttl ? "expires in " + Duration(ttl) : "no expiry");
        if (database is { } db) parts.Add($"db{db}");
        return string.Join(" · ", parts);
    }

    /// <summary>"2 d 3 h", "3 h 5 min", "12 min 4 s", "45 s": the largest unit the span holds, and the next.</summary>
    internal static string Duration(System.TimeSpan span) =>
        span.TotalDays >= 1 ? $"{(int)span.TotalDays} d {span.Hours} h"
        : span.TotalHours >= 1 ? $"{(int)span.TotalHours} h {span.Minutes} min"
        : span.TotalMinutes >= 1 ? $"{(int)span.TotalMinutes} min {span.Seconds} s"
        : $"{Math.Max(0, (int)span.TotalSeconds)} s";

    /// <summary>The key on display, with the connection, database and value behind it; nothing once
    /// the node is no longer one.</summary>
    private (CacheSession session, int database, string key, CacheValue value)? Target =>
        _node is { Session: { } session, Database: { } db, Key: { } key } && _value is { } value
            ? (session, db, key, value) : null;

    /// <summary>
    /// Runs a change and reads the key again. A change that isn't made — the key changed, or is gone — says
    /// so; a connection that fails says what it said. The key is shown again as it is now.
    /// </summary>
    private async Task ChangeAsync(string what, Func<Task<bool>> change, string? changedMeanwhile = null,
        bool keysChanged = false)
    {
        // The node is captured here, and it is that node, not whatever is on display when the
        // change ends, that is shown again afterwards.
        if (_node is not { } node) return;
        try
        {
            // True means the change was made; false means the session didn't make it, and the
            // caller's message, or the default one about a concurrent change, is shown.
            if (await change())
                _shell.SetStatus(what + ": " + node.Key);
            else
                await _shell.ShowMessageAsync(what, changedMeanwhile
                    ?? $"{node.Key} changed since it was read, so it wasn't changed. It's shown again as it is now.", "OK");
        }
        catch (Exception ex)
        {
            // An exception is reported as a message; the view is still re-read below.
            await _shell.ShowMessageAsync(what, ex.Message, "OK");
        }
        if (keysChanged) KeysChanged?.Invoke(node);
        // Runs in every case, so a success shows the key's new state and a refusal or error shows
        // what the server holds now.
        await ShowAsync(node);
    }

    private async Task SaveAsync()
    {
        // Only a string with text can be saved; the text as read is passed along with the new text
        // to SetStringAsync.
        if (Target is not { } target || target.value.Text is not { } original) return;
        string text = _text.Text ?? "";
        await ChangeAsync("Save", () => target.session.SetStringAsync(target.database, target.key, text, original));
    }

    /// <summary>A value edited in its cell: a field's text, an item's text, a score a number.</summary>
    private async Task EditCellAsync(GridRow row)
    {
        // A cell whose text equals the text it was read with isn't sent, so leaving a cell
        // unchanged costs no round trip.
        if (Target is not { } target || row.C1 == row.Original1) return;
        string value = row.C1 ?? "";
        switch (target.value.Type)
        {
            case "hash":
                // Column 0 is the field's name, and the field's old value goes along as the
                // expected one.
                await ChangeAsync("Edit Field", () => target.session.SetHashFieldAsync(
                    target.database, target.key, row.C0!, value, row.Original1!));
                break;
            case "list":
                // The index is parsed inside the delegate, so a bad one throws within
                // ChangeAsync's try and is reported there.
                await ChangeAsync("Edit Item", () => target.session.SetListItemAsync(
                    target.database, target.key, long.Parse(row.C0!, CultureInfo.InvariantCulture), value, row.Original1!));
                break;
            // The new score must parse; the old score is parsed from the row's original text with
            // no check for null.
            case "zset" when CacheEditing.Score(value) is { } score:
                await ChangeAsync("Edit Score", () => target.session.SetScoreAsync(
                    target.database, target.key, row.C0!, score, CacheEditing.Score(row.Original1!)!.Value));
                break;
            case "zset":
                await _shell.ShowMessageAsync("Edit Score", $"{value} isn't a number.", "OK");
                // Re-reading replaces the grid rows, so the cell holding the bad text goes back to
                // the stored score.
                await ShowAsync(_node); // Its score shown again as it is now.
                break;
        }
    }

    /// <summary>What the toolbar's Add asks for and does.</summary>
    private async Task AddAsync()
    {
        // No dialog is shown when there is no key on display or no window to own one.
        if (Target is not { } target || Owner() is not { } owner) return;
        string key = target.key;
        int database = target.database;
        var session = target.session;
        switch (target.value.Type)
        {
            case "hash":
                var field = await CacheInputDialog.ShowAsync(owner, "Add Field", "A new field of " + key + ".",
                    [new CacheInputField("_Field:"), new CacheInputField("_Value:")], "_Add",
                    check: (v, _) => v[0].Length == 0 ? "Enter the field's name." : null);
                // A null result means the dialog was dismissed; expected: null is passed for a new
                // field, and a false result is reported as an existing field or a gone key.
                if (field is { } added)
                    await ChangeAsync("Add Field", () => session.SetHashFieldAsync(database, key, added.Values[0], added.Values[1], expected: null),
                        key + " has a field " + added.Values[0] + " already, or is gone. It's shown again as it is now.");
                break;
            case "list":
                if (await CacheInputDialog.ShowAsync(owner, "Append", "An item at the end of " + key + ".",
                        [new CacheInputField("_Item:")], "_Append") is { } item)
                    await ChangeAsync("Append", () => session.AppendListItemAsync(database, key, item.Values[0]),
                        key + " is gone.");
                break;
            case "set":
                if (await CacheInputDialog.ShowAsync(owner, "Add Member", "A new member of " + key + ".",
                        [new CacheInputField("_Member:")], "_Add") is { } member)
                    await ChangeAsync("Add Member", () => session.AddSetMemberAsync(database, key, member.Values[0]),
                        key + " has " + member.Values[0] + " already, or is gone.");
                break;
            case "zset":
                var scored = await CacheInputDialog.ShowAsync(owner, "Add Member",
                    "A new member of " + key + ", with its score.",
                    [new CacheInputField("_Member:"), new CacheInputField("_Score:", "0")], "_Add",
                    check: (v, _) => CacheEditing.Score(v[1]) is null ? "The score is a number." : null);
                if (scored is { } added2)
                    await ChangeAsync("Add Member", () => session.AddSortedSetMemberAsync(
                        database, key, added2.Values[0], CacheEditing.Score(added2.Values[1])!.Value),
                        key + " has " + added2.Values[0] + " already, or is gone.");
                break;
            case "stream":
                var entry = await CacheInputDialog.ShowAsync(owner, "Add Entry",
                    "A new entry at the end of " + key + "; the server gives its id.",
                    [new CacheInputField("_Fields:", "", "field=value field2=\"a value\"")], "_Add",
                    check: (v, _) => CacheEditing.StreamEntry(v[0]).Error);
                if (entry is { } entered)
                    await ChangeAsync("Add Entry", async () => await session.AddStreamEntryAsync(
                        database, key, CacheEditing.StreamEntry(entered.Values[0]).Entry) is not null,
                        key + " is gone.");
                break;
        }
    }

    /// <summary>What the toolbar's Remove removes: a field, an item, a member or an entry.</summary>
    private async Task RemoveAsync()
    {
        if (Target is not { } target || _grid.SelectedItem is not GridRow { } row) return;
        (CacheSession session, int database, string key, _) = target;
        // Column 0: a field name, a list index, a member or a stream entry id.
        string shown = row.C0 ?? "";
        string what = target.value.Type switch
        {
            "hash" => "the field " + shown,
            "list" => $"item {shown} ({Short(row.Original1)})",
            "stream" => "the entry " + shown,
            _ => "the member " + shown,
        };
        // Only the answer "Remove" goes ahead; any other result returns without a change.
        if (await _shell.ShowMessageAsync("Remove", $"Remove {what} from {key}? This can't be undone.",
            "_Remove", "Cancel") != "Remove") return;
        // Every case of what is non-empty, so its first letter can be capitalised: "the field a"
        // becomes "The field a isn't in k any more...".
        string gone = $"{what[..1].ToUpperInvariant()}{what[1..]} isn't in {key} any more. It's shown again as it is now.";
        Func<Task<bool>> remove = target.value.Type switch
        {
            "hash" => () => session.RemoveHashFieldAsync(database, key, shown),
            "list" => () => session.RemoveListItemAsync(database, key,
                long.Parse(shown, CultureInfo.InvariantCulture), row.Original1 ?? ""),
            "set" => () => session.RemoveSetMemberAsync(database, key, shown),
            "zset" => () => session.RemoveSortedSetMemberAsync(database, key, shown),
            "stream" => () => session.RemoveStreamEntryAsync(database, key, shown),
            _ => () => Task.FromResult(false),
        };
        await ChangeAsync("Remove", remove, gone);
    }

    /// <summary>
    /// Text over 40 characters becomes its first 39 and an ellipsis, 40 in all; null becomes empty.
    /// </summary>
    private static string Short(string? text) =>
        text is { Length: > 40 } ? text[..39] + "…" : text ?? "";

    /// <summary>A new time to live: seconds, or a length of time like 15m, 2h, 7d; none for never.</summary>
    private async Task ExpiryAsync()
    {
        if (Target is not { } target || Owner() is not { } owner) return;
        // The dialog starts with the remaining time rounded up to whole seconds, 89.2 s giving
        // "90"; with no expiry it starts empty.
        string shown = target.value.TimeToLive is { } ttl
            ? ((long)Math.Ceiling(ttl.TotalSeconds)).ToString(CultureInfo.InvariantCulture) : "";
        if (await CacheInputDialog.ShowAsync(owner, "Expiry", "When " + target.key + " expires, from now: seconds, or 15m, 2h, 7d. Blank for no expiry.",
            [new CacheInputField("_Expires in:", shown, "no expiry")], "_Set",
            check: (v, _) => CacheEditing.Expiry(v[0]).Error) is not { } answer) return;
        var timeToLive = CacheEditing.Expiry(answer.Values[0]).Expiry;
        await ChangeAsync("Expiry", () => target.session.SetExpiryAsync(target.database, target.key, timeToLive),
            target.key + " is gone.");
    }

    /// <summary>Where to ask from: the window the view is in, else the application's.</summary>
    private Window? Owner() => TopLevel.GetTopLevel(this) as Window ?? _shell.MainWindow;

    /// <summary>A rename the server refuses says so and keeps the node; one that fails shows what it says.
    /// Otherwise the key is shown under its new name.</summary>
    private async Task RenameAsync()
    {
        // Renames don't go through ChangeAsync: a refusal keeps the old node and doesn't re-read
        // it.
        if (Target is not { } target || Owner() is not { } owner || _node is not { } node) return;
        if (await CacheInputDialog.ShowAsync(owner, "Rename Key", "A new name for " + target.key
                    + ". It isn't renamed over a key that has the name already.",
                [new CacheInputField("_Name:", target.key)], "_Rename",
                check: (v, _) => v[0].Length == 0 ? "Enter the new name." : v[0] == target.key ? "That's its name now." : null
                ) is not { } answer) return;
        string name = answer.Values[0];
        try
        {
            // False means a key with the new name exists, so nothing was renamed.
            if (!await target.session.RenameAsync(target.database, target.key, name))
            {
                await _shell.ShowMessageAsync("Rename Key",
                    $"There's a key {name} already, so {target.key} wasn't renamed.", "OK");
                return;
            }
            _shell.SetStatus("Renamed " + target.key + " to " + name);
        }
        catch (Exception ex)
        {
            await _shell.ShowMessageAsync("Rename Key", ex.Message, "OK");
        }
        // The tree refills from the old node, and a new key node under the same parent reads the
        // key by its new name.
        KeysChanged?.Invoke(node);
        await ShowAsync(new CacheNode(CacheNodeKind.Key, name, "key")
        {
            Session = target.session,
            Database = target.database,
            Key = name,
            Parent = node.Parent,
        });
    }

    /// <summary>
    /// These members let code elsewhere in the assembly reach the view's controls and current
    /// detail text.
    /// </summary>
    internal TextBox TextBox => _text;
    internal DataGrid Grid => _grid;
    internal ToolWindowToolbar Toolbar => _toolbar;
    internal Button SaveButton => _save;
    internal Button RemoveButton => _remove;
    internal Button AddButton => _add;
    internal Button ExpiryButton => _expiry;
    internal Button RenameButton => _rename;
    internal string Detail => _detail.Text ?? "";

    /// <summary>Edits a cell as if the reader had typed it.</summary>
    internal Task EditCellAsync(int row, string value)
    {
        // Assumes ItemsSource is the list ShowGrid set and that row is in range; a row number
        // outside it throws.
        var item = ((IReadOnlyList<GridRow>)_grid.ItemsSource!)[row];
        // Set through the property, so the binding hears of it, then treated as a committed edit.
        item.C1 = value;
        return EditCellAsync(item);
    }
    /// <summary>
    /// Hides both the text and the grid; the toolbar keeps whatever visibility it had.
    /// </summary>
    private void ShowMessage(string message)
    {
        _detail.Text = message;
        _text.IsVisible = false;
        _grid.IsVisible = false;
    }

    private void ShowText(string text, bool editable)
    {
        // Set before the text, so the TextChanged handler judges Save against the new state; the
        // call below covers text that didn't change and raised no event.
        _text.IsReadOnly = !editable;
        _text.Text = text;
        _text.IsVisible = true;
        _grid.IsVisible = false;
        UpdateSave();
    }

    private void ShowGrid(IReadOnlyList<string> columns, IReadOnlyList<string[]> rows, int editable)
    {
        // Any column index below zero makes the whole grid read-only.
        _grid.IsReadOnly = editable < 0;
        _grid.Columns.Clear();
        for (int i = 0; i < columns.Count; i++)
        {
            // Column i binds to the row's property Ci; only the editable column binds two-way, and
            // the last column takes the remaining width.
            var column = new DataGridTextColumn
            {
                Header = columns[i],
                Binding = new Avalonia.Data.Binding($"C{i}")
                {
                    Mode = i == editable
                        ? Avalonia.Data.BindingMode.TwoWay
                        : Avalonia.Data.BindingMode.OneWay,
                },
                IsReadOnly = i != editable,
                Width = i == columns.Count - 1 ? new DataGridLength(1, DataGridLengthUnitType.Star) : DataGridLength.Auto,
            };
            _grid.Columns.Add(column);
        }
        // Each row becomes a GridRow of its first three cells; a row with fewer gets null for the
        // missing ones.
        _grid.ItemsSource = rows
            .Select(r => new GridRow(r.ElementAtOrDefault(0), r.ElementAtOrDefault(1), r.ElementAtOrDefault(2)))
            .ToList();
        _grid.IsVisible = true;
        _text.IsVisible = false;
    }

    /// <summary>A collection's row being edited; the edit is one held afterwards (its original, too).</summary>
    private sealed class GridRow : INotifyPropertyChanged
    {
        /// <summary>
        /// Only the second cell can change; Original1 keeps its text as read, so an edit can be
        /// compared with it and sent as the expected value.
        /// </summary>
        private string? _c1;
        public GridRow(string? c0, string? c1, string? c2)
        {
            _c1 = c1;
            C0 = c0;
            C2 = c2;
            Original1 = c1;
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        public string? C0 { get; }
        public string? C1
        {
            get => _c1;
            // Raises PropertyChanged on every set, even when the value is unchanged.
            set { _c1 = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(C1))); }
        }
        public string? C2 { get; }
        public string? Original1 { get; }
    }

    /// <summary>
    /// Queues a read on the UI thread, so it can be called from any thread; the task ShowAsync
    /// returns isn't awaited.
    /// </summary>
    public void Post(CacheNode node) => Dispatcher.UIThread.Post(() => ShowAsync(node));
}
