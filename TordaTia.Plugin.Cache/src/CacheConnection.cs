using System.Globalization;
using System.Text.Json.Serialization;

namespace TordaTia.Plugin.Cache;

/// <summary>
/// One saved connection, whatever server it points at: a Redis, a Sentinel or a Memcached.<br/>
/// A node is <i>host:port</i>, and more than one of them is how a cluster or a Sentinel is reached.
/// </summary>
internal sealed record CacheConnection
{
    /// <summary>
    /// Redis's usual port, and the one the switch below gives any kind it doesn't name.
    /// </summary>
    public const int DefaultPort = 6379;

    /// <summary>26379</summary>
    public const int DefaultSentinelPort = 26379;

    /// <summary>11211</summary>
    public const int DefaultMemcachedPort = 11211;

    /// <summary>
    /// Written by name, not number, so reordering the enum leaves saved files readable.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter<CacheServerKind>))]
    public CacheServerKind Kind { get; init; }

    /// <summary>Other nodes, the <i>host:port</i> ones.</summary>
    public IReadOnlyList<string> MoreNodes { get; init; } = [];

    /// <summary>The Sentinel's master's name.</summary>
    public string ServiceName { get; init; } = "";

    /// <summary>A random, stable name — the password is stored under it.</summary>
    public required string Id { get; init; }

    public required string Host { get; init; }

    public int Port { get; init; } = DefaultPort;

    /// <summary>Never a secret — the password is not in this file.</summary>
    public string User { get; init; } = "";

    public bool UsesPassword { get; init; }

    /// <summary>
    /// Remember the password in the OS credential store, or ask and forget. The secret goes
    /// there, never into <see cref="CacheConnectionStore"/>'s file.
    /// </summary>
    public bool RememberPassword { get; init; }

    public bool UseTls { get; init; }

    /// <summary>No writing, ever.</summary>
    public bool ReadOnly { get; init; } = true;

    /// <summary>The readable one, for the list of servers — a <i>host:port</i>, the port left out when it is the usual one.</summary>
    public string ServerName => Kind == CacheServerKind.Sentinel
        ? $"{ServiceName} via {Endpoint(Host, Port, DefaultSentinelPort)}"
        : Endpoint(Host, Port, UsualPort);

    /// <summary>
    /// Brackets keep an IPv6 host from reading as host:port, so ("::1", 6380) shows "[::1]:6380"
    /// and ("cache", 6379) shows "cache".
    /// </summary>
    private static string Endpoint(string host, int port, int usual) =>
        (host.Contains(':') ? $"[{host}]" : host) + (port == usual ? "" : $":{port}");

    /// <summary>Every node, the one the record names first.</summary>
    public IReadOnlyList<(string Host, int Port)> Endpoints
    {
        get
        {
            var all = new List<(string, int)> { (Host, Port) };
            // A node that doesn't parse is kept as its raw text on the usual port, not dropped.
            all.AddRange(MoreNodes.Select(n => ParseNode(n, UsualPort) is { Host: { } h, Port: var p, Problem: null }
                ? (h, p)
                : (n, UsualPort)));
            return all;
        }
    }

    public int UsualPort => UsualPortOf(Kind);

    public static int UsualPortOf(CacheServerKind kind) => kind switch
    {
        CacheServerKind.Sentinel => DefaultSentinelPort,
        CacheServerKind.Memcached => DefaultMemcachedPort,
        _ => DefaultPort,
    };

    /// <summary>A node's <i>host:port</i>, <i>host</i> alone meaning the kind's usual port.</summary>
    public static (string Host, int Port, string? Problem) ParseNode(string text, int usualPort)
    {
        var node = text.Trim();
        string host;
        string? portText = null;
        // The bracketed form is the one IPv6 needs: "[::1]:6380" gives ("::1", 6380), and "[::1]"
        // alone takes the usual port.
        if (node.StartsWith('['))
        {
            var close = node.IndexOf(']');
            if (close < 0) return (null!, 0, $"{node} has a [ with no ].");
            host = node[1..close];
            var rest = node[(close + 1)..];
            if (rest.Length > 0)
            {
                if (!rest.StartsWith(':')) return (null!, 0, $"{node} isn't host:port.");
                portText = rest[1..];
            }
        }
        else if (node.Count(c => c == ':') == 1)
        {
            // Exactly one colon means host:port; with two or more, as in a bare "::1", the whole
            // text is the host.
            host = node[..node.IndexOf(':')];
            portText = node[(node.IndexOf(':') + 1)..];
        }
        else host = node;

        if (host.Length == 0) return (null!, 0, "A node needs a host name or address.");
        if (portText is null) return (host, usualPort, null);
        // NumberStyles.None refuses signs and spaces, so "+80" fails, and an empty port, as in
        // "cache:", fails too.
        return int.TryParse(portText, NumberStyles.None, CultureInfo.InvariantCulture, out var port) && port is >= 1 and <= 65535
            ? (host, port, null)
            : (null!, 0, $"{node}'s port is a number from 1 to 65535.");
    }

    /// <summary>Every node in <i>text</i>, commas and spaces between them.</summary>
    public static (IReadOnlyList<string> Nodes, string? Problem) ParseNodes(string? text, int usualPort)
    {
        var nodes = new List<string>();
        // RemoveEmptyEntries lets "a, b" and doubled separators pass; null or blank text gives no
        // nodes and no problem.
        foreach (var part in (text ?? "").Split([',', ' ', '\n', '\r', '\t'], StringSplitOptions.RemoveEmptyEntries))
        {
            var problem = ParseNode(part, usualPort).Problem;
            // One bad node fails the whole list; good ones are kept as typed, with a left-out port
            // not filled in.
            if (problem is not null) return ([], problem);
            nodes.Add(part.Trim());
        }
        return (nodes, null);
    }

    /// <summary>
    /// The password, from the store; empty when none is used, <see langword="null"/> when it is
    /// not remembered or none was saved.
    /// </summary>
    public string? StoredPassword() => UsesPassword ? RememberPassword ? CacheCredentials.Read(Id) : null : "";

    /// <summary>
    /// 32 hex digits, no hyphens; the password is stored under it too.
    /// </summary>
    public static string NewId() => Guid.NewGuid().ToString("N");
}
