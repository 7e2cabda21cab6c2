/*
 * Activate registers the SQL language, project system, build provider, templates, the Db Explorer
 * tool window, commands and SQL completion with the host. These share one connection store, one
 * QueryWindows and one LiveCatalogs. The explorer view is created lazily and then reused by every
 * path that needs it. After a query window runs a script that contains a schema-changing keyword,
 * the catalog for that connection and database is refreshed so completion sees the change.
 */
using Avalonia.Controls;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Database;

// Connections, the Db Explorer tree, and query windows. A schema-changing script
// refreshes that database's live catalog, which IntelliSense reads.
public sealed class DatabasePlugin : IPlugin
{
    public void Activate(IPluginContext context)
    {
        // Set first, before any view or window is created.
        DatabaseHost.ProductName = context.Shell.ProductName;
        // The editor highlights its source as SQL: a syntax language, not a server.
        context.Languages.Register(new LanguageDefinition("sql", "SQL", [".sql"]) { TextMateScope = "source.sql", LineComment = "--" });
        var store = new ConnectionStore(context.DataDirectory);
        var queries = new QueryWindows(context);
        // Publishing shares the same store and query windows as the explorer. The SDK is used only
        // in the studio host.
        context.ProjectSystems.Register(new DatabaseProjectSystem { Publishing = new DatabasePublishing(context, store, queries), UsesSdk = context.IsStudio });
        context.BuildProviders.Register(new DatabaseBuildProvider { BuildsDacpac = context.IsStudio });
        foreach (var template in DatabaseTemplates.All())
            context.ProjectTemplates.Register(template);
        DbExplorerView? explorer = null;
        // A local function caches the view in the captured variable, so the tool window factory,
        // the connect and new-query commands, and the Connected callback all get one instance.
        DbExplorerView Explorer() => explorer ??= new DbExplorerView(context, store, queries);
        // Each connection a query window makes is added to or updated in the explorer, creating
        // the explorer if needed.
        queries.Connected = result => { Explorer().AddOrUpdate(result); return Task.CompletedTask; };
        queries.RegisterCommands(async () => { context.ToolWindows.Show("databaseExplorer"); await Explorer().NewQueryAsync(); });
        context.ToolWindows.Register(new ToolWindowDefinition("databaseExplorer", "Db Explorer", ToolWindowLocation.Left, () => Explorer())
        {
            Order = 20,
            Icon = "database",
            Default = ToolWindowDefault.Closed,
        });
        context.Commands.Register(new CommandDefinition("database.connect", "Connect Db E_xplorer…",
            async () => { context.ToolWindows.Show("databaseExplorer"); await Explorer().ConnectAsync(null); })
        { Menu = "File", Group = "open", Order = 25, Icon = "server", ToolbarMenu = "Open" });
        var catalogs = new LiveCatalogs();
        context.CompletionProviders.Register(new SqlCompletionProvider(context, queries, catalogs));
        // Runs after every executed script. Other scripts leave the cached catalogs as they are.
        queries.Executed += (window, script) =>
        {
            if (ChangesSchema(script, window.Connection.Platform))
                catalogs.Refresh(window.Connection, window.Database);
        };
        context.Commands.Register(new CommandDefinition("query.refreshIntelliSense", "Refresh _IntelliSense Cache",
            () => { catalogs.RefreshAll(); context.Shell.SetStatus("IntelliSense cache refreshed"); return Task.CompletedTask; })
        { Menu = "Query", Group = "intellisense", Order = 30, Gesture = "Ctrl+Shift+R", Icon = "refresh" });
    }

    /// <summary>
    /// Any word token CREATE, ALTER, DROP or RENAME anywhere in the script counts. For example,
    /// "SELECT 1; DROP TABLE t" returns true.
    /// </summary>
    private static bool ChangesSchema(string script, DatabasePlatform platform) =>
        SqlLexer.Tokenize(script, platform).Any(t => t.Kind == SqlTokenKind.Word && (t.Is("CREATE") || t.Is("ALTER") || t.Is("DROP") || t.Is("RENAME")));
}
