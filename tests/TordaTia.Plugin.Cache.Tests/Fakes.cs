using System.Reflection;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Cache.Tests;

/// <summary>A host service that answers every call with nothing: null, zero, a finished task; an interface-typed
/// property with another such service. <see cref="Answers"/> overrides a member by name.</summary>
public class Host : DispatchProxy
{
    public Dictionary<string, Func<object?[]?, object?>> Answers { get; } = [];

    public static T Create<T>(Dictionary<string, Func<object?[]?, object?>>? answers = null) where T : class
    {
        var proxy = DispatchProxy.Create<T, Host>();
        foreach (var (name, answer) in answers ?? [])
            ((Host)(object)proxy).Answers[name] = answer;
        return proxy;
    }

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        var name = method!.Name.StartsWith("get_", StringComparison.Ordinal) ? method.Name[4..] : method.Name;
        if (Answers.TryGetValue(name, out var answer))
            return answer(args);
        var type = method.ReturnType;
        if (type == typeof(Task)) return Task.CompletedTask;
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>))
        {
            var result = type.GetGenericArguments()[0];
            return typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(result)
                .Invoke(null, [result.IsValueType ? Activator.CreateInstance(result) : null]);
        }
        if (type.IsInterface && type.Namespace == "TordaTia.Sdk")
            return typeof(Host).GetMethod(nameof(Create))!.MakeGenericMethod(type).Invoke(null, [null]);
        return type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
    }

    /// <summary>A plug-in context whose data folder is <paramref name="directory"/>, whose new documents are
    /// <see cref="Document"/>s, and whose shell answers a prompt with <paramref name="prompt"/>'s text,
    /// and whose registries keep what they are given in <paramref name="registered"/>.</summary>
    public static IPluginContext Context(string directory, Func<string?>? prompt = null, List<object>? registered = null) => Create<IPluginContext>(new()
    {
        ["DataDirectory"] = _ => directory,
        ["Shell"] = _ => Create<IShell>(new() { ["PromptAsync"] = _ => Task.FromResult(prompt?.Invoke()) }),
        ["ToolWindows"] = _ => Create<IToolWindowRegistry>(new() { ["Register"] = args => { registered?.Add(args![0]!); return null; } }),
        ["Commands"] = _ => Create<ICommandRegistry>(new() { ["Register"] = args => { registered?.Add(args![0]!); return null; } }),
        ["Documents"] = _ => Create<IDocumentService>(new()
        {
            ["NewAsync"] = args => Task.FromResult<IDocument?>(new Document((string)args![0]!, (string)args[1]!)),
        }),
    });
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
