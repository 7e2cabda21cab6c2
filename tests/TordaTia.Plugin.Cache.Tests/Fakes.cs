using TordaTia.Sdk;
using TordaTia.Tests;

namespace TordaTia.Plugin.Cache.Tests;

/// <summary>The host the plug-in is activated in.</summary>
public static class Host
{
    /// <summary>A plug-in context whose data folder is <paramref name="directory"/>, whose new documents are
    /// <see cref="Document"/>s, and whose shell answers a prompt with <paramref name="prompt"/>'s text;
    /// it keeps what it is given to register.</summary>
    public static RecordingPluginContext Context(string directory, Func<string?>? prompt = null)
    {
        var context = new RecordingPluginContext("tordatia.cache") { DataDirectory = directory };
        context.Answers["IShell.PromptAsync"] = _ => Task.FromResult(prompt?.Invoke());
        context.Answers["IDocumentService.NewAsync"] = args => Task.FromResult<IDocument?>(new Document((string)args![0]!, (string)args[1]!));
        return context;
    }
}

/// <summary>An editor document: its text, and nothing selected.</summary>
public sealed class Document(string title, string text) : IDocument
{
    public string FilePath => Path.Combine(Path.GetTempPath(), title);
    public string Title => title;
    public LanguageDefinition Language => new("text", "Text", [".txt"]);
    public bool IsDirty => false;
    public string Text { get; set; } = text;
}

/// <summary>The servers the tests reach, where their environment variable names one as host:port.</summary>
internal static class Servers
{
    public const string RedisVariable = "TORDATIA_TEST_REDIS";
    public const string MemcachedVariable = "TORDATIA_TEST_MEMCACHED";

    /// <summary>The Redis database the tests write to; it is flushed first.</summary>
    public const int Database = 15;

    public static CacheConnection Connection(CacheServerKind kind, bool readOnly = false)
    {
        var variable = kind == CacheServerKind.Memcached ? MemcachedVariable : RedisVariable;
        var text = Environment.GetEnvironmentVariable(variable);
        Assert.SkipWhen(string.IsNullOrWhiteSpace(text), $"{variable} isn't set: no {(kind == CacheServerKind.Memcached ? "Memcached" : "Redis")} server to test against.");
        var (host, port, _) = CacheConnection.ParseNode(text!, kind == CacheServerKind.Memcached ? CacheConnection.DefaultMemcachedPort : CacheConnection.DefaultPort);
        return new CacheConnection { Id = Guid.NewGuid().ToString("N"), Kind = kind, Host = host!, Port = port, ReadOnly = readOnly };
    }

    public static async Task<CacheSession> SessionAsync(CacheServerKind kind, bool readOnly = false)
    {
        var session = new CacheSession(Connection(kind, readOnly)) { Password = "" };
        await session.ConnectAsync();
        return session;
    }

    public static string TempDirectory() => Directory.CreateTempSubdirectory("tordatia-cache").FullName;
}
