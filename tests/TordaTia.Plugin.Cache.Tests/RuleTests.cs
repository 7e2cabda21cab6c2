/*
 * Checks the rules the cache jobs rely on, mostly without a server: reply formatting, write
 * detection from command flags, key folding and command-line splitting all work on plain values.
 * Two tests stand up a one-connection loopback listener that reads request lines and writes
 * scripted bytes. That lets the Memcached client's request text, reply parsing and behaviour after
 * cancellation be checked exactly. The rest cover a connection store faced with an unreadable
 * file, and Memcached key and pattern rules.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using StackExchange.Redis;

namespace TordaTia.Plugin.Cache.Tests;

/// <summary>The rules the jobs rest on: answers written as redis-cli writes them, which commands change data, the key
/// tree, a command line's arguments, and the Memcached wire.</summary>
public sealed class RuleTests
{
    [Fact]
    public void AnswersReadAsRedisCliWritesThem()
    {
        // Builds an array nested inside an array, to check the indentation of inner replies,
        // around a string whose quote and newline must be escaped.
        var nested = RedisResult.Create([RedisResult.Create((RedisValue)"a\"b\n"), RedisResult.Create([RedisResult.Create((RedisValue)1, ResultType.Integer), RedisResult.Create(RedisValue.Null)])]);

        Assert.Equal("OK", RedisCommands.Format(RedisResult.Create((RedisValue)"OK", ResultType.SimpleString)));
        Assert.Equal("(integer) 42", RedisCommands.Format(RedisResult.Create((RedisValue)42, ResultType.Integer)));
        Assert.Equal("(nil)", RedisCommands.Format(RedisResult.Create(RedisValue.Null)));
        // Non-printable bytes are written as \x escapes, while printable ones appear as
        // themselves.
        Assert.Equal("\"\\xff\\x00a\"", RedisCommands.Format(RedisResult.Create((RedisValue)new byte[] { 0xff, 0, (byte)'a' })));
        Assert.Equal("1) \"a\\\"b\\n\"\n2) 1) (integer) 1\n   2) (nil)", RedisCommands.Format(nested));
        Assert.Equal("(empty array)", RedisCommands.Format(RedisResult.Create(Array.Empty<RedisResult>())));
        var ten = RedisResult.Create([.. Enumerable.Range(1, 10).Select(i => RedisResult.Create((RedisValue)i, ResultType.Integer))]);
        // With ten elements the indexes are padded to two columns, so the first line starts with "
        // 1)".
        Assert.StartsWith(" 1) (integer) 1\n", RedisCommands.Format(ten));
    }

    [Fact]
    public void WhatChangesDataIsReadFromTheCommandsFlags()
    {
        // "write" marks SET as changing data. EVAL also counts as a change, while PUBLISH, which
        // shares its may_replicate flag, does not. A command with no flags counts as not changing
        // data.
        Assert.True(RedisCommands.ChangesData(["SET", "k", "v"], ["write", "denyoom"]));
        Assert.True(RedisCommands.ChangesData(["EVAL", "return 1", "0"], ["noscript", "may_replicate", "movablekeys"]));
        Assert.False(RedisCommands.ChangesData(["publish", "c", "m"], ["pubsub", "may_replicate", "fast"]));
        Assert.False(RedisCommands.ChangesData(["GET", "k"], ["readonly", "fast"]));
        Assert.False(RedisCommands.ChangesData(["NOSUCH"], []));
    }

    [Fact]
    public void KeysFoldIntoFoldersAtTheSeparator()
    {
        // With prefix "user:", "user:1:name" and "user:1:mail" fold into folder "1" with full
        // prefix "user:1:" and a count of 2. "user:" and "user:2" stay keys, and "order:9" and
        // "other" fall outside.
        var level = KeyTree.Build(["user:2", "user:1:name", "user:1:mail", "order:9", "user:", "other"], "user:", ':');

        Assert.Equal([("1", "user:1:", 2)], level.Folders);
        Assert.Equal(["user:", "user:2"], level.Keys);
        // At the root each first segment becomes a folder counting every key under it, 4 for
        // "user". "other" has no separator, so it isn't a folder.
        Assert.Equal([("order", "order:", 1), ("user", "user:", 4)], KeyTree.Build(["user:2", "user:1:name", "user:1:mail", "order:9", "user:", "other"], "", ':').Folders);
    }

    [Fact]
    public void CommandLinesSplitAsRedisCliSplitsThem()
    {
        // Inside double quotes \n and \xNN escapes apply, and a single quote is escaped within
        // single quotes. Blank input gives an empty list. An unclosed quote, or text directly
        // after a closing quote, gives null.
        Assert.Equal(["SET", "k", "a b\n", "it's", "\u00e9"], CacheCommandWindow.Split("SET k \"a b\\n\" 'it\\'s' \"\\xe9\"")!);
        Assert.Equal([], CacheCommandWindow.Split("   ")!);
        Assert.Null(CacheCommandWindow.Split("GET \"open"));
        Assert.Null(CacheCommandWindow.Split("GET \"a\"b"));
    }

    /// <summary>A server that answers each request line with the next reply given, as Memcached frames them.</summary>
    private static async Task<(MemcachedClient Client, List<string> Requests)> FakeMemcachedAsync(params string[] replies)
    {
        // Port 0 lets the system pick a free port, which is read back from LocalEndpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var requests = new List<string>();
        _ = Task.Run(async () =>
        {
            // Accepts a single client and then stops listening. Each reply is written only after a
            // request line arrives, so replies line up with requests in order.
            using var socket = await listener.AcceptTcpClientAsync();
            listener.Stop();
            var stream = socket.GetStream();
            var reader = new StreamReader(stream, Encoding.UTF8);
            foreach (var reply in replies)
            {
                // If the stream closes early, an empty string stands in for the missing request.
                requests.Add(await reader.ReadLineAsync() ?? "");
                var bytes = Encoding.UTF8.GetBytes(reply);
                await stream.WriteAsync(bytes);
            }
            // Holds the socket open for a second so the client can read the last reply before the
            // connection closes.
            await Task.Delay(1000);
        });
        var client = await MemcachedClient.ConnectAsync("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, false, null, null, CancellationToken.None);
        return (client, requests);
    }

    [Fact]
    public async Task MemcachedRepliesAreParsed()
    {
        var (client, requests) = await FakeMemcachedAsync(
            "VA 7 t-1 c42 f3\r\nab\r\ncde\r\n",
            "EN\r\n",
            "OK\r\nkey=a%20b exp=-1 la=1\r\nkey=user%3A1 exp=0\r\nkey=user%3A2\r\nkey=other\r\nEND\r\n",
            "STAT pid 12\r\nSTAT version 1.6.18 extra\r\nEND\r\n",
            "SERVER_ERROR out of memory\r\n");
        await using var _ = client;

        var item = await client.GetAsync("k");
        Assert.Equal(("ab\r\ncde", (TimeSpan?)null, 42UL, 3U), (Encoding.UTF8.GetString(item!.Value), item.TimeToLive, item.Cas, item.Flags));
        Assert.Null(await client.GetAsync("gone"));
        // With a limit of 1 only the first match comes back, percent-decoded to "user:1", and more
        // is true because "user:2" also matched.
        var (keys, more) = await client.KeysAsync("user:*", 1);
        Assert.Equal(["user:1"], keys);
        Assert.True(more);
        // A stat value keeps everything after its name, spaces included.
        Assert.Equal([("pid", "12"), ("version", "1.6.18 extra")], await client.StatsAsync());
        Assert.Equal("SERVER_ERROR out of memory", (await Assert.ThrowsAsync<MemcachedException>(() => client.GetAsync("x"))).Message);
        // Every client call sends exactly one request line, and the key listing is done with
        // lru_crawler metadump.
        Assert.Equal(["mg k v t c f", "mg gone v t c f", "lru_crawler metadump all", "stats", "mg x v t c f"], requests);
    }

    [Fact]
    public async Task AKeyListingCancelledMidwayLeavesNoReplyForTheNextRequest()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var cancelled = new TaskCompletionSource();
        _ = Task.Run(async () =>
        {
            using var socket = await listener.AcceptTcpClientAsync();
            listener.Stop();
            var stream = socket.GetStream();
            var reader = new StreamReader(stream, Encoding.UTF8);
            // After one key the server waits until the test has cancelled, then sends the rest of
            // the listing and END. The VERSION check only passes if the client drops those
            // leftover lines instead of reading them as the next reply.
            await reader.ReadLineAsync();
            await stream.WriteAsync("key=a exp=-1\r\n"u8.ToArray());
            await cancelled.Task;
            await stream.WriteAsync("key=b exp=-1\r\nEND\r\n"u8.ToArray());
            await reader.ReadLineAsync();
            await stream.WriteAsync("VERSION 1.6.18\r\n"u8.ToArray());
            await Task.Delay(1000);
        });
        await using var client = await MemcachedClient.ConnectAsync("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, false, null, null, CancellationToken.None);
        using var cancellation = new CancellationTokenSource();

        var listing = client.KeysAsync("*", 10, cancellation.Token);
        // The delay lets the first key arrive before the cancellation.
        await Task.Delay(200);
        cancellation.Cancel();
        // Completing this only after Cancel makes the rest of the listing arrive once the client
        // has given up on it.
        cancelled.SetResult();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => listing);
        Assert.Equal("1.6.18", await client.VersionAsync());
    }

    [Fact]
    public void PutLeavesAConnectionsFileItCantReadAsItIs()
    {
        var store = new CacheConnectionStore(Directory.CreateTempSubdirectory("tordatia-cache").FullName);
        store.Put(new CacheConnection { Id = "a", Host = "one" });
        var saved = File.ReadAllText(store.FilePath);
        // Cutting three characters off the end leaves a file the store can't read. Put must then
        // throw and leave those bytes exactly as they were.
        File.WriteAllText(store.FilePath, saved[..^3]);

        Assert.ThrowsAny<Exception>(() => store.Put(new CacheConnection { Id = "b", Host = "two" }));
        Assert.Equal(saved[..^3], File.ReadAllText(store.FilePath));
    }

    [Fact]
    public void MemcachedKeysAndPatternsFollowTheServersRules()
    {
        // A key with a space fails. 126 "é" characters take 252 UTF-8 bytes, past Memcached's
        // 250-byte key limit.
        Assert.Null(MemcachedClient.KeyProblem("user:1"));
        Assert.NotNull(MemcachedClient.KeyProblem("two words"));
        Assert.NotNull(MemcachedClient.KeyProblem(new string('é', 126)));
        // ? matches one character and [12] one of a set. "users" fails "user:*" because it lacks
        // the colon, and a pattern with spaces gives null.
        Assert.Matches(MemcachedClient.Glob("user:[12]?")!, "user:1x");
        Assert.DoesNotMatch(MemcachedClient.Glob("user:*")!, "users");
        Assert.Null(MemcachedClient.Glob(" * "));
    }
}
