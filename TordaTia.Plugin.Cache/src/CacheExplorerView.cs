/*
 * Shows cache servers as a tree of servers, databases, key folders split at ':' and keys, and
 * drives every action on them from a toolbar and a context menu. Each node gets a loader delegate
 * that builds its children: the server loader connects if needed and lists databases, and the
 * database and folder loaders scan keys with the filter's pattern and group them by prefix. Saved
 * connections seed the tree at construction, while the connect dialog, Remember and the credential
 * store keep edited settings and passwords saved. Loaders may run away from the UI thread, so
 * dialogs, filter reads and node text updates go through the UI dispatcher. Menu actions call
 * session methods, then refresh the node whose children changed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Cache;

internal sealed class CacheExplorerView : DockPanel
{
    /// <summary>
    /// Types offered on the New Key dialog for non-Memcached sessions. Each one has a branch in
    /// NewKeyAsync's switches, and "stream" is handled by their default arm.
    /// </summary>
    private static readonly string[] NewKeyTypes = ["string", "hash", "list", "set", "zset", "stream"];

    private readonly IPluginContext _context;
    private readonly CacheConnectionStore _store;
    private readonly CacheCommandWindows _commands;
    private readonly TreeView _tree = new();
    /// <summary>
    /// One root node per server. ServerOf finds a node's server here by comparing session
    /// references, so each root must keep its own session object.
    /// </summary>
    private readonly ObservableCollection<CacheNode> _servers = new();
    private readonly TextBox _filter;
    private readonly Button _disconnect;

    public CacheExplorerView(IPluginContext context, CacheConnectionStore store, CacheCommandWindows commands)
    {
        // Each database loader reads this text, trimmed, as its scan pattern. Typing alone rescans
        // nothing; only Enter does.
        _filter = new TextBox { PlaceholderText = "Filter keys (pattern: user:*)", MinWidth = 120 };
        _context = context;
        _store = store;
        _commands = commands;

        // No connection is made here. The server node's loader calls EnsureConnectedAsync when its
        // children are loaded.
        foreach (var connection in store.Load())
            _servers.Add(ServerNode(new CacheSession(connection)));

        var toolbar = new ToolWindowToolbar(context.Shell);
        toolbar.AddAction("server", "Connect", "Connect to a Redis, Valkey or Memcached server")
            .Click += async (_, _) => await ConnectAsync();
        // Starts disabled. UpdateDisconnect keeps it in step with the selection and with the
        // selected server's connection state.
        _disconnect = toolbar.AddAction("disconnect", "Disconnect", "Disconnect the selected server");
        _disconnect.IsEnabled = false;
        _disconnect.Click += async (_, _) =>
        {
            // ServerOf maps a selection at any depth to its server root. The pattern then requires
            // that server's session to be connected.
            if (ServerOf(Selected) is { Session.IsConnected: true } server)
                await DisconnectAsync(server);
        };
        toolbar.AddAction("script", "Commands", "New command window on the selected server and database")
            .Click += async (_, _) => await NewCommandWindowAsync();
        // Does nothing when nothing is selected.
        toolbar.AddRight("refresh", "Refresh").Click += (_, _) => Selected?.Refresh();
        SetDock(toolbar, Dock.Top);
        Children.Add(toolbar);

        _filter.Margin = new Thickness(4, 0, 4, 4);
        _filter.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            // Every database node of every server is refreshed, because all of them share the one
            // filter pattern.
            foreach (var database in _servers.SelectMany(server => server.Children).Where(node => node.Kind == CacheNodeKind.Database))
                database.Refresh();
            // Marks Enter as handled so it doesn't travel further once the filter has been
            // applied.
            e.Handled = true;
        };
        SetDock(_filter, Dock.Top);
        Children.Add(_filter);

        _tree.ItemsSource = _servers;
        _tree.SelectionChanged += (_, _) =>
        {
            UpdateDisconnect();
            SelectionChanged?.Invoke(Selected);
        };
        // A null item renders as an empty panel. Child items come from each node's Children.
        _tree.ItemTemplate = new FuncTreeDataTemplate<CacheNode>(
            (node, _) => node is null ? new Panel() : Row(node),
            node => node.Children);
        // Binds each item's IsExpanded two ways to its node, so code that sets node.IsExpanded
        // (ConnectAsync, the Connect entry) expands the row, and the user's expanding is written
        // back to the node.
        _tree.Styles.Add(new Avalonia.Styling.Style(x => x.OfType<TreeViewItem>())
        {
            Setters = { new Avalonia.Styling.Setter(TreeViewItem.IsExpandedProperty,
                new Avalonia.Data.Binding("IsExpanded") { Mode = Avalonia.Data.BindingMode.TwoWay }) }
        });
        // Tunnel routing lets this handler see a right-button press before the item handles it. It
        // selects the row under the pointer, so the context menu, which reads Selected, acts on
        // that row.
        _tree.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
        {
            var source = e.Source as Avalonia.Visual;
            if (e.GetCurrentPoint(_tree).Properties.IsRightButtonPressed &&
                source?.FindAncestorOfType<TreeViewItem>(includeSelf: true)?.DataContext is CacheNode node)
                _tree.SelectedItem = node;
        }, RoutingStrategies.Tunnel);
        var menu = new ContextMenu();
        // The items are rebuilt on every opening from the current selection. With no selection, or
        // a Note selected, the menu stays empty and opening is cancelled.
        menu.Opening += (_, e) =>
        {
            menu.Items.Clear();
            if (Selected is { Kind: not CacheNodeKind.Note } node)
                foreach (var item in MenuFor(node))
                    menu.Items.Add(item);
            e.Cancel = menu.Items.Count == 0;
        };
        _tree.ContextMenu = menu;
        Children.Add(_tree);
    }

    /// <summary>
    /// Raised with the selected node when the selection changes, after a disconnect, and by a key's
    /// Refresh entry, which passes that key.
    /// </summary>
    public event Action<CacheNode?>? SelectionChanged;

    private CacheNode? Selected => _tree.SelectedItem as CacheNode;

    private void UpdateDisconnect() =>
        _disconnect.IsEnabled = ServerOf(Selected)?.Session is { IsConnected: true };

    /// <summary>
    /// With no node, a successful dialog adds a new server root. With an existing node, the dialog
    /// is prefilled from its session, and the answer's settings are copied into that node's own
    /// session, so ServerOf still finds it. A cancelled dialog (null) changes nothing.
    /// </summary>
    public async Task ConnectAsync(CacheNode? existing = null)
    {
        var session = await CacheConnectDialog.ShowAsync(Owner(), existing?.Session?.Connection, existing?.Session?.Password);
        if (session is null)
            return;
        // Saves the connection before reconnecting, so edited settings are stored even if the
        // reconnect below fails.
        Remember(session);
        CacheNode node;
        if (existing is not null)
        {
            node = existing;
            existing.Session.Connection = session.Connection;
            existing.Session.Password = session.Password;
            // Only the dialog session's settings are kept. The existing session reconnects with
            // them below.
            await session.DisconnectAsync();
            node.Reset();
            try
            {
                // A failure is shown rather than thrown. Describe still runs, so the row shows the
                // not-connected state.
                await existing.Session.ConnectAsync();
            }
            catch (Exception ex)
            {
                await _context.Shell.ShowMessageAsync("Connect", ex.Message, "OK");
            }
            Describe(node);
        }
        else
        {
            node = ServerNode(session);
            _servers.Add(node);
        }
        node.IsExpanded = true;
        _tree.SelectedItem = node;
    }

    public async Task NewCommandWindowAsync()
    {
        // Without a selection, the only server is used when exactly one exists. Otherwise server
        // is null and the connect dialog opens instead.
        var node = Selected ?? (_servers.Count == 1 ? _servers[0] : null);
        var server = ServerOf(node);
        if (server is null)
        {
            await ConnectAsync();
            return;
        }
        // False after a cancelled dialog or a failed connect, which has already been reported.
        if (!await ConnectedAsync(server))
            return;
        if (server.Session.IsMemcached)
        {
            await _context.Shell.ShowMessageAsync("Commands",
                "Command windows are for Redis and Valkey: Memcached's store commands send their data on a line of their own. Use Cache Key, or telnet/nc to the server.", "OK");
            return;
        }
        // Server nodes carry no Database, so a command window opened from a server uses database
        // 0.
        await _commands.OpenAsync(server.Session, node?.Database ?? 0);
    }

    private void Remember(CacheSession session)
    {
        var connection = session.Connection;
        // Reads the stored copy before Put overwrites it, to learn whether the password was
        // remembered before. Turning RememberPassword off then deletes the saved credential.
        var previous = _store.Load().FirstOrDefault(c => c.Id == connection.Id);
        _store.Put(connection);
        // A null password is saved as "". A failed save only sets a status message and doesn't
        // stop the connect.
        if (connection.RememberPassword && !CacheCredentials.Save(connection.Id, session.Password ?? ""))
            _context.Shell.SetStatus("The password couldn't be saved in the system's credential store.");
        if (!connection.RememberPassword && previous?.RememberPassword == true)
            CacheCredentials.Delete(connection.Id);
    }

    private CacheNode ServerNode(CacheSession session)
    {
        // Declared before assignment so the loader can capture the node it belongs to. The loader
        // only runs after the assignment.
        CacheNode? node = null;
        node = new CacheNode(CacheNodeKind.Server, session.Connection.ServerName, "server",
            async token =>
            {
                await EnsureConnectedAsync(node!, token);
                var databases = await session.DatabasesAsync();
                return databases.Select(d => DatabaseNode(session, d.Index, d.Keys)).ToArray();
            })
        { Session = session };
        Describe(node);
        // Describe changes node properties after connects and disconnects, sometimes from loader
        // code. Posting to the UI thread keeps the Disconnect button's state current.
        node.PropertyChanged += (_, _) => Dispatcher.UIThread.Post(UpdateDisconnect);
        return node;
    }

    private static void Describe(CacheNode node)
    {
        var session = node.Session!;
        var security = session.Connection.ReadOnly ? "read-only" : "changes allowed";
        node.Text = session.Connection.ServerName;
        // For ServerVersion V and Shape S, a connected node shows "(V, S)", or "(V)" when Shape is
        // null. A disconnected node of kind Server shows "(not connected)", and any other kind
        // shows its lower-cased name first.
        var server = session.Shape is null ? session.ServerVersion : $"{session.ServerVersion}, {session.Shape}";
        node.Detail = session.IsConnected ? $"({server})" : session.Connection.Kind == CacheServerKind.Server ? "(not connected)" : $"({session.Connection.Kind.ToString().ToLowerInvariant()}, not connected)";
        node.Tip = $"{session.Connection.ServerName} · {(session.IsConnected ? server : "not connected")} · {security}";
        node.IsDimmed = !session.IsConnected;
    }

    /// <summary>
    /// A cancelled dialog returns false silently. Any other failure is shown and returns false.
    /// </summary>
    private async Task<bool> ConnectedAsync(CacheNode server)
    {
        try
        {
            await EnsureConnectedAsync(server);
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (Exception ex)
        {
            await _context.Shell.ShowMessageAsync("Connect", ex.Message, "OK");
            return false;
        }
    }

    private async Task EnsureConnectedAsync(CacheNode node, CancellationToken cancellationToken = default)
    {
        var session = node.Session!;
        if (session.IsConnected)
            return;
        // Takes the stored password when none is set. A password that is set, such as one typed
        // earlier, is kept.
        session.Password ??= session.Connection.StoredPassword();
        if (session.Password is not null)
        {
            try
            {
                await session.ConnectAsync(cancellationToken);
                await Dispatcher.UIThread.InvokeAsync(() => Describe(node));
                return;
            }
            catch (Exception ex) when (ex is not OperationCanceledException && session.Connection.UsesPassword)
            {
            }
        }
        // With no password known, or after a swallowed failure, the dialog is shown on the UI
        // thread, since this can run from a loader. Cancelling throws OperationCanceledException,
        // which ConnectedAsync reports as false.
        var answer = await Dispatcher.UIThread.InvokeAsync(() => CacheConnectDialog.ShowAsync(Owner(), session.Connection, session.Password))
            ?? throw new OperationCanceledException();
        await Dispatcher.UIThread.InvokeAsync(() => Remember(answer));
        // Copies the answer into this node's own session, as ConnectAsync does, so the node keeps
        // the session object that ServerOf compares.
        session.Connection = answer.Connection;
        session.Password = answer.Password;
        await answer.DisconnectAsync();
        await session.ConnectAsync(cancellationToken);
        await Dispatcher.UIThread.InvokeAsync(() => Describe(node));
    }

    private async Task DisconnectAsync(CacheNode server)
    {
        await server.Session!.DisconnectAsync();
        server.Reset();
        Describe(server);
        // The selection itself hasn't changed, but listeners showing the selected node may depend
        // on the connection, so the event is raised anyway.
        SelectionChanged?.Invoke(Selected);
    }

    private CacheNode DatabaseNode(CacheSession session, int index, long keys)
    {
        CacheNode? node = null;
        // Memcached sessions show a single "items" node. The Detail shows keys=1 as "(1 key)" and
        // 12345 as "(12,345 keys)" under an English culture.
        node = new CacheNode(CacheNodeKind.Database, session.IsMemcached ? "items" : $"db{index}", "database",
            async token =>
            {
                // The filter is read on the UI thread because the loader may run elsewhere. Each
                // refresh rereads it.
                var pattern = await Dispatcher.UIThread.InvokeAsync(() => (_filter.Text ?? "").Trim());
                var (found, more) = await session.ScanAsync(index, pattern, KeyLimit, token);
                // The top level uses an empty prefix. more reports that the scan stopped at
                // KeyLimit.
                return Level(session, index, found, "", node!, more, pattern);
            })
        { Session = session, Database = index, Detail = keys == 1 ? "(1 key)" : $"({keys:N0} keys)" };
        return node;
    }

    /// <summary>
    /// Caps every scan, both for a database's first level and for each folder's rescan.
    /// </summary>
    internal const int KeyLimit = 10_000;

    // A "level of the keyspace" is the keys under one folder prefix, split at the next
    // separator into folders of their own and plain keys underneath.
    private IReadOnlyList<CacheNode> Level(CacheSession session, int database, IReadOnlyList<string> keys,
        string prefix, CacheNode owner, bool more, string pattern)
    {
        var level = KeyTree.Build(keys, prefix, ':');
        var nodes = new List<CacheNode>();
        foreach (var (text, child, count) in level.Folders)
        {
            var folderPrefix = child;
            // Each folder's loader captures its own folder variable, assigned before the loader
            // runs. It scans the server again with the database's pattern, so a folder's refresh
            // shows the keys as they stand.
            CacheNode? folder = null;
            folder = new CacheNode(CacheNodeKind.Folder, text, "folder",
                async token => Level(session, database, (await session.ScanAsync(database, pattern, KeyLimit, token)).Keys, folderPrefix, folder!, false, pattern))
            { Session = session, Database = database, Key = folderPrefix, Parent = owner, Detail = $"({count:N0})" };
            nodes.Add(folder);
        }
        // The prefix is cut from the label: key "user:1:name" under prefix "user:1:" shows "name".
        // Parent points at the owning node, so deleting the key can refresh that level.
        nodes.AddRange(level.Keys.Select(key => new CacheNode(CacheNodeKind.Key, key[prefix.Length..], "key")
        { Session = session, Database = database, Key = key, Parent = owner }));
        // An empty prefix means database level, so "No keys" never appears inside a folder.
        // Pattern "user:*" with no match gives "No keys match user:*.".
        if (more)
            nodes.Add(CacheNode.Note($"Only the first {KeyLimit:N0} keys are listed; filter with a pattern to see others."));
        else if (keys.Count == 0 && prefix.Length == 0)
            nodes.Add(CacheNode.Note(pattern.Length == 0 ? "No keys." : $"No keys match {pattern}."));
        return nodes;
    }

    internal IReadOnlyList<CacheNode> Servers => _servers;
    internal TreeView Tree => _tree;
    internal TextBox Filter => _filter;

    internal IReadOnlyList<Control> Menu(CacheNode node)
    {
        // Materialises the lazily yielded entries into a list, so callers get the same items the
        // context menu shows.
        var items = new List<Control>();
        items.AddRange(MenuFor(node));
        return items;
    }

    private IEnumerable<Control> MenuFor(CacheNode node)
    {
        var session = node.Session!;
        // Write actions (New Key, Flush, Delete Key) are offered only when the connection isn't
        // read-only. Remove is offered either way.
        var writable = session.Connection.ReadOnly is false;

        Control Entry(string header, string? icon, Func<Task> action)
        {
            // When no icon name is given, or CreateIcon yields null, a 16×16 blank panel takes the
            // icon's place.
            var item = new MenuItem { Header = header, Icon = (icon is null ? null : _context.Shell.CreateIcon(icon)) ?? Blank() };
            item.Click += async (_, _) => await action();
            return item;
        }

        switch (node.Kind)
        {
            case CacheNodeKind.Server:
                if (session.IsMemcached is false)
                    yield return Entry("New _Command Window", "script", NewCommandWindowAsync);
                yield return session.IsConnected
                    ? Entry("_Disconnect", "disconnect", () => DisconnectAsync(node))
                    : Entry("_Connect", "server", () => Ui(() => node.IsExpanded = true));
                yield return Entry("_Edit Connection…", "settings", () => ConnectAsync(node));
                yield return Entry("Re_fresh", "refresh", () => Ui(node.Refresh));
                yield return new Separator();
                yield return Entry("_Remove", "delete", () => RemoveAsync(node));
                break;

            case CacheNodeKind.Database:
                if (session.IsMemcached is false)
                    yield return Entry("New _Command Window", "script", NewCommandWindowAsync);
                yield return Entry("Re_fresh", "refresh", () => Ui(node.Refresh));
                if (writable)
                {
                    yield return Entry("_New Key…", "add", () => NewKeyAsync(node));
                    yield return new Separator();
                    yield return Entry("F_lush Database…", "delete", () => FlushAsync(node));
                }
                break;

            case CacheNodeKind.Folder:
                yield return Entry("_Copy Prefix", "copy", () => CopyAsync(node.Key!));
                yield return Entry("Re_fresh", "refresh", () => Ui(node.Refresh));
                if (writable)
                    yield return Entry("_New Key…", "add", () => NewKeyAsync(node));
                break;

            case CacheNodeKind.Key:
                yield return Entry("_Copy Key Name", "copy", () => CopyAsync(node.Key!));
                // Refreshing a key re-raises SelectionChanged with it, so listeners reload its
                // contents.
                yield return Entry("Re_fresh", "refresh", () => Ui(() => SelectionChanged?.Invoke(node)));
                if (writable)
                {
                    yield return new Separator();
                    yield return Entry("_Delete Key…", "delete", () => DeleteAsync(node));
                }
                break;
        }
    }

    private async Task CopyAsync(string text)
    {
        // Copying does nothing when the view has no top level or the top level has no clipboard.
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is not null)
            await clipboard.SetTextAsync(text);
    }

    /// <summary>
    /// Adapts a synchronous action to the Func&lt;Task&gt; that Entry takes, running it at once on
    /// the caller's thread.
    /// </summary>
    internal static Task Ui(Action action)
    {
        action();
        return Task.CompletedTask;
    }

    private async Task DeleteAsync(CacheNode key)
    {
        var session = key.Session!;
        // The key is deleted only when the answer is "Delete". Cancel or any other answer returns.
        if (await _context.Shell.ShowMessageAsync("Delete Key",
                $"Delete {key.Key} from db{key.Database} on {session.Connection.ServerName}? This can't be undone.",
                "_Delete", "Cancel") != "Delete")
            return;
        try
        {
            await session.DeleteAsync(key.Database!.Value, key.Key!);
            _context.Shell.SetStatus($"Deleted {key.Key}");
            // Refreshes the level that listed the key, so it disappears from the tree.
            key.Parent?.Refresh();
        }
        catch (Exception ex)
        {
            await _context.Shell.ShowMessageAsync("Delete Key", ex.Message, "OK");
        }
    }

    private async Task FlushAsync(CacheNode database)
    {
        var session = database.Session!;
        var name = session.IsMemcached ? "items" : $"db{database.Database}";
        var what = session.IsMemcached ? $"Every item on {session.Connection.ServerName}" : $"Every key in {name} on {session.Connection.ServerName}";
        // The user must type the name exactly, for example "db3", or "items" for Memcached. A null
        // or different answer flushes nothing.
        var answer = await _context.Shell.PromptAsync("Flush Database", $"{what} is deleted, and it can't be undone. Type {name} to flush it:");
        if (answer != name)
            return;
        try
        {
            await session.FlushAsync(database.Database!.Value);
            _context.Shell.SetStatus($"Flushed {name}");
            database.Refresh();
        }
        catch (Exception ex)
        {
            await _context.Shell.ShowMessageAsync("Flush Database", ex.Message, "OK");
        }
    }

    private async Task RemoveAsync(CacheNode server)
    {
        var connection = server.Session!.Connection;
        if (await _context.Shell.ShowMessageAsync("Remove Server", $"Remove {connection.ServerName} from Cache Explorer? Its saved password is deleted too.", "_Remove", "Cancel") != "Remove")
            return;
        // Disconnects, removes the stored connection, deletes a remembered credential, and finally
        // removes the root from the tree.
        await server.Session.DisconnectAsync();
        _store.Remove(connection.Id);
        if (connection.RememberPassword)
            CacheCredentials.Delete(connection.Id);
        _servers.Remove(server);
    }

    public void RefreshDatabaseOf(CacheNode node)
    {
        CacheNode? ancestor = node;
        // Climbs Parent links to the database node; a database node refreshes itself. Server nodes
        // have no Parent and aren't databases, so starting from one refreshes nothing.
        while (ancestor is not null && ancestor.Kind != CacheNodeKind.Database)
            ancestor = ancestor.Parent;
        ancestor?.Refresh();
    }

    private async Task NewKeyAsync(CacheNode node)
    {
        var session = node.Session!;
        var database = node.Database!.Value;
        var memcached = session.IsMemcached;
        var owner = Owner();
        // Step one asks for the name and type. A folder prefills its prefix as the name. An empty
        // name is rejected, and Memcached names are checked by KeyProblem; Memcached sessions can
        // only choose "string".
        var ask = await CacheInputDialog.ShowAsync(owner, "New Key",
            memcached ? $"A new item on {session.Connection.ServerName}." : $"A new key in db{database} on {session.Connection.ServerName}.",
            [new CacheInputField("_Name:", node.Kind == CacheNodeKind.Folder ? node.Key ?? "" : "", Placeholder: null)],
            "_Next", ("_Type:", memcached ? new[] { "string" } : NewKeyTypes), (value, _) => value[0].Length > 0 ? memcached ? MemcachedClient.KeyProblem(value[0]) : null : "Enter the key's name.");
        if (ask is not { } prompted)
            return;
        var type = prompted.Choice;
        if (type is null)
            return;
        var key = prompted.Values[0];
        // Step two asks for the fields of the type's first value. "stream" falls to the default
        // arm, with field=value pairs parsed by StreamEntry.
        IReadOnlyList<CacheInputField> fields = type switch
        {
            "string" => [new CacheInputField("_Value:", "")],
            "hash" => [new CacheInputField("_Field:", ""), new CacheInputField("_Value:", "")],
            "list" => [new CacheInputField("_Item:", "")],
            "set" => [new CacheInputField("_Member:", "")],
            "zset" => [new CacheInputField("_Member:", ""), new CacheInputField("_Score:", "0")],
            _ => [new CacheInputField("_Fields:", "", Placeholder: "field=value field2=\"a value\"")],
        };
        var values = await CacheInputDialog.ShowAsync(owner, "New Key",
            $"{key}'s first value: a {type} has at least one.", fields, "_Create", null, (value, _) => type switch
            {
                "hash" when value[0].Length == 0 => "Enter the field's name.",
                "zset" when CacheEditing.Score(value[1]) is null => "The score is a number.",
                "stream" => CacheEditing.StreamEntry(value[0]).Error,
                _ => null,
            });
        if (values is null)
            return;
        var input = values.Value.Values;
        NewKey value = type switch
        {
            "string" => new NewKey.String(input[0]),
            "hash" => new NewKey.Hash(input[0], input[1]),
            "list" => new NewKey.List(input[0]),
            "set" => new NewKey.Set(input[0]),
            "zset" => new NewKey.SortedSet(input[0], CacheEditing.Score(input[1])!.Value),
            _ => new NewKey.Stream(CacheEditing.StreamEntry(input[0]).Entry),
        };
        try
        {
            // False means the key already exists, so nothing was written. On success the whole
            // database is refreshed, so the key appears even under a folder that is new.
            if (await session.CreateAsync(database, key, value) is false)
            {
                await _context.Shell.ShowMessageAsync("New Key", $"There's a key {key} in db{database} already, so it wasn't made.", "OK");
                return;
            }
            _context.Shell.SetStatus($"Made {key}");
            RefreshDatabaseOf(node);
        }
        catch (Exception ex)
        {
            await _context.Shell.ShowMessageAsync("New Key", ex.Message, "OK");
        }
    }

    private CacheNode? ServerOf(CacheNode? node)
    {
        var session = node?.Session;
        // Nodes at any depth share their server's session object, so a reference match finds the
        // server root.
        return session is null ? null : _servers.FirstOrDefault(s => ReferenceEquals(s.Session, session));
    }

    /// <summary>
    /// Dialogs are owned by the window containing this view, or by the shell's main window when the
    /// view isn't inside a Window.
    /// </summary>
    private Window Owner() => TopLevel.GetTopLevel(this) as Window ?? _context.Shell.MainWindow;

    private Control Row(CacheNode node)
    {
        // Notes get no icon unless they are errors. Notes are dimmed and errors turn firebrick.
        var icon = node.Kind == CacheNodeKind.Note && !node.IsError ? null : _context.Shell.CreateIcon(node.Icon);
        var text = new TextBlock { Text = node.Text, VerticalAlignment = VerticalAlignment.Center };
        if (node.Kind == CacheNodeKind.Note)
            text.Opacity = 0.6;
        if (node.IsError)
            text.Foreground = Brushes.Firebrick;
        var detail = new TextBlock { Opacity = 0.6, VerticalAlignment = VerticalAlignment.Center };
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        if (icon is not null)
        {
            icon.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(icon);
        }
        row.Children.Add(text);
        row.Children.Add(detail);

        void Apply()
        {
            text.Text = node.Text;
            ToolTip.SetTip(row, node.Tip);
            detail.Text = node.Detail;
            detail.IsVisible = node.Detail is not null;
            if (icon is not null)
                icon.Opacity = node.IsDimmed ? 0.45 : 1;
        }

        Apply();
        // Apply runs again, posted to the UI thread, on every property change of the node, so its
        // text, detail, tip and dimming follow changes made from any thread.
        node.PropertyChanged += (_, _) => Dispatcher.UIThread.Post(Apply);
        return row;
    }

    private static Control Blank() => new Panel { Width = 16, Height = 16 };
}
