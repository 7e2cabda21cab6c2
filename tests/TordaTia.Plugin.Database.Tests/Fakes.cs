using System.Data.Common;
using System.Reflection;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Database.Tests;

/// <summary>A host service that answers every call with nothing: null, zero, a finished task; an interface-typed
/// property with another such service. <see cref="Answers"/> overrides a member by name.</summary>
public partial class Host : DispatchProxy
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
        if (type == typeof(IOutputPane)) return new Pane();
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

    /// <summary>A plug-in context whose data folder is <paramref name="directory"/> and whose new documents are
    /// <see cref="Document"/>s holding the text they were opened with;
    /// its registries keep what they are given in <paramref name="registered"/>, and the documents it
    /// opens go into <paramref name="documents"/>.</summary>
    public static IPluginContext Context(string directory, List<object>? registered = null, List<Document>? documents = null) => Create<IPluginContext>(new()
    {
        ["DataDirectory"] = _ => directory,
        ["ProjectSystems"] = _ => Registry<IProjectSystemRegistry>(registered),
        ["ProjectTemplates"] = _ => Registry<IProjectTemplateRegistry>(registered),
        ["ToolWindows"] = _ => Registry<IToolWindowRegistry>(registered),
        ["Commands"] = _ => Registry<ICommandRegistry>(registered),
        ["Documents"] = _ => Create<IDocumentService>(new()
        {
            ["NewAsync"] = args =>
            {
                var document = new Document((string)args![0]!, (string)args[1]!);
                documents?.Add(document);
                return Task.FromResult<IDocument?>(document);
            },
        }),
    });
}

public partial class Host
{
    /// <summary>A registry that keeps what it is given in <paramref name="registered"/>.</summary>
    private static T Registry<T>(List<object>? registered) where T : class =>
        Create<T>(new() { ["Register"] = args => { registered?.Add(args![0]!); return null; } });
}

/// <summary>An editor document: its text, and nothing selected.</summary>
public sealed class Document(string title, string text) : IDocument
{
    public string FilePath => Path.Combine(Path.GetTempPath(), title);
    public string Title => title;
    public LanguageDefinition Language => new("sql", "SQL", [".sql"]);
    public bool IsDirty => false;
    public string Text { get; set; } = text;
}

/// <summary>An output pane that keeps what is written.</summary>
public sealed class Pane : IOutputPane
{
    private readonly System.Text.StringBuilder _text = new();
    public string Name => "test";
    public string Text { get { lock (_text) return _text.ToString(); } }
    public void Write(string text) { lock (_text) _text.Append(text); }
    public void WriteLine(string text = "") { lock (_text) _text.Append(text).Append('\n'); }
    public void Clear() { lock (_text) _text.Clear(); }
    public void Activate() { }
}

/// <summary>What a query run reports.</summary>
internal sealed class Sink : IQuerySink
{
    public List<ResultSet> Results { get; } = [];
    public List<QueryMessage> Messages { get; } = [];
    public void ResultStarted(ResultSet result) => Results.Add(result);
    public void RowsRead(ResultSet result, IReadOnlyList<object?[]> rows) => result.Rows.AddRange(rows);
    public void ResultEnded(ResultSet result) { }
    public void Message(QueryMessage message) => Messages.Add(message);
}

/// <summary>The servers the tests reach: SQLite always, PostgreSQL and MariaDB where their environment variable
/// names one (a connection string: Host, Port, Username, Password).</summary>
internal static class Servers
{
    public const string PostgreSqlVariable = "TORDATIA_TEST_PG";
    public const string MariaDbVariable = "TORDATIA_TEST_MARIADB";

    public static (DatabaseConnection Connection, string Password) Server(DatabasePlatform platform)
    {
        var variable = platform == DatabasePlatform.PostgreSql ? PostgreSqlVariable : MariaDbVariable;
        var text = Environment.GetEnvironmentVariable(variable);
        Assert.SkipWhen(string.IsNullOrWhiteSpace(text), $"{variable} isn't set: no {platform} server to test against.");
        var parts = new DbConnectionStringBuilder { ConnectionString = text };
        string Part(string key) => parts.TryGetValue(key, out var value) ? value?.ToString() ?? "" : "";
        var connection = new DatabaseConnection
        {
            Id = DatabaseConnection.NewId(),
            Platform = platform,
            Host = Part("Host"),
            Port = int.TryParse(Part("Port"), out var port) ? port : 0,
            User = Part("Username"),
        };
        return (connection, Part("Password"));
    }

    public static DatabaseConnection Sqlite(string file, bool create = false) => new()
    {
        Id = DatabaseConnection.NewId(), Platform = DatabasePlatform.Sqlite, Host = file, User = "", CreateFile = create,
    };

    public static string TempDirectory() => Directory.CreateTempSubdirectory("tordatia-db").FullName;

    /// <summary>A SQLite file holding <paramref name="sql"/>'s objects.</summary>
    public static async Task<string> SqliteFileAsync(string sql)
    {
        var file = Path.Combine(TempDirectory(), "test.db");
        var driver = DatabaseDrivers.For(DatabasePlatform.Sqlite);
        await using var connection = await driver.OpenAsync(Sqlite(file, create: true), "", null, CancellationToken.None);
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        await command.ExecuteNonQueryAsync();
        return file;
    }

    /// <summary>A project folder with a .sqlproj for <paramref name="platform"/> and the scripts given.</summary>
    public static SqlProject Project(DatabasePlatform platform, params (string File, string Text)[] scripts)
    {
        var directory = TempDirectory();
        var path = Path.Combine(directory, "Shop.sqlproj");
        File.WriteAllText(path, SqlProject.NewProjectXml("Shop", platform, Guid.NewGuid()));
        foreach (var (file, text) in scripts)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(directory, file))!);
            File.WriteAllText(Path.Combine(directory, file), text);
        }
        return SqlProject.Read(path);
    }
}
