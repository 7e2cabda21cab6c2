using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TordaTia.Plugin.Database;

/// <summary>The databases the plugin remembers: one JSON file in the given settings folder.</summary>
internal sealed class ConnectionStore(string directory)
{
    /// <summary>
    /// Enums are written by name and properties in camelCase; renaming either makes existing files
    /// fail to load, and Load then returns an empty list.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() },
    };

    public string FilePath { get; } = Path.Combine(directory, "connections.json");

    public List<DatabaseConnection> Load()
    {
        try
        {
            return LoadStrict();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // An unreadable list is an empty one.
            return [];
        }
    }

    public void Save(IEnumerable<DatabaseConnection> connections)
    {
        Directory.CreateDirectory(directory);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(connections.ToList(), Options), new UTF8Encoding(false));
    }

    public void Put(DatabaseConnection connection)
    {
        if (connection.Platform == DatabasePlatform.Sqlite)
            TordaTia.Sdk.FileBookmarks.Remember(connection.Host);

        var list = LoadStrict();
        // An existing Id is replaced in place, keeping the list's order; a new one goes last.
        var index = list.FindIndex(c => c.Id == connection.Id);
        if (index >= 0)
            list[index] = connection;
        else
            list.Add(connection);

        Save(list);
    }

    public void Remove(string id)
    {
        // Only the list entry goes; the password in CredentialStore is left as it is.
        Save(LoadStrict().Where(c => c.Id != id));
    }

    // Like Load, but a file that can't be read or parsed throws, so it is never rewritten. A file
    // holding the JSON literal null loads as empty.
    private List<DatabaseConnection> LoadStrict() =>
        File.Exists(FilePath) ? JsonSerializer.Deserialize<List<DatabaseConnection>>(File.ReadAllText(FilePath), Options) ?? [] : [];
}
