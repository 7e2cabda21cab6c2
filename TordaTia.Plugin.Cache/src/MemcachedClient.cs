using System.Globalization;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace TordaTia.Plugin.Cache;

/// <summary>
/// A small client for Memcached's text protocol, over plain Sockets and SslStream: connection,
/// optional SASL login, and reads of reply lines and of values as raw bytes.
/// One request runs at a time.
/// </summary>
internal sealed class MemcachedClient : IAsyncDisposable
{
    public const int MaxKeyLength = 250;
    private readonly TcpClient _tcp;
    private readonly Stream _stream;
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Bytes from _start to _end have been received but not yet consumed. They may already belong
    /// to the next line or data block.
    /// </summary>
    private readonly byte[] _buffer = new byte[64 * 1024];
    private int _start;
    private int _end;

    private MemcachedClient(TcpClient tcp, Stream stream)
    {
        _tcp = tcp;
        _stream = stream;
    }

    public static async Task<MemcachedClient> ConnectAsync(
        string host, int port, bool tls, string? user, string? password, CancellationToken cancellationToken)
    {
        var tcp = new TcpClient { NoDelay = true };
        try
        {
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                // The 8-second limit applies only to opening the socket. The TLS handshake and the
                // login are bounded by the caller's token alone.
                timeout.CancelAfter(TimeSpan.FromSeconds(8));
                await tcp.ConnectAsync(host, port, timeout.Token);
            }
            Stream stream = tcp.GetStream();
            if (tls)
            {
                var ssl = new SslStream(stream, leaveInnerStreamOpen: false);
                await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = host }, cancellationToken);
                stream = ssl;
            }
            var client = new MemcachedClient(tcp, stream);
            if (!string.IsNullOrEmpty(user))
                await client.SignInAsync(user, password ?? "", cancellationToken);
            return client;
        }
        catch
        {
            // Any failure, including a refused login, disposes the socket before rethrowing, so no
            // half-open connection is left behind.
            tcp.Dispose();
            throw;
        }
    }

    // Plain-text SASL: set _ with the user name and password, joined by a space, as the value.
    private async Task SignInAsync(string user, string password, CancellationToken cancellationToken)
    {
        // The server splits the value at a space into user name and password, so a space in either
        // would move that split.
        if (user.Contains(' ') || password.Contains(' '))
            throw new MemcachedException("Memcached's user names and passwords can't have spaces.");
        // This login must succeed before the client is returned, since the server refuses other
        // commands until it does.
        string answer = await StoreAsync("set", "_", flags: 0, expiry: 0,
            Encoding.UTF8.GetBytes(user + " " + password), cas: null, cancellationToken);
        if (answer != "STORED")
            throw new MemcachedException(answer.StartsWith("CLIENT_ERROR", StringComparison.Ordinal)
                ? "The user name or password was refused (" + answer + ")."
                : answer);
    }

    public async ValueTask DisposeAsync()
    {
        // The stream is disposed first, then the socket, and the gate last.
        await _stream.DisposeAsync();
        _tcp.Dispose();
        _gate.Dispose();
    }

    /// <summary>The server's version, as reported, without the VERSION prefix.</summary>
    public async Task<string> VersionAsync(CancellationToken cancellationToken = default)
    {
        string reply = await RequestLineAsync("version", cancellationToken);
        const string prefix = "VERSION ";
        if (!reply.StartsWith(prefix, StringComparison.Ordinal))
            throw Error(reply);
        return reply[prefix.Length..];
    }

    /// <summary>The server's statistics, in the order the server reports them; group names such
    /// as "slabs" or "items" switch the other sets.</summary>
    public Task<IReadOnlyList<(string Name, string Value)>> StatsAsync(string? group = null, CancellationToken cancellationToken = default)
    {
        return Locked(async () =>
        {
            await SendAsync(group is null ? "stats" : "stats " + group, data: null, cancellationToken);
            var stats = new List<(string, string)>();
            while (true)
            {
                string line = await ReadLineAsync(cancellationToken);
                if (line == "END")
                    return (IReadOnlyList<(string, string)>)stats;
                if (!line.StartsWith("STAT ", StringComparison.Ordinal))
                    throw Error(line);
                // Split into at most three parts so a value containing spaces stays whole. For
                // example, "STAT curr_items 42" gives ("curr_items", "42"); a stat with no value
                // gives "".
                string[] parts = line.Split(' ', 3);
                stats.Add((parts[1], parts.Length > 2 ? parts[2] : ""));
            }
        }, cancellationToken);
    }

    /// <summary>The value stored under the key, with what was requested about it, or null if
    /// nothing is stored there.</summary>
    public Task<MemcachedItem?> GetAsync(string key, CancellationToken cancellationToken = default)
    {
        return Locked(async () =>
        {
            // Meta get asks for the value (v), remaining lifetime (t), cas stamp (c) and flags
            // (f). A miss answers "EN"; a hit answers "VA <length> <flags>" followed by the data
            // block.
            await SendAsync("mg " + CheckKey(key) + " v t c f", data: null, cancellationToken);
            string header = await ReadLineAsync(cancellationToken);
            if (header == "EN")
                return default;
            if (!header.StartsWith("VA ", StringComparison.Ordinal))
                throw Error(header);
            string[] parts = header.Split(' ');
            int length = int.Parse(parts[1], CultureInfo.InvariantCulture);
            long? ttl = null;
            ulong cas = 0;
            uint flags = 0;
            foreach (string flag in parts.Skip(2))
                switch (flag[0])
                {
                    case 'c': cas = ulong.Parse(flag.AsSpan(1), CultureInfo.InvariantCulture); break;
                    case 'f': flags = uint.Parse(flag.AsSpan(1), CultureInfo.InvariantCulture); break;
                    case 't':
                        long seconds = long.Parse(flag.AsSpan(1), CultureInfo.InvariantCulture);
                        // A negative remaining time is kept as null, meaning no lifetime.
                        ttl = seconds < 0 ? null : seconds;
                        break;
                }
            byte[] value = await ReadDataAsync(length, cancellationToken);
            return new MemcachedItem(value, ttl is { } s ? TimeSpan.FromSeconds(s) : null, cas, flags);
        }, cancellationToken);
    }

    /// <summary>Stores the value under the key unless one is already there; whether it was
    /// stored.</summary>
    public async Task<bool> AddAsync(string key, byte[] value, long expiry = 0, uint flags = 0, CancellationToken cancellationToken = default)
        => (await StoreAsync("add", CheckKey(key), flags, expiry, value, cas: null, cancellationToken)) switch
        {
            "STORED" => true,
            "NOT_STORED" => false,
            var answer => throw Error(answer),
        };

    /// <summary>Stores the value under the key only if it hasn't been changed since the cas
    /// stamp was read — the check-and-set of Memcached, for concurrent editors; whether it was
    /// stored.</summary>
    public async Task<bool> CasAsync(string key, byte[] value, ulong cas, long expiry, uint flags, CancellationToken cancellationToken = default)
        => (await StoreAsync("cas", CheckKey(key), flags, expiry, value, cas, cancellationToken)) switch
        {
            "STORED" => true,
            "EXISTS" or "NOT_FOUND" => false,
            var answer => throw Error(answer),
        };

    /// <summary>Sets how long the stored value lasts, 0 to never expire; whether a value was
    /// there to change.</summary>
    public async Task<bool> TouchAsync(string key, long expiry, CancellationToken cancellationToken = default)
    {
        string answer = await RequestLineAsync("touch " + CheckKey(key) + " " + expiry.ToString(CultureInfo.InvariantCulture), cancellationToken);
        switch (answer)
        {
            case "TOUCHED": return true;
            case "NOT_FOUND": return false;
            default: throw Error(answer);
        }
    }

    /// <summary>Forgets the value under the key; whether one was there.</summary>
    public async Task<bool> DeleteAsync(string key, CancellationToken cancellationToken = default)
    {
        string answer = await RequestLineAsync("delete " + CheckKey(key), cancellationToken);
        switch (answer)
        {
            case "DELETED": return true;
            case "NOT_FOUND": return false;
            default: throw Error(answer);
        }
    }

    /// <summary>Forgets everything on the server, straight away.</summary>
    public async Task FlushAllAsync(CancellationToken cancellationToken = default)
    {
        string answer = await RequestLineAsync("flush_all", cancellationToken);
        if (answer != "OK")
            throw Error(answer);
    }

    /// <summary>
    /// The keys that match a glob pattern, up to the limit, in the order the server's LRU crawler
    /// lists them; whether there were more than the limit. The pattern is a whole-key glob: * for any run,
    /// ? for one character, [abc] (with a ^ to negate) for one of those, \ for the literal next
    /// character; nothing to match a prefix or a suffix, so wrap the pattern in * to get that.
    /// </summary>
    public Task<(IReadOnlyList<string> Keys, bool More)> KeysAsync(string pattern, int limit, CancellationToken cancellationToken = default)
    {
        return Locked(async () =>
        {
            Regex? match = Glob(pattern);
            await SendAsync("lru_crawler metadump all", null, cancellationToken);
            var keys = new List<string>();
            bool more = false;
            while (true)
            {
                // Once sent, the dump is read to its END even when cancelled: lines left unread
                // would be taken as the reply to the next request.
                string line = await ReadLineAsync(CancellationToken.None);
                if (line == "END")
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    return ((IReadOnlyList<string>)keys, more);
                }
                // The crawler can send OK before its dump, so OK is skipped rather than treated as
                // the end.
                if (line == "OK")
                    continue;
                if (!line.StartsWith("key=", StringComparison.Ordinal))
                    throw line.StartsWith("BUSY", StringComparison.Ordinal) ? new MemcachedException("The server's LRU crawler is busy; try again in a moment.")
                        : line.StartsWith("ERROR", StringComparison.Ordinal) || line.Contains("crawler", StringComparison.OrdinalIgnoreCase)
                            ? new MemcachedException("Keys can't be listed: the server's LRU crawler is off or too old (" + line + "). Start Memcached 1.4.31 or later with -o lru_crawler, or run lru_crawler enable.")
                            : Error(line);
                // Metadump lines look like "key=<percent-encoded key> exp=...", so the key runs
                // from after "key=" to the first space, or to the line's end.
                int space = line.IndexOf(' ');
                string key = Uri.UnescapeDataString(line.Substring(4, (space < 0 ? line.Length : space) - 4));
                if (match is not null && !match.IsMatch(key))
                    continue;
                // Once the limit is reached, further matches only set More, but the loop still
                // reads up to END. Any lines left unread would be taken as the reply to the next
                // request. With a limit of 0, no keys are kept and More is true if anything
                // matched.
                if (keys.Count == limit)
                    more = true;
                else
                    keys.Add(key);
            }
        }, cancellationToken);
    }

    internal static Regex? Glob(string pattern)
    {
        // A blank pattern or a lone "*" matches everything, so no regex is built and every key is
        // kept.
        if (string.IsNullOrWhiteSpace(pattern) || pattern.Trim() == "*")
            return null;
        // For example, "user:*" becomes "^user:.*$", so the whole key must match.
        var regex = new StringBuilder("^");
        string text = pattern.Trim();
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            switch (c)
            {
                case '*':
                    regex.Append(".*");
                    continue;
                case '?':
                    regex.Append('.');
                    continue;
                // A backslash at the very end has no next character, so it falls through and is
                // matched literally.
                case '\\' when i + 1 < text.Length:
                    regex.Append(Regex.Escape(text[++i].ToString()));
                    continue;
                case '[':
                    int close = text.IndexOf(']', i + 1);
                    // A "[" with no later "]" falls through and is matched as a literal "[".
                    if (close > i)
                    {
                        string classBody = text.Substring(i + 1, close - i - 1);
                        regex.Append('[').Append(classBody.StartsWith('^') ? "^" + Regex.Escape(classBody[1..]) : Regex.Escape(classBody)).Append(']');
                        i = close;
                        continue;
                    }
                    break;
            }
            regex.Append(Regex.Escape(c.ToString()));
        }
        // Singleline lets "." and ".*" match across newlines that a key may contain.
        return new Regex(regex.Append('$').ToString(), RegexOptions.Singleline | RegexOptions.CultureInvariant);
    }

    /// <summary>The reason a key can't be stored or fetched, or null when it's fine; separated so
    /// it can be tested. Keys are short and may carry no spaces and no control characters.</summary>
    internal static string? KeyProblem(string key)
    {
        if (key.Length == 0)
            return "A key needs a name.";
        // The limit counts UTF-8 bytes, not characters. For example, 125 two-byte characters reach
        // exactly 250.
        if (Encoding.UTF8.GetByteCount(key) > MaxKeyLength)
            return $"Memcached's keys are at most {MaxKeyLength} bytes.";
        return key.Any(c => char.IsWhiteSpace(c) || char.IsControl(c)) ? "Memcached's keys can't have spaces or control characters." : null;
    }

    /// <summary>A key once checked: the server would reject a bad one, so the problem is text the
    /// caller can show instead.</summary>
    private static string CheckKey(string key) => KeyProblem(key) is { } problem ? throw new ArgumentException(problem, nameof(key)) : key;

    /// <summary>The server's answer to a store request, as the line it sent back.</summary>
    private Task<string> StoreAsync(string command, string key, uint flags, long expiry, byte[] value, ulong? cas, CancellationToken cancellationToken)
        => Locked(async () =>
        {
            // For example, a 5-byte value with no expiry gives "set k 0 0 5". A cas store appends
            // the stamp: "cas k 0 60 5 12345".
            string line = $"{command} {key} {flags.ToString(CultureInfo.InvariantCulture)} {expiry.ToString(CultureInfo.InvariantCulture)} {value.Length.ToString(CultureInfo.InvariantCulture)}"
                + (cas is { } stamp ? " " + stamp.ToString(CultureInfo.InvariantCulture) : "");
            await SendAsync(line, value, cancellationToken);
            return await ReadLineAsync(cancellationToken);
        }, cancellationToken);

    private Task<string> RequestLineAsync(string line, CancellationToken cancellationToken)
        => Locked(async () => { await SendAsync(line, null, cancellationToken); return await ReadLineAsync(cancellationToken); }, cancellationToken);

    /// <summary>
    /// Requests share one stream and one read buffer, and replies arrive in order. Two requests
    /// running at once would read each other's replies, so each send-and-read runs under the gate.
    /// </summary>
    private async Task<T> Locked<T>(Func<Task<T>> request, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try { return await request(); }
        finally { _gate.Release(); }
    }

    private async Task SendAsync(string line, byte[]? data, CancellationToken cancellationToken)
    {
        // The command line and the data block go out in one write. The data is followed by its own
        // "\r\n", as the data block requires.
        var text = new List<byte>(Encoding.UTF8.GetBytes(line + "\r\n"));
        if (data is not null)
        {
            text.AddRange(data);
            text.AddRange("\r\n"u8.ToArray());
        }
        await _stream.WriteAsync(text.ToArray(), cancellationToken);
        await _stream.FlushAsync(cancellationToken);
    }

    private async Task<string> ReadLineAsync(CancellationToken cancellationToken)
    {
        var line = new List<byte>();
        while (true)
        {
            if (_start == _end && !await FillAsync(cancellationToken))
                throw new IOException("The Memcached server closed the connection.");
            var span = _buffer.AsSpan(_start, _end - _start);
            int newline = span.IndexOf((byte)'\n');
            if (newline >= 0)
            {
                // A line can span several fills, so pieces are collected until a newline arrives.
                // The newline is consumed but not kept.
                line.AddRange(span[..newline].ToArray());
                _start += newline + 1;
                break;
            }
            line.AddRange(span.ToArray());
            _start = _end;
        }
        // Lines end in "\r\n". Only the trailing "\r" is dropped, so a bare "\n" also ends a line.
        if (line.Count > 0 && line[^1] == (byte)'\r')
            line.RemoveAt(line.Count - 1);
        return Encoding.UTF8.GetString(line.ToArray());
    }

    /// <summary>Reads an exact run of bytes off the stream — the value a data-block line announced
    /// — then the line that follows it, demanding that it's empty.</summary>
    private async Task<byte[]> ReadDataAsync(int length, CancellationToken cancellationToken)
    {
        var data = new byte[length];
        int read = 0;
        while (read < length)
        {
            if (_start == _end && !await FillAsync(cancellationToken))
                throw new IOException("The Memcached server closed the connection.");
            // The value's bytes are copied straight out, never scanned for newlines, because a
            // value may hold any bytes, including "\r\n".
            int take = Math.Min(length - read, _end - _start);
            Array.Copy(_buffer, _start, data, read, take);
            _start += take;
            read += take;
        }
        // The "\r\n" after the data block reads back as an empty line. Anything else means the
        // announced length and the data disagree.
        string trailing = await ReadLineAsync(cancellationToken);
        if (trailing.Length != 0)
            throw new IOException("The Memcached server sent more than the value: " + trailing);
        return data;
    }

    private async Task<bool> FillAsync(CancellationToken cancellationToken)
    {
        // Only called once the buffer is drained, so moving _start back to 0 loses no unread
        // bytes. A read of 0 means the server closed the connection.
        _start = 0;
        _end = await _stream.ReadAsync(_buffer, cancellationToken);
        return _end > 0;
    }

    /// <summary>
    /// Only the two common replies are reworded. Any other reply becomes the message unchanged.
    /// </summary>
    private static MemcachedException Error(string reply) => new(reply switch
    {
        "ERROR" => "The server didn't know the command (ERROR).",
        _ when reply.StartsWith("CLIENT_ERROR unauthenticated", StringComparison.Ordinal) => "The server needs a user name and password (CLIENT_ERROR unauthenticated).",
        _ => reply,
    });
}

internal sealed record MemcachedItem(byte[] Value, TimeSpan? TimeToLive, ulong Cas, uint Flags);

internal sealed class MemcachedException(string message) : Exception(message);
