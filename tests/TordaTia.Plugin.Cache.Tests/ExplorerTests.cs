/*
 * Drives the cache plug-in's views headlessly against live Redis and Memcached servers named by
 * environment variables, and skips a test when its variable is unset. Each test seeds keys under a
 * random prefix through its own session, then activates the plug-in on a temporary data folder
 * that holds one stored connection. It expands tree nodes, selects items or clicks menu entries,
 * pumping the UI dispatcher until the expected state appears. Shell calls such as prompts,
 * messages and window showing are answered through the recording context, so confirmations can be
 * scripted.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Cache.Tests;

/// <summary>Cache Explorer and Cache Key as the plug-in registers them: connecting, the key tree, a key shown,
/// a database flushed.</summary>
public sealed class ExplorerTests
{
    /// <summary>The plug-in activated on a data folder holding <paramref name="connection"/>; its two views.</summary>
    private static (CacheExplorerView Explorer, CacheKeyView Keys, TordaTia.Tests.RecordingPluginContext Context) Activate(CacheConnection connection, Func<string?>? prompt = null)
    {
        // Each activation gets its own data folder, so connections stored by one test never appear
        // in another.
        var directory = Servers.TempDirectory();
        new CacheConnectionStore(directory).Put(connection);
        var context = Host.Context(directory, prompt);
        new CachePlugin().Activate(context);
        // The views are created through the registered tool window definitions, as the shell would
        // create them. An id that wasn't registered throws here.
        var windows = context.Registered.OfType<ToolWindowDefinition>().ToDictionary(w => w.Id);
        return ((CacheExplorerView)windows["cacheExplorer"].CreateContent(), (CacheKeyView)windows["cacheKey"].CreateContent(), context);
    }

    private static async Task<CacheNode> ExpandAsync(CacheNode node)
    {
        // Setting IsExpanded starts the child load, and awaiting Loading waits until the children
        // are in place.
        node.IsExpanded = true;
        await node.Loading;
        return node;
    }

    private static async Task UntilAsync(Func<bool> done)
    {
        // Polls up to 200 times at 10 ms intervals, about two seconds in all. Each pass runs
        // queued UI jobs so work posted to the dispatcher completes, and the assert fails if the
        // condition is still false.
        for (var i = 0; i < 200 && !done(); i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(10);
        }
        Assert.True(done());
    }

    [AvaloniaFact]
    public async Task RedisKeysAreFoldedAtColonsAndAKeyIsShown()
    {
        // An eight-hex-character prefix keeps this run's keys apart from any others in the shared
        // database.
        var prefix = "t" + Guid.NewGuid().ToString("N")[..8];
        // The seeding session is disposed before activation, so the plug-in reads through its own
        // connection.
        await using (var session = await Servers.SessionAsync(CacheServerKind.Server))
        {
            foreach (var key in new[] { ":user:1", ":user:2", ":plain" })
                await session.CreateAsync(Servers.Database, prefix + key, new NewKey.String("hello"));
        }
        var (explorer, keys, context) = Activate(Servers.Connection(CacheServerKind.Server));
        Assert.Contains(context.Registered, r => r is CommandDefinition { Id: "cache.connect" });
        var shown = new List<string>();
        // Records each tool window id the plug-in asks to show; returning null completes the call.
        context.Answers["IToolWindowRegistry.Show"] = args => { shown.Add((string)args![0]!); return null; };
        // The filter is a key pattern, so only keys under this run's prefix are listed.
        explorer.Filter.Text = prefix + ":*";

        var server = await ExpandAsync(explorer.Servers.Single());
        Assert.StartsWith("(Redis ", server.Detail);
        var database = await ExpandAsync(server.Children.Single(c => c.Text == "db" + Servers.Database));
        // The prefix alone forms the single top folder, holding three keys. Its children list the
        // "user" folder before the "plain" key.
        var folder = await ExpandAsync(Assert.Single(database.Children));
        Assert.Equal((prefix, "(3)"), (folder.Text, folder.Detail));
        Assert.Equal(["user", "plain"], folder.Children.Select(c => c.Text));
        var user = await ExpandAsync(folder.Children[0]);
        Assert.Equal(["1", "2"], user.Children.Select(c => c.Text));

        // Selecting a key leaf loads it into the key view and asks for that view to be shown. The
        // wait lasts until the detail line starts with the type.
        explorer.Tree.SelectedItem = user.Children[0];
        await UntilAsync(() => keys.Detail.StartsWith("string"));
        // "hello" is 5 bytes, and no expiry was set on it.
        Assert.Equal("string · 5 bytes · no expiry · db" + Servers.Database, keys.Detail);
        Assert.Equal("hello", keys.TextBox.Text);
        Assert.Equal(["cacheKey"], shown);
    }

    [AvaloniaFact]
    public async Task AKeyDeletedInAFolderLeavesItsRow()
    {
        var prefix = "t" + Guid.NewGuid().ToString("N")[..8];
        await using var session = await Servers.SessionAsync(CacheServerKind.Server);
        foreach (var key in new[] { ":user:1", ":user:2" })
            await session.CreateAsync(Servers.Database, prefix + key, new NewKey.String("x"));
        var (explorer, _, context) = Activate(Servers.Connection(CacheServerKind.Server));
        // Accepts the confirmation by answering with the "Delete" button text.
        context.Answers["IShell.ShowMessageAsync"] = _ => Task.FromResult<string?>("Delete");
        explorer.Filter.Text = prefix + ":*";

        var server = await ExpandAsync(explorer.Servers.Single());
        var database = await ExpandAsync(server.Children.Single(c => c.Text == "db" + Servers.Database));
        var user = await ExpandAsync(Assert.Single((await ExpandAsync(Assert.Single(database.Children))).Children));
        // Menu headers keep the "_" access-key marker, so the lookup must include it.
        var delete = explorer.Menu(user.Children[0]).OfType<MenuItem>().Single(m => (string?)m.Header == "_Delete Key…");
        delete.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));

        // Only the deleted key's row goes; the folder stays, holding the other key.
        await UntilAsync(() => user.Children.Select(c => c.Text).SequenceEqual(["2"]));
        Assert.Equal("none", (await session.ReadAsync(Servers.Database, prefix + ":user:1", 10)).Type);
    }

    [AvaloniaFact]
    public async Task MemcachedItemsAreListed()
    {
        var key = "t" + Guid.NewGuid().ToString("N")[..8] + ":item";
        await using (var session = await Servers.SessionAsync(CacheServerKind.Memcached))
            Assert.True(await session.CreateAsync(0, key, new NewKey.String("value")));
        var (explorer, _, _) = Activate(Servers.Connection(CacheServerKind.Memcached));
        explorer.Filter.Text = key;

        var server = await ExpandAsync(explorer.Servers.Single());
        Assert.StartsWith("(Memcached ", server.Detail);
        var items = await ExpandAsync(server.Children.Single(c => c.Text == "items"));
        var folder = await ExpandAsync(Assert.Single(items.Children));
        Assert.Equal("item", Assert.Single(folder.Children).Text);
    }

    [AvaloniaFact]
    public async Task FlushNeedsTheDatabasesNameTyped()
    {
        // Flushes database 14, so keys that other tests keep in database 15 are left alone.
        const int Database = 14;
        await using var session = await Servers.SessionAsync(CacheServerKind.Server);
        await session.CreateAsync(Database, "kept", new NewKey.String("x"));
        // The prompt reads this variable each time it is asked. "db 14" doesn't match the
        // database's name "db14", so the first flush must change nothing.
        string? answer = "db 14";
        var (explorer, _, _) = Activate(Servers.Connection(CacheServerKind.Server), () => answer);
        var server = await ExpandAsync(explorer.Servers.Single());
        var database = server.Children.Single(c => c.Text == "db" + Database);

        async Task FlushAsync()
        {
            var item = explorer.Menu(database).OfType<MenuItem>().Single(m => (string?)m.Header == "F_lush Database…");
            item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            // Pumps the dispatcher a fixed 20 times instead of waiting on a condition, because a
            // refused flush leaves nothing to wait for.
            for (var i = 0; i < 20; i++) { Dispatcher.UIThread.RunJobs(); await Task.Delay(10); }
        }

        await FlushAsync();
        Assert.Equal("string", (await session.ReadAsync(Database, "kept", 10)).Type);
        answer = "db14";
        await FlushAsync();
        Assert.Equal("none", (await session.ReadAsync(Database, "kept", 10)).Type);
    }

    [AvaloniaFact]
    public async Task CommandWindowRunsCommandsAndARead_onlyOneRefusesWrites()
    {
        var key = "t" + Guid.NewGuid().ToString("N")[..8];
        // Command windows take an already connected session instead of a stored connection, so
        // they need only the context.
        var context = Host.Context(Servers.TempDirectory());
        await using var session = await Servers.SessionAsync(CacheServerKind.Server);
        await using var readOnly = await Servers.SessionAsync(CacheServerKind.Server, readOnly: true);

        var window = await new CacheCommandWindows(context).OpenAsync(session, Servers.Database);
        ((Document)window!.Document).Text = $"SET {key} \"a b\"\n# a comment\nGET {key}\nHGETALL {key}:none";
        await window.RunAsync();
        var watcher = await new CacheCommandWindows(context).OpenAsync(readOnly, Servers.Database);
        ((Document)watcher!.Document).Text = $"GET {key}\nDEL {key}\nINFO server";
        await watcher.RunAsync();

        Assert.Equal($"> SET {key} \"a b\"\nOK\n\n> GET {key}\n\"a b\"\n\n> HGETALL {key}:none\n(empty hash)\n\n",
            string.Join("", window.Output.Split('\n').Select(l => l.Contains("> ") ? l[l.IndexOf("> ")..] : l).Select(l => l + "\n"))[..^1]);
        Assert.Contains("\"a b\"", watcher.Output);
        // Through the read-only session GET still runs but DEL is refused, and the final read
        // confirms the key survived.
        Assert.Contains($"(refused) DEL changes data", watcher.Output);
        // INFO's text is shown as it reads, not as a quoted string.
        Assert.Contains("\nredis_version:", watcher.Output);
        Assert.Equal("string", (await session.ReadAsync(Servers.Database, key, 10)).Type);
    }
}
