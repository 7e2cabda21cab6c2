/*
 * Runs a cache session directly against live servers. It reads each Redis value type as text or
 * rows, and edits only when the stored value still equals the one that was read. It also covers
 * setting and clearing expiry, rename and delete, refusal through a read-only connection, and the
 * same steps for a Memcached item. Every test uses fresh random keys in the shared database so
 * that runs don't collide.
 */
namespace TordaTia.Plugin.Cache.Tests;

/// <summary>A key's value read, changed only while it is as it was read, its expiry set, renamed and deleted.</summary>
public sealed class ValueTests
{
    /// <summary>
    /// The key is "t" plus eight hex characters from a new GUID; tests append suffixes to separate
    /// value types.
    /// </summary>
    private static string Key() => "t" + Guid.NewGuid().ToString("N")[..8];

    [Fact]
    public async Task EachTypeIsReadAsTextOrRows()
    {
        await using var session = await Servers.SessionAsync(CacheServerKind.Server);
        var key = Key();
        var db = Servers.Database;
        await session.CreateAsync(db, key + ":s", new NewKey.String("text"));
        await session.CreateAsync(db, key + ":h", new NewKey.Hash("f", "v"));
        await session.CreateAsync(db, key + ":l", new NewKey.List("first"));
        await session.AppendListItemAsync(db, key + ":l", "second");
        await session.CreateAsync(db, key + ":set", new NewKey.Set("m"));
        await session.CreateAsync(db, key + ":z", new NewKey.SortedSet("m", 2.5));
        await session.CreateAsync(db, key + ":x", new NewKey.Stream([("a", "1"), ("b", "two words")]));

        var s = await session.ReadAsync(db, key + ":s", 10);
        Assert.Equal(("string", "text", 4L), (s.Type, s.Text, s.Length));
        var h = await session.ReadAsync(db, key + ":h", 10);
        Assert.Equal(["Field", "Value"], h.Columns);
        Assert.Equal("f|v", string.Join("|", h.Rows.Single()));
        // The last argument caps the rows read. With 1, only the first of two list entries comes
        // back while Length still reports 2, and the description says so.
        var l = await session.ReadAsync(db, key + ":l", 1);
        // List rows hold the index, then the value.
        Assert.Equal(("list", 2L, "0|first"), (l.Type, l.Length, string.Join("|", l.Rows.Single())));
        Assert.Equal("list · 2 entries · first 1 shown · no expiry · db15", CacheKeyView.Describe(l, db));
        Assert.Equal("m", (await session.ReadAsync(db, key + ":set", 10)).Rows.Single()[0]);
        Assert.Equal("m|2.5", string.Join("|", (await session.ReadAsync(db, key + ":z", 10)).Rows.Single()));
        // A stream row's second column joins the fields as name=value, separated by two spaces.
        Assert.EndsWith("a=1  b=two words", (await session.ReadAsync(db, key + ":x", 10)).Rows.Single()[1]);
    }

    [Fact]
    public async Task AnEditIsRefusedWhenTheKeyChangedMeanwhile()
    {
        await using var session = await Servers.SessionAsync(CacheServerKind.Server);
        var key = Key();
        var db = Servers.Database;
        await session.CreateAsync(db, key, new NewKey.String("read"));
        await session.CreateAsync(db, key + ":h", new NewKey.Hash("f", "read"));
        await session.CreateAsync(db, key + ":l", new NewKey.List("read"));

        // The last argument is the value expected in storage. Once "mine" is written, a second
        // edit still expecting "read" is refused.
        Assert.True(await session.SetStringAsync(db, key, "mine", "read"));
        Assert.False(await session.SetStringAsync(db, key, "stale", "read"));
        Assert.True(await session.SetHashFieldAsync(db, key + ":h", "f", "mine", "read"));
        Assert.False(await session.SetHashFieldAsync(db, key + ":h", "f", "stale", "read"));
        // Expecting no value is refused, because field "f" already exists.
        Assert.False(await session.SetHashFieldAsync(db, key + ":h", "f", "new", expected: null));
        // Index 0 holds "read", not "other", so the item keeps its value.
        Assert.False(await session.SetListItemAsync(db, key + ":l", 0, "stale", "other"));
        Assert.Equal("mine", (await session.ReadAsync(db, key, 10)).Text);
        Assert.Equal("read", (await session.ReadAsync(db, key + ":l", 10)).Rows.Single()[1]);
    }

    [Fact]
    public async Task ExpiryRenameAndDelete()
    {
        await using var session = await Servers.SessionAsync(CacheServerKind.Server);
        var key = Key();
        var db = Servers.Database;
        await session.CreateAsync(db, key, new NewKey.String("v"));
        await session.CreateAsync(db, key + ":taken", new NewKey.String("v"));

        Assert.True(await session.SetExpiryAsync(db, key, TimeSpan.FromHours(2)));
        // The 119–120 minute range allows for the time between setting and reading.
        Assert.InRange((await session.ReadAsync(db, key, 10)).TimeToLive!.Value.TotalMinutes, 119, 120);
        // A null expiry removes the timeout, so the key then has no time to live.
        Assert.True(await session.SetExpiryAsync(db, key, null));
        Assert.Null((await session.ReadAsync(db, key, 10)).TimeToLive);
        // A rename onto an existing key fails and leaves the key in place.
        Assert.False(await session.RenameAsync(db, key, key + ":taken"));
        Assert.True(await session.RenameAsync(db, key, key + ":new"));
        Assert.True(await session.DeleteAsync(db, key + ":new"));
        Assert.Equal("none", (await session.ReadAsync(db, key + ":new", 10)).Type);
    }

    [Fact]
    public async Task AReadOnlyConnectionRefusesChanges()
    {
        await using var session = await Servers.SessionAsync(CacheServerKind.Server, readOnly: true);
        // Any change through a read-only session throws, even on a key that doesn't exist.
        await Assert.ThrowsAsync<InvalidOperationException>(() => session.SetExpiryAsync(Servers.Database, Key(), null));
    }

    [Fact]
    public async Task MemcachedItemIsEditedAndExpires()
    {
        await using var session = await Servers.SessionAsync(CacheServerKind.Memcached);
        var key = Key();
        Assert.True(await session.CreateAsync(0, key, new NewKey.String("read")));
        // Create only adds a key that is absent, so the second call returns false.
        Assert.False(await session.CreateAsync(0, key, new NewKey.String("again")));

        Assert.True(await session.SetStringAsync(0, key, "mine", "read"));
        Assert.False(await session.SetStringAsync(0, key, "stale", "read"));
        Assert.True(await session.SetExpiryAsync(0, key, TimeSpan.FromMinutes(5)));
        var value = await session.ReadAsync(0, key, 10);
        // A five-minute expiry read back shortly afterwards should fall between 290 and 300
        // seconds.
        Assert.Equal(("mine", true), (value.Text, value.TimeToLive!.Value.TotalSeconds is > 290 and <= 300));
        Assert.True(await session.DeleteAsync(0, key));
        Assert.Equal("none", (await session.ReadAsync(0, key, 10)).Type);
    }
}
