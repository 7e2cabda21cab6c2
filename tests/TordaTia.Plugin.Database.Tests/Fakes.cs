using System.Data.Common;
using TordaTia.Sdk;
using TordaTia.Tests;

namespace TordaTia.Plugin.Database.Tests;

/// <summary>The host the plug-in is activated in.</summary>
public static class Host
{
    /// <summary>A plug-in context whose data folder is <paramref name="directory"/> and whose new documents are
    /// <see cref="Document"/>s holding the text they were opened with; it keeps what it is given to register,
    /// and the documents it opens go into <paramref name="documents"/>.</summary>
    public static RecordingPluginContext Context(string directory, List<Document>? documents = null)
    {
        var context = new RecordingPluginContext("tordatia.database") { DataDirectory = directory };
        context.Answers["IDocumentService.NewAsync"] = args =>
        {
            var document = new Document((string)args![0]!, (string)args[1]!);
            documents?.Add(document);
            return Task.FromResult<IDocument?>(document);
        };
        return context;
    }
}

/// <summary>An editor document: its text, and nothing selected.</summary>
public sealed class Document(string title, string text) : IDocument
{
    public string FilePath => Path.Combine(Path.GetTempPath(), title);
    public string Title => title;
    public LanguageDefinition Language => new("sql", "SQL", [".sql"]);
    public bool IsDirty => false;
    public string Text { get; set; } = text;
    public DocumentPanels? Panels { get; private set; }
    public void SetPanels(DocumentPanels panels) => Panels = panels;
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
        var file = Path.Combine(TempDirectory(), "test_items.db");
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
