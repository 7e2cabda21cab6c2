using TordaTia.Sdk;

namespace TordaTia.Plugin.Cache;

// Cache Explorer: Redis, Valkey and Memcached servers, their keys, and command windows. Selecting a node shows it
// in the Cache Key window; a change there that makes or removes keys refills the explorer's database.
public sealed class CachePlugin : IPlugin
{
    public void Activate(IPluginContext context)
    {
        CacheHost.ProductName = context.Shell.ProductName;
        var store = new CacheConnectionStore(context.DataDirectory);
        var commands = new CacheCommandWindows(context);
        // Both views are made on first use and wired to each other then, so the tool windows and
        // the connect command share them.
        CacheExplorerView? explorer = null;
        CacheKeyView? keyView = null;
        CacheKeyView KeyView()
        {
            if (keyView is null)
            {
                keyView = new CacheKeyView(context.Shell);
                keyView.KeysChanged += node => Explorer().RefreshDatabaseOf(node);
            }
            return keyView;
        }
        CacheExplorerView Explorer()
        {
            if (explorer is null)
            {
                explorer = new CacheExplorerView(context, store, commands);
                explorer.SelectionChanged += node =>
                {
                    // A selected node shows the Cache Key window; a cleared selection shows its prompt again.
                    if (node is not null) { context.ToolWindows.Show("cacheKey"); KeyView().Post(node); }
                    else _ = KeyView().ShowAsync(null);
                };
            }
            return explorer;
        }
        context.ToolWindows.Register(new ToolWindowDefinition("cacheExplorer", "Cache Explorer", ToolWindowLocation.Left, () => Explorer())
        {
            Order = 21,
            Icon = "database",
            Default = ToolWindowDefault.Closed,
        });
        context.ToolWindows.Register(new ToolWindowDefinition("cacheKey", "Cache Key", ToolWindowLocation.Right, () => KeyView())
        {
            Order = 22,
            Icon = "key",
            Default = ToolWindowDefault.Closed,
        });
        context.Commands.Register(new CommandDefinition("cache.connect", "Connect Cache E_xplorer…",
            async () => { context.ToolWindows.Show("cacheExplorer"); await Explorer().ConnectAsync(); })
        { Menu = "File", Group = "open", Order = 26, Icon = "server", ToolbarMenu = "Open" });
    }
}
