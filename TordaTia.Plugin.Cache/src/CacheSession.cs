/*
 * Connects to one Redis, Valkey or Memcached deployment and serves as its read, change and command
 * layer, backed by either a StackExchange.Redis multiplexer or a MemcachedClient. ConnectAsync
 * must run first: it sets the backing connection and ServerVersion, and IsConnected stays false
 * until both are known. Every change calls EnsureChangesAllowed, then takes the Memcached path if
 * a client is set, else the Redis one. Redis changes carry the value the caller last saw, as a
 * transaction condition or a Lua script comparison, so a change made elsewhere since then makes
 * the method return false. Info, key counts, scans and flushes go to each connected primary in
 * turn; single-server questions go to the first primary in ordinal address order.
 */
using System.Globalization;
using System.Text;
using TordaTia.Plugin.Cache;
using StackExchange.Redis;

namespace TordaTia.Plugin.Cache;

/// <summary>One window onto one or several Redis/Valkey servers. Single sentinel- or cluster-aware
/// services still go through the multiplexer; Memcached has its own wire.</summary>
internal sealed class CacheSession : IAsyncDisposable
{
    /// <summary>
    /// LINDEX reads the item at index ARGV[1] and LSET replaces it only if it still equals ARGV[2];
    /// the script runs atomically, so nothing can change the list between check and set. It returns
    /// 1 for done and 0 for a mismatch or missing index.
    /// </summary>
    const string SetListItemScript = """
        if redis.call('LINDEX', KEYS[1], ARGV[1]) ~= ARGV[2] then return 0 end
        redis.call('LSET', KEYS[1], ARGV[1], ARGV[3])
        return 1
        """;
    /// <summary>
    /// Redis can't remove a list item by index, so the item is checked, overwritten with the unique
    /// marker ARGV[3], and LREM with count 1 then removes that marker's first occurrence, which is
    /// the overwritten slot.
    /// </summary>
    const string RemoveListItemScript = """
        if redis.call('LINDEX', KEYS[1], ARGV[1]) ~= ARGV[2] then return 0 end
        redis.call('LSET', KEYS[1], ARGV[1], ARGV[3])
        redis.call('LREM', KEYS[1], 1, ARGV[3])
        return 1
        """;
    /// <summary>
    /// ZSCORE returns nil for a missing member, which fails the check. tonumber compares
    /// numerically, so a stored "1" matches an expected "1.0". ZADD XX only updates members that
    /// already exist.
    /// </summary>
    const string SetScoreScript = """
        local score = redis.call('ZSCORE', KEYS[1], ARGV[1])
        if not score or tonumber(score) ~= tonumber(ARGV[2]) then return 0 end
        redis.call('ZADD', KEYS[1], 'XX', ARGV[3], ARGV[1])
        return 1
        """;

    /// <summary>
    /// At most one of these two is set: ConnectAsync clears both through DisconnectAsync before
    /// setting one. Which one is set picks the code path of most methods.
    /// </summary>
    ConnectionMultiplexer? _multiplexer;
    MemcachedClient? _memcached;

    /// <summary>
    /// Set as CacheValue.NotEditable when a value or any shown cell isn't valid UTF-8.
    /// </summary>
    internal const string BinaryNotEditable =
        "It holds binary data, shown here as it can be rather than as it is, so it's changed in a command window.";

    /// <summary>
    /// ExecuteAsync returns this, prefixed with "(error) ", for Memcached sessions instead of
    /// sending anything.
    /// </summary>
    internal const string MemcachedCommandsUnsupported =
        "Command windows are for Redis and Valkey: Memcached's store commands send their data on a line of their own. Use Cache Key, or telnet/nc to the server.";

    // A connection set read-only refuses every change.
    void EnsureChangesAllowed()
    {
        // Connection has a public setter, so this reads the connection as it is at each call.
        // Turning ReadOnly off takes effect on the next change.
        if (Connection.ReadOnly)
            throw new InvalidOperationException(Connection.ServerName + " is read-only. Allow changes in Edit Connection… to change it.");
    }

    // --- Changing a value ---------------------------------------------------

    public async Task<bool> SetStringAsync(int database, string key, string value, string expected)
    {
        EnsureChangesAllowed();
        // Memcached takes a get-then-cas path, because it has no conditional transaction.
        if (_memcached is { } memcached)
            return await MemcachedSetAsync(memcached, key, value, expected);
        var transaction = Database(database).CreateTransaction();
        // If the key is missing or its value no longer equals expected, the transaction isn't run
        // and ExecuteAsync returns false.
        transaction.AddCondition(Condition.StringEqual(key, expected));
        // Not awaited: a call queued in a transaction completes only once ExecuteAsync runs it.
        // keepTtl leaves the key's existing expiry in place.
        transaction.StringSetAsync(key, value, expiry: null, keepTtl: true);
        return await transaction.ExecuteAsync();
    }

    public async Task<bool> SetHashFieldAsync(int database, string key, string field, string value, string? expected)
    {
        EnsureChangesAllowed();
        var transaction = Database(database).CreateTransaction();
        // Without the KeyExists condition, a hash deleted elsewhere would be recreated with just
        // this field.
        transaction.AddCondition(Condition.KeyExists(key));
        // A null expected means the field must still be absent, so adding a new field can't
        // overwrite one someone else just added.
        transaction.AddCondition(expected is null ? Condition.HashNotExists(key, field) : Condition.HashEqual(key, field, expected));
        transaction.HashSetAsync(key, field, value);
        return await transaction.ExecuteAsync();
    }

    public Task<bool> RemoveHashFieldAsync(int database, string key, string field)
    {
        EnsureChangesAllowed();
        // Returns false when the field was already gone.
        return Database(database).HashDeleteAsync(key, field);
    }

    public async Task<bool> SetListItemAsync(int database, string key, long index, string value, string expected)
    {
        EnsureChangesAllowed();
        // The index, expected value and new value bind to ARGV[1..3] of SetListItemScript in that
        // order.
        var result = await Database(database).ScriptEvaluateAsync(
            SetListItemScript, [key], [index, expected, value]);
        return (long)result == 1;
    }

    public async Task<bool> RemoveListItemAsync(int database, string key, long index, string expected)
    {
        EnsureChangesAllowed();
        // A fresh GUID in "N" format, 32 hex digits, gives each call its own marker for
        // RemoveListItemScript to LREM.
        var removed = $"__tordatia_removed_{Guid.NewGuid():N}";
        var result = await Database(database).ScriptEvaluateAsync(
            RemoveListItemScript, [key], [index, expected, removed]);
        return (long)result == 1;
    }

    public async Task<bool> AppendListItemAsync(int database, string key, string value)
    {
        EnsureChangesAllowed();
        // When.Exists sends RPUSHX, which answers 0 for a missing key instead of creating a list.
        // Otherwise it answers the new length, which is at least 1.
        return await Database(database).ListRightPushAsync(key, value, When.Exists) > 0;
    }

    public async Task<bool> AddSetMemberAsync(int database, string key, string member)
    {
        EnsureChangesAllowed();
        var transaction = Database(database).CreateTransaction();
        transaction.AddCondition(Condition.KeyExists(key));
        // Adding a member that's already present fails the condition and returns false, instead of
        // silently succeeding.
        transaction.AddCondition(Condition.SetNotContains(key, member));
        transaction.SetAddAsync(key, member);
        return await transaction.ExecuteAsync();
    }

    public Task<bool> RemoveSetMemberAsync(int database, string key, string member)
    {
        EnsureChangesAllowed();
        return Database(database).SetRemoveAsync(key, member);
    }

    public async Task<bool> AddSortedSetMemberAsync(int database, string key, string member, double score)
    {
        EnsureChangesAllowed();
        var transaction = Database(database).CreateTransaction();
        transaction.AddCondition(Condition.KeyExists(key));
        // An existing member fails the condition; its score is changed through SetScoreAsync
        // instead.
        transaction.AddCondition(Condition.SortedSetNotContains(key, member));
        transaction.SortedSetAddAsync(key, member, score);
        return await transaction.ExecuteAsync();
    }

    public async Task<bool> SetScoreAsync(int database, string key, string member, double score, double expected)
    {
        EnsureChangesAllowed();
        var result = await Database(database).ScriptEvaluateAsync(
            SetScoreScript, [key], [member, expected.ToString("R", CultureInfo.InvariantCulture),
                score.ToString("R", CultureInfo.InvariantCulture)]);
        return (long)result == 1;
    }

    public Task<bool> RemoveSortedSetMemberAsync(int database, string key, string member)
    {
        EnsureChangesAllowed();
        return Database(database).SortedSetRemoveAsync(key, member);
    }

    public async Task<string?> AddStreamEntryAsync(int database, string key, IReadOnlyList<(string Field, string Value)> fields)
    {
        EnsureChangesAllowed();
        // XADD needs at least one field-value pair, so an empty list is refused here before it
        // reaches the server.
        if (fields.Count == 0)
            throw new ArgumentException("An entry needs a field.", nameof(fields));
        // NOMKSTREAM keeps XADD from creating a stream whose key is gone: it answers nil instead,
        // returned as null. "*" has the server choose the ID. For fields (a,1),(b,2) the command
        // is XADD key NOMKSTREAM * a 1 b 2.
        var command = new List<object> { key, "NOMKSTREAM", "*" };
        command.AddRange(fields.SelectMany(f => new object[] { f.Field, f.Value }));
        var result = await Database(database).ExecuteAsync("XADD", [.. command]);
        // On success the result is the new entry's ID.
        return result.IsNull ? null : result.ToString();
    }

    public async Task<bool> RemoveStreamEntryAsync(int database, string key, string id)
    {
        EnsureChangesAllowed();
        // XDEL answers how many entries it removed, so 0 means the ID wasn't there.
        return await Database(database).StreamDeleteAsync(key, [id]) > 0;
    }

    /// <remarks>Memcached's <c>touch</c> takes a 30-day limit onto it, so a longer one is sent as
    /// the absolute moment it comes to, and <c>null</c>, for having none at all, as <c>0</c>.</remarks>
    public Task<bool> SetExpiryAsync(int database, string key, TimeSpan? timeToLive)
    {
        EnsureChangesAllowed();
        if (_memcached is { } memcached)
            return memcached.TouchAsync(key, MemcachedExpiry(timeToLive));
        var db = Database(database);
        return timeToLive is { } ttl
            ? db.KeyExpireAsync(key, ttl)
            // PERSIST answers false for a key that had no expiry as well as for a missing one.
            : PersistAsync(db, key);
    }

    static async Task<bool> PersistAsync(IDatabase db, string key)
    {
        var persisted = await db.KeyPersistAsync(key);
        // KeyPersist alone can't tell a key with no expiry from a missing one, so a false result
        // is followed by an existence check. True means the key exists and has no expiry now.
        return persisted || await db.KeyExistsAsync(key);
    }

    public Task<bool> RenameAsync(int database, string key, string name)
    {
        EnsureChangesAllowed();
        // Checked before Database, which would otherwise throw a less specific message through
        // Multiplexer.
        if (IsMemcached)
            throw new InvalidOperationException("Memcached can't rename a key, and moving its value by hand wouldn't be safe from other changes.");
        // When.NotExists sends RENAMENX, which returns false instead of overwriting a key that
        // already has the new name.
        return Database(database).KeyRenameAsync(key, name, When.NotExists);
    }

    public async Task<bool> CreateAsync(int database, string key, NewKey value)
    {
        EnsureChangesAllowed();
        if (_memcached is { } memcached)
        {
            // Memcached has no structures, so only a string NewKey is accepted; anything else
            // throws.
            return value is NewKey.String s
                ? await memcached.AddAsync(key, Encoding.UTF8.GetBytes(s.Value))
                : throw new InvalidOperationException("Memcached's values are strings.");
        }
        var transaction = Database(database).CreateTransaction();
        // If the key appeared in the meantime, nothing is written and the method returns false.
        // Each new key starts with the single element the NewKey case carries.
        transaction.AddCondition(Condition.KeyNotExists(key));
        switch (value)
        {
            case NewKey.String s:
                transaction.StringSetAsync(key, s.Value);
                break;
            case NewKey.Hash h:
                transaction.HashSetAsync(key, h.Field, h.Value);
                break;
            case NewKey.List l:
                transaction.ListRightPushAsync(key, l.Item);
                break;
            case NewKey.Set s:
                transaction.SetAddAsync(key, s.Member);
                break;
            case NewKey.SortedSet s:
                transaction.SortedSetAddAsync(key, s.Member, s.Score);
                break;
            case NewKey.Stream s:
                // The stream's first entry gets a server-chosen ID, as StreamAddAsync does by
                // default.
                transaction.StreamAddAsync(key, [.. s.Fields.Select(f => new NameValueEntry(f.Field, f.Value))]);
                break;
            default:
                // A NewKey subtype with no case here is rejected before the transaction runs.
                throw new ArgumentOutOfRangeException(nameof(value));
        }
        return await transaction.ExecuteAsync();
    }

    public CacheSession(CacheConnection connection)
    {
        Connection = connection;
    }

    public CacheConnection Connection { get; set; }
    public string? Password { get; set; }
    public string? ServerVersion { get; private set; }
    /// <summary>
    /// ServerVersion is set only after the connection answered a version query, so a connect that
    /// failed halfway reads as disconnected.
    /// </summary>
    public bool IsConnected => (_memcached is not null || _multiplexer is { IsConnected: true }) && ServerVersion is not null;
    public bool IsMemcached => Connection.Kind is CacheServerKind.Memcached;
    /// <summary>Whether the connected service is a cluster, its addresses known now.</summary>
    public bool IsCluster { get; private set; }
    /// <summary>The connected deployment's shape, named, when it isn't a single server.</summary>
    public string? Shape => !IsConnected ? null
        : !IsCluster ? Connection.Kind is CacheServerKind.Sentinel
            ? "Sentinel: " + Connection.ServiceName
            : null
        : $"cluster of {Primaries().Count}";

    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        // Reconnecting first drops any previous connection of either kind and clears
        // ServerVersion.
        await DisconnectAsync();
        if (IsMemcached)
        {
            await ConnectMemcachedAsync(cancellationToken);
            return;
        }
        // AbortOnConnectFail makes ConnectAsync throw when no endpoint can be reached within the
        // 8000 ms ConnectTimeout, instead of returning a multiplexer that keeps retrying.
        var options = new ConfigurationOptions
        {
            User = string.IsNullOrWhiteSpace(Connection.User) ? null : Connection.User,
            Password = string.IsNullOrEmpty(Password) ? null : Password,
            Ssl = Connection.UseTls,
            AbortOnConnectFail = true,
            ConnectTimeout = 8000,
            // Flushing a database is refused without this.
            AllowAdmin = true,
        };
        // So the server can see whose connection it is.
        options.ClientName = "TordaTiaStudio";
        // Every configured endpoint is added. For Sentinel these are the sentinels, and
        // ServiceName picks the monitored primary.
        foreach (var (host, port) in Connection.Endpoints)
            options.EndPoints.Add(host, port);
        if (Connection.Kind is CacheServerKind.Sentinel)
            options.ServiceName = Connection.ServiceName;
        // WaitAsync stops waiting when the token is cancelled.
        var multiplexer = await ConnectionMultiplexer.ConnectAsync(options).WaitAsync(cancellationToken);
        try
        {
            // A cluster's nodes say so; asking for a cluster and finding a single server refuses.
            var isCluster = multiplexer.GetServers().Any(s => s.ServerType == ServerType.Cluster);
            // This throw, like any failure below, lands in the catch, which disposes the new
            // multiplexer before rethrowing.
            if (Connection.Kind is CacheServerKind.Cluster && !isCluster)
                throw new InvalidOperationException(
                    Connection.ServerName + " isn't a cluster's node (cluster-enabled is off). Connect to it as a server.");
            // The version comes from the first primary in Primaries' fixed ordinal order.
            var server = Primaries(multiplexer)[0];
            var backings = await server.InfoAsync("server");
            ServerVersion = Describe(backings.SelectMany(g => g)
                .ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase));
            // The session's state is set only after every step has succeeded, so a failed connect
            // leaves it disconnected, as DisconnectAsync left it.
            IsCluster = isCluster;
            _multiplexer = multiplexer;
        }
        catch { await multiplexer.DisposeAsync(); throw; }
    }

    /// <summary>Names the server from what its <c>server</c> section says it is.</summary>
    internal static string Describe(IReadOnlyDictionary<string, string> server) =>
        server.TryGetValue("server_name", out var backing) && backing.Equals("valkey", StringComparison.OrdinalIgnoreCase)
            ? "Valkey " + (server.GetValueOrDefault("valkey_version") ?? server.GetValueOrDefault("redis_version"))
            : "Redis " + server.GetValueOrDefault("redis_version");

    public async Task DisconnectAsync()
    {
        // Cleared first, so IsConnected is false as soon as disconnecting starts.
        ServerVersion = null;
        if (_memcached is { } memcached)
        {
            // The field is cleared before the await, so nothing reads a client that is being
            // disposed.
            _memcached = null;
            await memcached.DisposeAsync();
        }
        if (_multiplexer is not { } multiplexer) return;
        _multiplexer = null;
        await multiplexer.DisposeAsync();
    }

    /// <summary>
    /// Disposing is just disconnecting; a disconnected session can still call ConnectAsync again.
    /// </summary>
    public ValueTask DisposeAsync() => new(DisconnectAsync());
    /// <summary>
    /// Every Redis-only member reaches the multiplexer through here, through Database, Primaries or
    /// Server, so all of them throw the same way for Memcached or when disconnected.
    /// </summary>
    ConnectionMultiplexer Multiplexer => _multiplexer ?? throw new InvalidOperationException(
        IsMemcached ? Connection.ServerName + " is Memcached's, which doesn't have that."
        : Connection.ServerName + " isn't connected.");

    /// <remarks>The connected servers that are neither replicas nor sentinels.</remarks>
    static IReadOnlyList<IServer> Primaries(ConnectionMultiplexer multiplexer)
    {
        // Ordinal ordering of EndPoint text doesn't depend on culture or on the order GetServers
        // returns, so Server() picks the same node for the same set of connected primaries.
        IServer[] primaries = [.. multiplexer.GetServers()
            .Where(s => s.IsConnected && !s.IsReplica && s.ServerType is not ServerType.Sentinel)
            // Ordered by address, ordinally, so the first is the same one each time.
            .OrderBy(s => s.EndPoint.ToString(), StringComparer.Ordinal)];
        // Also covers a cluster or Sentinel setup whose primaries have all dropped: callers get
        // this message rather than an index error.
        if (primaries.Length == 0)
            throw new InvalidOperationException("No primary is connected.");
        return primaries;
    }

    public IReadOnlyList<IServer> Primaries() => Primaries(Multiplexer);

    /// <remarks>Whatever this session asks of a <em>single</em> server goes to the first primary.</remarks>
    public IServer Server() => Primaries()[0];

    /// <summary>
    /// Throws through Multiplexer when the session is Memcached or disconnected.
    /// </summary>
    public IDatabase Database(int index) => Multiplexer.GetDatabase(index);

    // --- Reading --------------------------------------------------------

    /// <remarks>A cluster's nodes each have their own memory and their own counters, so every one
    /// of them is asked, and in a cluster each section is named for its node.</remarks>
    public async Task<IReadOnlyList<(string Section, string Property, string Value)>> InfoAsync()
    {
        // Memcached has one flat stats list, returned under a single section.
        if (_memcached is { } memcached)
            return await MemcachedInfoAsync(memcached);
        var all = new List<(string, string, string)>();
        foreach (var server in this.Primaries())
        {
            var sections = await server.InfoAsync();
            // In a cluster each section is prefixed with its node's endpoint, e.g. "node ·
            // Memory", so the same section from different nodes stays apart.
            var node = IsCluster ? $"{server.EndPoint} · " : "";
            all.AddRange(sections.SelectMany(g =>
                g.Select(p => (node + g.Key, p.Key, p.Value))));
        }
        return all;
    }

    public async Task<IReadOnlyList<(int Index, long Keys)>> DatabasesAsync()
    {
        if (_memcached is { } memcached)
        {
            // Memcached has no numbered databases, so it reports one database, 0, holding its
            // curr_items count.
            var keys = await MemcachedItemCountAsync(memcached);
            return [(0, keys)];
        }
        var keyspace = new Dictionary<int, long>();
        foreach (var server in this.Primaries())
        {
            var sections = await server.InfoAsync("keyspace");
            // Keyspace lines look like db0 with "keys=12,expires=3,avg_ttl=0", giving (0, 12). A
            // property that isn't a dbN name parses to -1 and is dropped. Two nodes reporting db0
            // with 5 and 7 keys give 12.
            foreach (var (index, keys) in sections.SelectMany(g => g)
                .Select(p => (Db: ParseDatabase(p.Key), Keys: ParseKeys(p.Value)))
                // A database with no keys is simply not reported. Addition across nodes is the
                // point, not keeping the larger report.
                .Where(d => d.Db >= 0))
                keyspace[index] = keyspace.GetValueOrDefault(index) + keys;
        }
        // Always offered, even when empty.
        keyspace.TryAdd(0, 0);
        // Databases are listed by ascending index.
        List<(int, long)> shown = [];
        shown.AddRange(keyspace.OrderBy(d => d.Key).Select(d => (d.Key, d.Value)));
        return shown;
    }

    /// <summary>
    /// "db3" gives 3. "db", "dbx" and "db-1" give -1, because NumberStyles.None allows no sign or
    /// whitespace.
    /// </summary>
    internal static int ParseDatabase(string name) =>
        name.StartsWith("db", StringComparison.OrdinalIgnoreCase)
        && int.TryParse(name.AsSpan(2), NumberStyles.None, CultureInfo.InvariantCulture, out var index)
            ? index : -1;

    /// <summary>
    /// Finds the first comma-separated pair named exactly "keys": "keys=12,expires=3" gives 12. A
    /// missing or unparsable count gives 0.
    /// </summary>
    internal static long ParseKeys(string value) =>
        value.Split(',').Select(p => p.Split('=', 2)).FirstOrDefault(p => p is [var key, _] && key == "keys") is [_, var count]
        && long.TryParse(count, NumberStyles.None, CultureInfo.InvariantCulture, out var keys)
            ? keys : 0;

    /// <remarks>Each node is scanned in turn until <paramref name="limit"/> keys are found; a
    /// <c>true</c> here means there were more matches than show.</remarks>
    public async Task<(IReadOnlyList<string> Keys, bool Truncated)> ScanAsync(int database, string pattern, int limit, CancellationToken cancellationToken)
    {
        if (_memcached is { } memcached)
            return await memcached.KeysAsync(pattern, limit, cancellationToken);
        List<string> all = [];
        foreach (var server in this.Primaries())
        {
            // A blank pattern matches every key. 500 is the page size per round trip, not a limit
            // on results.
            await foreach (var key in server.KeysAsync(database, string.IsNullOrWhiteSpace(pattern) ? "*" : pattern, 500)
                .WithCancellation(cancellationToken))
            {
                // Checked before adding, so Truncated is true only when a key beyond the limit
                // exists. With limit 2, three keys return two and true, while exactly two keys
                // return two and false.
                if (all.Count == limit)
                    return (all, true);
                all.Add(key.ToString());
            }
        }
        return (all, false);
    }

    public async Task<CacheValue> ReadAsync(int database, string key, int limit)
    {
        if (_memcached is { } memcached)
            return await MemcachedReadAsync(memcached, key);
        // The type and TTL are read in two separate calls before the value.
        var db = Database(database);
        var type = await db.KeyTypeAsync(key);
        var ttl = await db.KeyTimeToLiveAsync(key);
        var binary = false;

        // Takes at most limit rows. The rows are enumerated, which runs Cell and sets binary,
        // before NotEditable is read from binary.
        CacheValue done(string kind, long length, IReadOnlyList<string> columns, IEnumerable<string[]> rows, string? text = null)
        {
            string[][] shown = [.. rows.Take(limit)];
            return new CacheValue(key, kind, ttl, length, columns, shown, text)
            {
                NotEditable = binary ? BinaryNotEditable : null,
            };
        }

        // Any one non-UTF-8 cell marks the whole value not editable. The cell text itself is still
        // ToString's.
        string Cell(RedisValue value)
        {
            binary |= !IsText(value);
            return value.ToString();
        }

        switch (type)
        {
        case RedisType.None:
            // A missing key has no TTL and no rows.
            return new CacheValue(key, "none", null, 0, [], [], "The key doesn't exist (any more).");
        case RedisType.String:
        {
            var value = await db.StringGetAsync(key);
            // A null string value becomes zero bytes, which counts as text.
            var bytes = value.IsNull ? [] : (byte[])value!;
            binary = !IsText(bytes);
            // Text returns the decoded string, or a hex dump when the bytes aren't valid UTF-8.
            return done("string", bytes.Length, [], [], Text(bytes));
        }
        case RedisType.Hash:
        {
            // The length is the hash's full size, while the rows stop at limit.
            var length = await db.HashLengthAsync(key);
            return done("hash", length,
                ["Field", "Value"], db.HashScan(key, pageSize: 500).Take(limit).Select(e => (string[])[Cell(e.Name), Cell(e.Value)]));
        }
        case RedisType.List:
        {
            var length = await db.ListLengthAsync(key);
            // The range is inclusive, so limit 100 asks for indices 0 to 99, and each row's
            // position equals its list index.
            var items = await db.ListRangeAsync(key, 0, limit - 1);
            return done("list", length,
                ["Index", "Value"], items.Select((value, i) => (string[])[i.ToString(CultureInfo.InvariantCulture), Cell(value)]));
        }
        case RedisType.Set:
        {
            var length = await db.SetLengthAsync(key);
            return done("set", length,
                ["Member"], db.SetScan(key, pageSize: 500).Take(limit).Select(m => (string[])[Cell(m)]));
        }
        case RedisType.SortedSet:
        {
            var length = await db.SortedSetLengthAsync(key);
            // Members come in rank order, lowest score first.
            var items = await db.SortedSetRangeByRankWithScoresAsync(key, 0, limit - 1);
            return done("zset", length,
                ["Member", "Score"], items.Select(e => (string[])[Cell(e.Element), e.Score.ToString("R", CultureInfo.InvariantCulture)]));
        }
        case RedisType.Stream:
        {
            var length = await db.StreamLengthAsync(key);
            // Entries are the first limit from the start of the stream. Each row's fields show as
            // name=value pairs separated by two spaces.
            var entries = await db.StreamRangeAsync(key, count: limit);
            return done("stream", length,
                ["ID", "Fields"],
                entries.Select(e => (string[])[e.Id.ToString(), string.Join("  ", e.Values.Select(v => Cell(v.Name) + "=" + Cell(v.Value)))]));
        }
        // Such a key is still listed with its TTL, but with no length or rows.
        default:
            // Any other type is named, lower-cased, and left to a command window.
            return new CacheValue(key, type.ToString().ToLowerInvariant(), ttl, 0, [], [],
                $"Values of type {type} aren't shown here; read it in a command window.") { NotEditable = $"Values of type {type} are changed in a command window." };
        }
    }

    /// <remarks>StackExchange.Redis turns invalid UTF-8 bytes into <c>U+FFFD</c> without a word, so
    /// decoding is how binary is <em>found</em>, not just let through. A null value counts as text.</remarks>
    internal static bool IsText(RedisValue value) => value.IsNull || IsText((byte[])value);

    static bool IsText(byte[] bytes)
    {
        try
        {
            // throwOnInvalidBytes is true, so any invalid sequence throws instead of being
            // replaced. The first argument only affects the byte-order mark on encoding.
            new UTF8Encoding(false, true).GetCharCount(bytes);
            return true;
        }
        catch (DecoderFallbackException)
        {
            return false;
        }
    }

    internal static string Text(byte[] bytes)
    {
        try
        {
            // The same strict decoder: valid UTF-8 is returned as text.
            return new UTF8Encoding(false, true).GetString(bytes);
        }
        catch (DecoderFallbackException)
        {
            // For binary data the header is followed by up to 65536 bytes, 16 per line, each line
            // starting with its offset in eight hex digits. For 20 bytes that makes two lines, at
            // 00000000 and 00000010, the second holding 4 bytes.
            StringBuilder text = new($"(binary, {bytes.Length} bytes)\n");
            for (var at = 0; at < Math.Min(bytes.Length, 65536); at += 16)
            {
                var line = bytes.AsSpan(at, Math.Min(16, bytes.Length - at));
                text.Append(at.ToString("x8", CultureInfo.InvariantCulture)).Append("  ")
                    .AppendJoin(' ', line.ToArray().Select(b => b.ToString("x2", CultureInfo.InvariantCulture))).Append('\n');
            }
            return text.ToString();
        }
    }

    public async Task<string> ExecuteAsync(int database, IReadOnlyList<string> command)
    {
        // Memcached gets an explanation back, not an exception.
        if (IsMemcached)
            return "(error) " + MemcachedCommandsUnsupported;
        // A read-only connection refuses a command that changes data, the server asked for its flags first.
        if (Connection.ReadOnly && RedisCommands.ChangesData(command, await FlagsAsync(command)))
            return $"(refused) {command[0].ToUpperInvariant()} changes data, and {Connection.ServerName} is read-only. Allow changes in Edit Connection… to run it.";
        try
        {
            // Server errors come back as "(error)" text below; other exceptions, such as a lost
            // connection, reach the caller.
            var result = await Database(database).ExecuteAsync(command[0], [.. command.Skip(1).Select(a => (object)a)]);
            return RedisCommands.Format(result);
        }
        catch (RedisServerException error)
        {
            return "(error) " + error.Message;
        }
    }

    /// <remarks>The flags of a two-word command are asked for first — <c>CONFIG GET</c> changes nothing
    /// while <c>CONFIG RESETSTAT</c> does — then those of its first word; nothing known is no flags.</remarks>
    async Task<IReadOnlyList<string>> FlagsAsync(IReadOnlyList<string> command)
    {
        // COMMAND INFO names a subcommand as "config|resetstat", for example. When that lookup
        // finds nothing, the first word's flags are used.
        var by = command.Count > 1 ? await CommandFlagsAsync(command[0] + "|" + command[1]) : null;
        return by ?? await CommandFlagsAsync(command[0]) ?? [];
    }

    async Task<IReadOnlyList<string>?> CommandFlagsAsync(string name)
    {
        try
        {
            // COMMAND INFO answers one entry per name, null for a name it doesn't know. The
            // entry's third element is its flag list, lowercased here.
            var info = await Server().ExecuteAsync("COMMAND", "INFO", name);
            if (info.Resp2Type == ResultType.Array && info.Length > 0 && info[0] is { IsNull: false, Length: > 2 } entry)
            {
                List<string> flags = [];
                flags.AddRange(((RedisResult[])entry[2]!).Select(f => f.ToString().ToLowerInvariant()));
                return flags;
            }
        }
        // No COMMAND support, or a name it doesn't know, comes back as not knowing.
        catch (RedisServerException) { }
        return null;
    }

    public Task<bool> DeleteAsync(int database, string key)
    {
        EnsureChangesAllowed();
        // Memcached and Redis both answer whether a key was deleted.
        return _memcached is { } memcached ? memcached.DeleteAsync(key) : Database(database).KeyDeleteAsync(key);
    }

    public async Task FlushAsync(int database)
    {
        // The read-only check comes first, so a read-only connection never reaches the flush.
        EnsureChangesAllowed();
        if (_memcached is { } memcached)
        {
            // Everything on the server, gone.
            await memcached.FlushAllAsync();
            return;
        }
        // Each node's own database; every key of every database on every one of them would be
        // FLUSHALL, which this doesn't do.
        foreach (var server in this.Primaries())
            await server.FlushDatabaseAsync(database);
    }

    // --- Memcached ---------------------------------------------------------

    async Task ConnectMemcachedAsync(CancellationToken cancellationToken)
    {
        // Memcached uses Connection's Host and Port rather than the Endpoints list. A blank user
        // becomes null; the password is passed as set.
        var client = await MemcachedClient.ConnectAsync(
            Connection.Host, Connection.Port, Connection.UseTls,
            string.IsNullOrWhiteSpace(Connection.User) ? null : Connection.User, Password, cancellationToken);
        try
        {
            // The version query shows the server is answering. If it fails, the client is disposed
            // and _memcached stays unset.
            ServerVersion = "Memcached " + await client.VersionAsync(cancellationToken);
            _memcached = client;
        }
        catch { await client.DisposeAsync(); throw; }
    }

    static async Task<IReadOnlyList<(string Section, string Property, string Value)>> MemcachedInfoAsync(MemcachedClient memcached)
    {
        var stats = await memcached.StatsAsync();
        List<(string, string, string)> all = [];
        all.AddRange(stats.Select(s => ("Stats", s.Name, s.Value)));
        return all;
    }

    static async Task<long> MemcachedItemCountAsync(MemcachedClient memcached)
    {
        // An unparsable count reads as 0 keys.
        var curr = (await memcached.StatsAsync()).FirstOrDefault(s => s.Name == "curr_items").Value;
        return long.TryParse(curr, NumberStyles.None, CultureInfo.InvariantCulture, out var count) ? count : 0;
    }

    static async Task<CacheValue> MemcachedReadAsync(MemcachedClient memcached, string key)
    {
        // Returns null for a missing key.
        var item = await memcached.GetAsync(key);
        if (item is null)
            return new CacheValue(key, "none", null, 0, [], [], "The key doesn't exist (any more).");
        // The length counts bytes, not characters.
        var length = item.Value.Length;
        return new CacheValue(key, "string", item.TimeToLive, length, [], [], Text(item.Value))
        {
            NotEditable = IsText(item.Value) ? null : BinaryNotEditable,
        };
    }

    static async Task<bool> MemcachedSetAsync(MemcachedClient memcached, string key, string value, string expected)
    {
        // Compare-and-set: a missing item, a binary one, or text that no longer equals expected
        // fails at once. Otherwise the item's CAS token makes the store fail if the value changes
        // between get and cas. The item's flags and remaining TTL are sent back, so only the value
        // changes.
        var item = await memcached.GetAsync(key);
        if (item is null || !IsText(item.Value) || Encoding.UTF8.GetString(item.Value) != expected)
            return false;
        return await memcached.CasAsync(key, Encoding.UTF8.GetBytes(value), item.Cas,
            MemcachedExpiry(item.TimeToLive), item.Flags);
    }

    /// <summary>
    /// How MemcachedExpiry converts a TTL: null gives 0, meaning no expiry. 90 seconds gives 90,
    /// and 0.2 seconds rounds up to 1, never 0, which would mean no expiry. 40 days is past this
    /// limit, so it is sent as the Unix time of now plus 40 days.
    /// </summary>
    static readonly TimeSpan RelativeExpiryLimit = TimeSpan.FromDays(30);

    /// <summary>A memcached expiry's own word — relative <c>touch</c>-style seconds up to 30 days,
    /// Unix's own moment beyond that, and <c>0</c> for none at all.</summary>
    internal static long MemcachedExpiry(TimeSpan? timeToLive, DateTimeOffset? now = null) =>
        timeToLive is not { } ttl ? 0
        : ttl <= RelativeExpiryLimit ? Math.Max(1, (long)Math.Ceiling(ttl.TotalSeconds))
        : (now ?? DateTimeOffset.UtcNow).Add(ttl).ToUnixTimeSeconds();
}
