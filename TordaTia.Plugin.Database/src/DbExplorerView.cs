/*
 * Shows saved database servers as a lazily loaded tree in a tool window, and drives query windows,
 * scripting and connection management from its toolbar and a context menu. Each server node's
 * loader connects first through EnsureConnectedAsync, prompting with ConnectDialog when no working
 * password is known. It then yields folders whose loaders open a short-lived connection through
 * the session's driver to list databases, objects or parts. One ServerSession object is shared by
 * every node under a server, and ServerOf finds the top node by matching that reference.
 * Connection edits go through Remember, which writes both the connection store and the credential
 * store. The context menu is rebuilt from MenuFor each time it opens.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Database;

/// <summary>The Explorer window: servers and their objects. Right-clicking an object scripts its create or drop to a
/// query editor or the clipboard, and a server gets its own menu (new query, connect, disconnect, edit, refresh,
/// remove).</summary>
internal sealed class DbExplorerView : DockPanel
{
    private readonly IPluginContext _context;
    private readonly ConnectionStore _store;
    private readonly QueryWindows _queries;
    private readonly Avalonia.Controls.TreeView _tree = new();
    /// <summary>
    /// The tree's ItemsSource, so adding or removing a server node here shows up in the tree
    /// directly.
    /// </summary>
    private readonly ObservableCollection<ExplorerNode> _servers = new();
    /// <summary>
    /// Kept so UpdateDisconnect can toggle it as the selection or a server's state changes.
    /// </summary>
    private readonly Button _disconnect;

    public DbExplorerView(IPluginContext context, ConnectionStore store, QueryWindows queries)
    {
        _context = context;
        _store = store;
        _queries = queries;

        // Saved connections become server nodes without connecting; each session starts with no
        // password or version until its loader runs.
        foreach (var connection in store.Load()) _servers.Add(ServerNode(new ServerSession(connection)));

        var bar = new ToolWindowToolbar(context.Shell);
        bar.AddAction("server", "Connect", "Connect to a server", false).Click += async (_, _) => await ConnectAsync();
        _disconnect = bar.AddAction("disconnect", "Disconnect", "Disconnect the selected server", false);
        _disconnect.IsEnabled = false;
        _disconnect.Click += (_, _) =>
        {
            // Acts on the server that owns the selected node, so selecting a table under a
            // connected server still disconnects that server.
            var server = ServerOf(Selected);
            if (server?.Session?.IsConnected == true) Disconnect(server);
        };
        bar.AddAction("script", "New Query", "New query on the selected server and database", false).Click +=
            async (_, _) => await NewQueryAsync();
        // Refreshes the selected node itself, not its server.
        bar.AddRight("refresh", "Refresh").Click += (_, _) => Selected?.Refresh();
        DockPanel.SetDock(bar, Dock.Top);
        Children.Add(bar);

        _tree.ItemsSource = _servers;
        _tree.SelectionChanged += (_, _) => UpdateDisconnect();
        // Each row is built by Row and its children come from node.Children; a null item gets an
        // empty Panel.
        _tree.ItemTemplate = new FuncTreeDataTemplate<ExplorerNode>(
            (node, _) => node is null ? new Panel() : Row(node),
            node => node.Children);
        // The two-way binding lets code open rows by setting IsExpanded (ConnectAsync,
        // NewQueryAsync, a lone schema group), and lets user expansion flow back to the node; the
        // Connect menu item only sets IsExpanded and depends on this binding.
        _tree.Styles.Add(new Style(s => s.OfType<Avalonia.Controls.TreeViewItem>())
        {
            Setters =
            {
                new Setter(Avalonia.Controls.TreeViewItem.IsExpandedProperty, new Binding("IsExpanded") { Mode = BindingMode.TwoWay })
            }
        });
        // A right-click selects its node first.
        _tree.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
        {
            // Registered as a tunnel handler so it sees the press on its way down, before the
            // context menu's Opening handler reads Selected.
            if (!e.GetCurrentPoint(_tree).Properties.IsRightButtonPressed) return;
            // The true argument lets the pressed visual count as its own ancestor when it is the
            // TreeViewItem itself.
            if (e.Source is Avalonia.Visual visual && visual.FindAncestorOfType<Avalonia.Controls.TreeViewItem>(true)?.DataContext
                    is ExplorerNode node)
                _tree.SelectedItem = node;
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        var menu = new ContextMenu();
        menu.Opening += (_, e) =>
        {
            // Rebuilt on every opening so items from the previously selected node don't linger; no
            // selection or a placeholder yields no items, and an empty menu is cancelled rather
            // than shown.
            menu.Items.Clear();
            var node = Selected;
            if (node is not null and { IsPlaceholder: false })
                foreach (var item in MenuFor(node)) menu.Items.Add(item);
            e.Cancel = menu.Items.Count == 0;
        };
        _tree.ContextMenu = menu;
        Children.Add(_tree);
    }

    private ExplorerNode? Selected => _tree.SelectedItem as ExplorerNode;

    /// <summary>Enable Disconnect only while the selected server is connected.</summary>
    private void UpdateDisconnect() => _disconnect.IsEnabled = ServerOf(Selected)?.Session?.IsConnected == true;

    /// <summary>Connect to a server, or edit <paramref name="existing"/>'s connection.</summary>
    public async Task ConnectAsync(ServerSession? existing = null)
    {
        // The dialog is owned by the window hosting this view, or by the shell's main window when
        // the view's top level is not a Window.
        var result = await ConnectDialog.ShowAsync(TopLevel.GetTopLevel(this) as Window ?? _context.Shell.MainWindow!,
            existing?.Connection, existing?.Password);
        // A null result means the dialog was cancelled, and nothing is stored.
        if (result is null) return;
        var node = AddOrUpdate(result);
        // After storing, the server's children are reloaded with the new settings, and the node is
        // expanded and selected so the toolbar and menu act on it.
        node.Refresh();
        node.IsExpanded = true;
        _tree.SelectedItem = node;
    }

    /// <summary>Make <paramref name="result"/>'s server the one in Explorer: update its node if there is one, create one
    /// otherwise, and persist the connection.</summary>
    public ExplorerNode AddOrUpdate(ConnectResult result)
    {
        Remember(result);
        // Matched by connection Id, so editing an existing connection updates its node instead of
        // adding a second one.
        var node = _servers.FirstOrDefault(s => s.Session.Connection.Id == result.Connection.Id);
        if (node is null)
        {
            node = ServerNode(new ServerSession(result.Connection));
            _servers.Add(node);
        }

        // The session object is kept and only its fields are replaced, so every node that already
        // holds this session still leads ServerOf back to this server.
        var session = node.Session;
        session.Connection = result.Connection;
        session.Password = result.Password;
        session.ServerVersion = result.ServerVersion;
        Describe(node);
        return node;
    }

    /// <summary>New query on the selected server and database — connecting first if needed, asking when nothing is
    /// selected and there's no single server to default to.</summary>
    public async Task NewQueryAsync()
    {
        // With no selection, the only server is used when there is exactly one; with zero or
        // several, node is null and the dialog below is shown.
        var node = Selected ?? (_servers.Count == 1 ? _servers[0] : null);
        if (node?.Session is null)
        {
            // A server that isn't selected or known is connected from scratch; its query window
            // uses the dialog's result directly and opens on no particular database.
            var result = await ConnectDialog.ShowAsync(TopLevel.GetTopLevel(this) as Window ?? _context.Shell.MainWindow!);
            if (result is null) return;
            var server = AddOrUpdate(result);
            await _queries.OpenAsync(result.Connection, result.Password, result.ServerVersion);
            server.IsExpanded = true;
            return;
        }

        // Connection happens at the server node, so its caption is updated, while node.Database
        // still picks the database (null at server level).
        var session = await ConnectedAsync(ServerOf(node)!);
        if (session is null) return;
        await _queries.OpenAsync(session.Connection, session.Password, session.ServerVersion, node.Database);
    }

    /// <summary>Make sure <paramref name="server"/> has a connection, taking their password when needed. Null when they
    /// cancel, which neither opens a window nor shows an error.</summary>
    private async Task<ServerSession?> ConnectedAsync(ExplorerNode server)
    {
        // EnsureConnectedAsync throws OperationCanceledException when the password dialog is
        // cancelled, which maps to a silent null here.
        try
        {
            await EnsureConnectedAsync(server, CancellationToken.None);
            return server.Session;
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        catch (Exception ex)
        {
            await _context.Shell.ShowMessageAsync("Connect", ex.Message, "OK");
            return null;
        }
    }

    /// <summary>Select Top 1000 Rows: a query over the object's columns, run at once in a new query window.</summary>
    private async Task SelectTopRowsAsync(ExplorerNode node)
    {
        // Only offered for table, view and materialized-view nodes, which always carry Object and
        // Session.
        var item = node.Object!;
        var session = node.Session!;
        try
        {
            await using var connection = await OpenAsync(session, node.Database, CancellationToken.None);
            // Columns are read on a connection to the node's own database, and the driver builds
            // the select list from them.
            var columns = await session.Driver!.PartsAsync(connection, item, CatalogKind.Column, CancellationToken.None);
            var script = $"/****** Script for Select Top 1000 Rows from {DatabaseHost.ProductName}  ******/\n" +
                         $"{session.Driver.SelectTopRows(item, columns, 1000)}\n";
            var window = await _queries.OpenAsync(session.Connection, session.Password, session.ServerVersion, node.Database, script);
            // OpenAsync may give no window; the query runs only when one was opened.
            if (window is not null) await window.ExecuteAsync();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            await _context.Shell.ShowMessageAsync("Select Top 1000 Rows", ex.Message, "OK");
        }
    }

    /// <summary>Save the connection (and its password when asked to), and forget the password otherwise — but never
    /// delete a saved one that wasn't being asked for this time.</summary>
    private void Remember(ConnectResult result)
    {
        // The stored copy is read before Put overwrites it, because its old RememberPassword
        // decides whether a saved password must be deleted: true before and false now deletes it,
        // false both times calls nothing.
        var stored = _store.Load().FirstOrDefault(c => c.Id == result.Connection.Id);
        _store.Put(result.Connection);
        // A failed credential save only sets the status text; the connection itself is still
        // stored.
        if (result.Connection.RememberPassword && !CredentialStore.Save(result.Connection.Id, result.Password))
            _context.Shell.SetStatus("The password couldn't be saved in the system's credential store.");
        else if (!result.Connection.RememberPassword && stored?.RememberPassword == true)
            CredentialStore.Delete(result.Connection.Id);
    }

    /// <summary>The top node of one server: its Databases folder plus server-wide things.</summary>
    private ExplorerNode ServerNode(ServerSession session)
    {
        // Declared first so the loader lambda can capture the node; the loader runs only after the
        // assignment below.
        ExplorerNode? node = null;
        node = new ExplorerNode(session.Connection.ServerName, "server",
            async cancellationToken =>
            {
                // Loading connects first, possibly showing the password dialog; its exceptions,
                // including cancellation, leave the loader.
                await EnsureConnectedAsync(node!, cancellationToken);
                var result = new List<ExplorerNode>();
                // The database list is read on a server-level connection (database null), and each
                // name becomes a DatabaseNode.
                result.Add(Folder("Databases", "folder", session, null, async token =>
                {
                    await using var connection = await OpenAsync(session, null, token);
                    var databases = await session.Driver!.DatabasesAsync(connection, token);
                    var databaseNodes = new List<ExplorerNode>();
                    databaseNodes.AddRange(databases.Select(name => DatabaseNode(session, name)));
                    return databaseNodes;
                }));
                // SQLite gets no Security folder; other platforms get Logins, listed without a
                // database.
                if (session.Connection.Platform != DatabasePlatform.Sqlite)
                    result.Add(Folder("Security", "folder", session, null, Fixed(() =>
                        new[] { ObjectsFolder("Logins", session, null, CatalogKind.Login) })));
                return result;
            }) { Session = session };
        Describe(node);
        // Any change on a server node, such as a new caption from Describe, re-evaluates whether
        // Disconnect is enabled.
        node.PropertyChanged += (_, _) => UpdateDisconnect();
        return node;
    }

    /// <summary>A server's caption: its name and what it's connected (or that it isn't).</summary>
    private static void Describe(ExplorerNode node)
    {
        var session = node.Session!;
        // The text is reset to the server name each time, so a renamed connection is picked up on
        // edit.
        node.Text = session.Connection.ServerName;
        if (session.Connection.Platform == DatabasePlatform.Sqlite)
        {
            // A SQLite server is a file: its caption shows the file's folder.
            var location = Path.GetDirectoryName(session.Connection.Host)
                           + (session.Connection.ReadOnly ? ", read-only" : "");
            node.Detail = session.IsConnected ? $"({session.ServerVersion} - {location})" : $"(SQLite - {location}, not connected)";
            node.IsDimmed = !session.IsConnected;
            return;
        }
        // A connected server reads "(version - user)"; otherwise it reads "(platform display name
        // - user, not connected)" and its icon is dimmed.
        node.Detail = session.IsConnected ? $"({session.ServerVersion} - {session.Connection.User})"
            : $"({DatabasePlatforms.Get(session.Connection.Platform).DisplayName} - {session.Connection.User}, not connected)";
        node.IsDimmed = !session.IsConnected;
    }

    /// <summary>
    /// Returns at once when connected; otherwise tries the known or stored password, then falls
    /// back to the dialog, throwing OperationCanceledException on cancel. It can run inside a tree
    /// loader, so every UI step is marshalled through the dispatcher.
    /// </summary>
    private async Task EnsureConnectedAsync(ExplorerNode node, CancellationToken cancellationToken)
    {
        var session = node.Session!;
        if (session.IsConnected) return;
        // A platform without a driver fails here with a message naming the product and platform.
        var driver = session.Driver ?? throw new InvalidOperationException(
            DatabaseHost.ProductName + " can't connect to " + DatabasePlatforms.Get(session.Connection.Platform).DisplayName + " yet.");

        // The credential store is consulted only when the session has no password yet, so a
        // password typed earlier in this session wins.
        session.Password ??= session.Connection.StoredPassword();
        if (session.Password is not null)
        {
            try
            {
                // This connection only reads the server version and is disposed straight away.
                await using var connection = await driver.OpenAsync(session.Connection, session.Password, null, cancellationToken);
                session.ServerVersion = await driver.ServerVersionAsync(connection, cancellationToken);
                await Dispatcher.UIThread.InvokeAsync(() => Describe(node));
                return;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A saved password that stopped working just falls through to the dialog, prefilled with it.
            }
        }

        // The owner window is looked up on the UI thread, because this method may be running
        // elsewhere.
        var owner = await Dispatcher.UIThread.InvokeAsync(() => TopLevel.GetTopLevel(this) as Window ?? _context.Shell.MainWindow!);
        var result = await Dispatcher.UIThread.InvokeAsync(() => ConnectDialog.ShowAsync(owner, session.Connection, session.Password));
        if (result is null) throw new OperationCanceledException();
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            // Unlike AddOrUpdate, the existing session keeps its identity and only its fields
            // change, all on the UI thread because Describe changes bound node properties.
            Remember(result);
            session.Connection = result.Connection;
            session.Password = result.Password;
            session.ServerVersion = result.ServerVersion;
            Describe(node);
        });
    }

    /// <summary>Drop a server's connection and forget what it had open — connecting again is a fresh use.</summary>
    private void Disconnect(ExplorerNode server)
    {
        // The version is cleared before Reset, and Describe then shows the not-connected caption.
        server.Session!.ServerVersion = null;
        // The providers pool opened connections, so their pools are cleared; the node drops its children.
        Npgsql.NpgsqlConnection.ClearAllPools();
        // Pools are cleared for all five providers, whatever this server's platform is, so pooled
        // connections of other servers are dropped as well.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        MySqlConnector.MySqlConnection.ClearAllPools();
        Microsoft.Data.SqlClient.SqlConnection.ClearAllPools();
        Oracle.ManagedDataAccess.Client.OracleConnection.ClearAllPools();
        server.Reset();
        Describe(server);
    }

    /// <summary>Open <paramref name="session"/>'s connection, on <paramref name="database"/> when one is given.</summary>
    private static Task<DbConnection> OpenAsync(ServerSession session, string? database, CancellationToken cancellationToken)
        => session.Driver!.OpenAsync(session.Connection, session.Password!, database, cancellationToken);

    /// <summary>
    /// A database's folders are fixed nodes built anew each time its loader runs; only their own
    /// loaders query the server.
    /// </summary>
    private ExplorerNode DatabaseNode(ServerSession session, string database) => new(database, "database",
        Fixed(() =>
        {
            // SQLite databases list only Tables and Views.
            if (session.Connection.Platform == DatabasePlatform.Sqlite)
                return new[]
                {
                    ObjectsFolder("Tables", session, database, CatalogKind.Table),
                    ObjectsFolder("Views", session, database, CatalogKind.View)
                };
            // MySQL has no Sequences folder; MySQL, MariaDB and Oracle have no Security folder on a database.
            var databaseFolders = new List<ExplorerNode>
            {
                ObjectsFolder("Tables", session, database, CatalogKind.Table),
                ObjectsFolder("Views", session, database, CatalogKind.View),
                Folder("Programmability", "folder", session, database, Fixed(() =>
                [
                    ObjectsFolder("Stored Procedures", session, database, CatalogKind.Procedure),
                    ObjectsFolder("Functions", session, database, CatalogKind.Function),
                    .. (session.Connection.Platform == DatabasePlatform.MySql
                        ? Array.Empty<ExplorerNode>()
                        : new[] { ObjectsFolder("Sequences", session, database, CatalogKind.Sequence) })
                ])),
            };
            // Only platforms other than MySQL, MariaDB and Oracle get a Security folder holding
            // Schemas.
            databaseFolders.AddRange(session.Connection.Platform is DatabasePlatform.MySql or DatabasePlatform.MariaDb or DatabasePlatform.Oracle
                ? Array.Empty<ExplorerNode>()
                : new[] { Folder("Security", "folder", session, database, Fixed(() =>
                    new[] { ObjectsFolder("Schemas", session, database, CatalogKind.Schema) })) });
            return databaseFolders.ToArray();
        })) { Session = session, Database = database };

    /// <summary>
    /// A plain folder around a given loader, tagged with the session and database that its
    /// descendants use.
    /// </summary>
    private static ExplorerNode Folder(string text, string icon, ServerSession session, string? database,
        Func<CancellationToken, Task<IReadOnlyList<ExplorerNode>>> load)
        => new(text, icon, load) { Session = session, Database = database };

    /// <summary>A folder of objects of one kind — Tables, Views, Stored Procedures and the rest.</summary>
    private ExplorerNode ObjectsFolder(string text, ServerSession session, string? database, CatalogKind kind)
    {
        // Declared first so each schema group can set its RefreshTarget to this folder once it
        // exists.
        ExplorerNode? folder = null;
        folder = new ExplorerNode(text, "folder", async ct =>
        {
            await using var connection = await OpenAsync(session, database, ct);
            var objects = await session.Driver!.ObjectsAsync(connection, kind, ct);
            if (!GroupsBySchema(session, kind))
                return new List<ExplorerNode>(objects.Select(o => ObjectNode(session, database, o))).AsReadOnly();

            // PostgreSQL and SQL Server put an object in a schema, so the folder holds schema folders; a lone schema
            // folder starts expanded.
            var groups = objects.GroupBy(o => SplitSchema(o.Name).Schema ?? "").ToList();
            // Schema groups get their children as a ready list, named without the schema prefix.
            return new List<ExplorerNode>(groups.Select(group => new ExplorerNode(group.Key, "schema",
                group.Select(o => ObjectNode(session, database, o, SplitSchema(o.Name).Name)))
            { Session = session, Database = database, FolderOf = kind, IsExpanded = groups.Count == 1, RefreshTarget = folder })).AsReadOnly();
        }) { Session = session, Database = database, FolderOf = kind };
        return folder;
    }

    /// <summary>Only the databases with user schemas group their objects by them — see <see cref="ObjectsFolder"/>.</summary>
    private static bool GroupsBySchema(ServerSession session, CatalogKind kind)
        => session.Connection.Platform is DatabasePlatform.PostgreSql or DatabasePlatform.SqlServer &&
           kind is CatalogKind.Table or CatalogKind.View or CatalogKind.Procedure or CatalogKind.Function or CatalogKind.Sequence;

    /// <summary>Splits an object's display name into its schema and its own name; the detail a column carries trails
    /// behind either, so look for it before looking at the dots.</summary>
    internal static (string? Schema, string Name) SplitSchema(string name)
    {
        // "sales.Orders (view)" cuts to "sales.Orders " before the dot search and gives ("sales",
        // "Orders (view)"); "Price (decimal(10.2))" has no dot before "(" and gives (null, the
        // whole name).
        var detail = name.IndexOf('(', StringComparison.Ordinal);
        var bare = detail < 0 ? name : name[..detail];
        var dot = bare.IndexOf('.', StringComparison.Ordinal);
        // The slices come from name rather than bare, so any detail stays on Name; the dot's index
        // is the same in both.
        return dot < 0 ? (null, name) : (name[..dot], name[(dot + 1)..]);
    }

    private ExplorerNode ObjectNode(ServerSession session, string? database, CatalogObject item, string? text = null)
    {
        // The kind's icon.
        var icon = item.Kind switch { CatalogKind.Table => "table", CatalogKind.View or CatalogKind.MaterializedView => "view",
            CatalogKind.Procedure => "procedure", CatalogKind.Function => "function", CatalogKind.Schema => "schema",
            CatalogKind.Login => "properties", _ => "database" };
        // Tables and views list their parts in folders; other objects have no children.
        var children = item.Kind switch
        {
            CatalogKind.Table => (System.Func<CancellationToken, Task<IReadOnlyList<ExplorerNode>>>)Fixed(() =>
            [
                PartsFolder("Columns", session, database, item, CatalogKind.Column),
                PartsFolder("Keys", session, database, item, CatalogKind.Key),
                .. (session.Connection.Platform == DatabasePlatform.Sqlite
                    ? Array.Empty<ExplorerNode>() : new[] { PartsFolder("Constraints", session, database, item, CatalogKind.Constraint) }),
                PartsFolder("Triggers", session, database, item, CatalogKind.Trigger),
                PartsFolder("Indexes", session, database, item, CatalogKind.Index)
            ]),
            CatalogKind.View or CatalogKind.MaterializedView => Fixed(() =>
            [
                PartsFolder("Columns", session, database, item, CatalogKind.Column),
                PartsFolder("Triggers", session, database, item, CatalogKind.Trigger),
                ..(session.Connection.Platform == DatabasePlatform.Sqlite
                    ? Array.Empty<ExplorerNode>() : new[] { PartsFolder("Indexes", session, database, item, CatalogKind.Index) })
            ]),
            _ => null
        };
        // text overrides the shown name, such as one stripped of its schema, while Object keeps
        // the full item for scripting and Copy Name; any detail is shown in parentheses.
        return new ExplorerNode(text ?? item.Name, icon, children)
        {
            Session = session, Database = database, Object = item, Detail = item.Detail is null ? null : "(" + item.Detail + ")"
        };
    }

    /// <summary>A folder listing one object's columns (or keys, triggers or indexes).</summary>
    private static ExplorerNode PartsFolder(string text, ServerSession session, string? database, CatalogObject owner, CatalogKind kind)
        => new(text, "folder", async ct =>
        {
            // Each load opens its own connection on the folder's database and disposes it when the
            // list is built.
            await using var connection = await OpenAsync(session, database, ct);
            var parts = await session.Driver!.PartsAsync(connection, owner, kind, ct);
            var icon = kind switch { CatalogKind.Column => "column", CatalogKind.Key => "key", CatalogKind.Index => "outline",
                CatalogKind.Trigger => "lightbulb", _ => "task-list" };
            var result = new List<ExplorerNode>();
            // Parts are leaves: a null loader, but each still carries its CatalogObject, so a part
            // can be scripted.
            result.AddRange(parts.Select(p => new ExplorerNode(p.Name, icon, (Func<CancellationToken, Task<IReadOnlyList<ExplorerNode>>>?)null)
            {
                Session = session, Database = database, Object = p, Detail = p.Detail is null ? null : "(" + p.Detail + ")"
            }));
            return result;
        }) { Session = session, Database = database, FolderOf = kind };

    /// <summary>The server nodes, the tree and a node's menu, for tests to drive.</summary>
    internal IReadOnlyList<ExplorerNode> Servers => _servers;
    internal Avalonia.Controls.TreeView Tree => _tree;

    /// <summary>
    /// Copies the lazy sequence so that tests get a concrete list.
    /// </summary>
    internal IReadOnlyList<Control> Menu(ExplorerNode node) => new List<Control>(MenuFor(node));

    private IEnumerable<Control> MenuFor(ExplorerNode node)
    {
        // A server gets its own menu and nothing else.
        if (node.Session != null && ServerOf(node) == node)
        {
            yield return Item("New _Query", "script", async () => await NewQueryAsync());
            yield return node.Session.IsConnected
                ? Item("_Disconnect", "disconnect", () => Disconnect(node))
                : Item("_Connect", "server", () => node.IsExpanded = true);
            yield return Item("_Edit Connection…", "settings", async () =>
            {
                await ConnectAsync(node.Session);
            });
            yield return Item("Re_fresh", "refresh", node.Refresh);
            yield return new Separator();
            yield return Item("_Remove", "delete", async () => await RemoveAsync(node));
            yield break;
        }

        // A database gets New Query on itself.
        if (node.Database is not null && node.Object is null && node.Icon == "database" && node.FolderOf is null)
        {
            yield return Item("New _Query", "script", async () => await NewQueryAsync());
            yield return new Separator();
        }
        var item = node.Object;
        // The pattern binds as item.Kind is (Table or View or MaterializedView).
        if (item is not null && item.Kind is CatalogKind.Table or CatalogKind.View or CatalogKind.MaterializedView)
            yield return Item("Select Top 1000 _Rows", "table", async () => await SelectTopRowsAsync(node));
        // Columns get neither Script nor Copy Name.
        if (item is not null and { Kind: not CatalogKind.Column })
        {
            // A MaterializedView is labelled "View", a Key or Constraint "Constraint", a Procedure
            // "Stored Procedure", and any other kind its enum name, such as "Table".
            var kindName = item.Kind switch { CatalogKind.MaterializedView => "View", CatalogKind.Procedure => "Stored Procedure",
                CatalogKind.Key or CatalogKind.Constraint => "Constraint", _ => item.Kind.ToString() };
            var scriptMenu = new MenuItem { Header = "_Script " + kindName + " as",
                Icon = _context.Shell.CreateIcon("script") ?? Blank() };
            scriptMenu.Items.Add(ScriptMenu("_CREATE To", node, false));
            // Keys, constraints and triggers can only be scripted as CREATE.
            if (item.Kind is not (CatalogKind.Key or CatalogKind.Constraint or CatalogKind.Trigger))
                scriptMenu.Items.Add(ScriptMenu("_DROP To", node, true));
            yield return scriptMenu;
            yield return Item("_Copy Name", "copy", async () =>
            {
                var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
                // Copies SqlName rather than the displayed text, which may lack the schema or
                // carry a detail.
                if (clipboard is not null) await clipboard.SetTextAsync(item.SqlName);
            });
        }
        // Refresh comes last and only where the node allows it.
        if (node.CanRefresh) yield return Item("Re_fresh", "refresh", node.Refresh);
    }

    /// <summary>Script an object's create statement or drop to a query editor or the clipboard.</summary>
    private MenuItem ScriptMenu(string header, ExplorerNode node, bool drop)
    {
        // Each sub-item calls ScriptAsync at click time, so the script is made fresh on every use.
        var menu = new MenuItem { Header = header, Icon = Blank() };
        var editor = new MenuItem { Header = "_New Query Editor Window", Icon = Blank() };
        editor.Click += async (_, _) =>
        {
            var script = await ScriptAsync(node, drop);
            // A null script means ScriptAsync has already shown its error.
            if (script is not null) await _queries.OpenAsync(node.Session!.Connection, node.Session.Password!, node.Session.ServerVersion, node.Database, script);
        };
        var toClipboard = new MenuItem { Header = "_Clipboard", Icon = _context.Shell.CreateIcon("copy") ?? Blank() };
        toClipboard.Click += async (_, _) =>
        {
            var script = await ScriptAsync(node, drop);
            if (script is null) return;
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            // Without a clipboard, nothing happens and no status is set.
            if (clipboard is null) return;
            await clipboard.SetTextAsync(script);
            _context.Shell.SetStatus("Scripted " + node.Text + " to the clipboard");
        };
        menu.Items.Add(editor);
        menu.Items.Add(toClipboard);
        return menu;
    }

    private async Task<string?> ScriptAsync(ExplorerNode node, bool drop)
    {
        var item = node.Object!;
        var session = node.Session!;
        try
        {
            string body;
            // A drop is built from the item alone; a create reads the definition over a connection
            // to the node's database.
            if (drop)
                body = session.Driver!.ScriptDrop(item);
            else
            {
                await using var connection = await OpenAsync(session, node.Database, CancellationToken.None);
                body = await session.Driver!.ScriptCreateAsync(connection, item, CancellationToken.None);
            }
            // The header names the kind and name and stamps the local time in the short "g"
            // format.
            return $"/****** Object:  {item.Kind} {item.Name}    Script Date: {DateTime.Now:g} ******/\n" + body + "\n";
        }
        catch (Exception ex)
        {
            // Every failure, cancellation included, is shown and turned into null, so callers
            // simply stop.
            await _context.Shell.ShowMessageAsync("Script", "Couldn't script " + item.Name + ": " + ex.Message, "OK");
            return null;
        }
    }

    private async Task RemoveAsync(ExplorerNode server)
    {
        var connection = server.Session!.Connection;
        var answer = await _context.Shell.ShowMessageAsync("Remove Server",
            $"Remove {connection.ServerName} ({connection.User}) from Db Explorer? Its saved password is deleted too.", "_Remove", "Cancel");
        if (answer != "Remove") return;
        // The connection leaves the store, its credential is deleted only when it was remembered,
        // and the node leaves the tree.
        _store.Remove(connection.Id);
        if (connection.RememberPassword) CredentialStore.Delete(connection.Id);
        _servers.Remove(server);
    }

    private ExplorerNode? ServerOf(ExplorerNode? node)
    {
        var session = node?.Session;
        // Every node under a server shares that server's session object, so reference equality
        // finds the top node; a node without a session, or one whose session no listed server
        // holds, gives null.
        return session is null ? null : _servers.FirstOrDefault(s => ReferenceEquals(s.Session, session));
    }

    private Control Row(ExplorerNode node)
    {
        // Placeholders get no icon and faded text.
        var icon = node.IsPlaceholder ? null : _context.Shell.CreateIcon(node.Icon);
        var text = new TextBlock { Text = node.Text, VerticalAlignment = VerticalAlignment.Center };
        if (node.IsPlaceholder) text.Opacity = 0.6;
        // The error colour is set once when the row is built; Update does not change it.
        if (node.IsError) text.Foreground = Brushes.Firebrick;
        var detail = new TextBlock { Text = node.Detail, Opacity = 0.6, VerticalAlignment = VerticalAlignment.Center };
        void Update()
        {
            text.Text = node.Text;
            detail.Text = node.Detail;
            detail.IsVisible = node.Detail is not null;
            if (icon is not null) icon.Opacity = node.IsDimmed ? 0.45 : 1;
        }
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        if (icon is not null)
        {
            icon.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(icon);
        }
        row.Children.Add(text);
        row.Children.Add(detail);
        // Posted to the UI thread, because the node's properties may be set from whichever thread
        // runs its loader.
        node.PropertyChanged += (_, _) => Dispatcher.UIThread.Post(Update);
        // Brings the row in line at once and hides an empty detail.
        Update();
        return row;
    }

    /// <summary>
    /// make runs on every call, so each load or refresh builds new nodes; the token is ignored
    /// because nothing waits.
    /// </summary>
    private static Func<CancellationToken, Task<IReadOnlyList<ExplorerNode>>> Fixed(Func<ExplorerNode[]> make)
        => _ => Task.FromResult<IReadOnlyList<ExplorerNode>>(make());

    private MenuItem Item(string header, string? icon, Action action)
    {
        // A missing icon, or one the shell can't make, becomes a blank square so headers stay
        // aligned.
        var item = new MenuItem { Header = header, Icon = icon is null ? Blank() : (_context.Shell.CreateIcon(icon) ?? Blank()) };
        item.Click += (_, _) => action();
        return item;
    }

    /// <summary>
    /// Same size as a menu icon, keeping item text in line.
    /// </summary>
    private static Control Blank() => new Panel { Width = 16, Height = 16 };
}
