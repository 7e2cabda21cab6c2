using System.Text;
using System.Text.Json;

namespace TordaTia.Plugin.Cache;

/// <summary>
/// The saved connections, in a file of the plugin's own. A file that can't be read gives no
/// connections; the password is never in here.
/// </summary>
internal sealed class CacheConnectionStore(string directory)
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    public string FilePath => Path.Combine(directory, "connections.json");

    public List<CacheConnection> Load()
    {
        // A file holding "null" gives no connections, as does one that can't be read or parsed.
        try { return LoadStrict(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return []; }
    }

    public void Put(CacheConnection connection)
    {
        // Reads and rewrites the whole file; an entry with the same id is replaced in place,
        // keeping its position.
        var all = LoadStrict();
        var index = all.FindIndex(c => c.Id == connection.Id);
        if (index >= 0) all[index] = connection; else all.Add(connection);
        Save(all);
    }

    public void Remove(string id) => Save(LoadStrict().Where(c => c.Id != id));

    // Like Load, but a file that can't be read or parsed throws, so it is never rewritten.
    private List<CacheConnection> LoadStrict() =>
        File.Exists(FilePath) ? JsonSerializer.Deserialize<List<CacheConnection>>(File.ReadAllText(FilePath), Options) ?? [] : [];

    private void Save(IEnumerable<CacheConnection> connections)
    {
        Directory.CreateDirectory(directory);
        // UTF8Encoding(false) writes no byte-order mark.
        File.WriteAllText(FilePath, JsonSerializer.Serialize(connections.ToList(), Options), new UTF8Encoding(false));
    }
}
