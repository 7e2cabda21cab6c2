namespace TordaTia.Plugin.Cache;

/// <summary>One level of the keyspace: the folders the keys under a prefix split into at the next separator, and the
/// keys that end there.</summary>
internal sealed record KeyLevel(IReadOnlyList<(string Text, string Prefix, int Count)> Folders, IReadOnlyList<string> Keys);

internal static class KeyTree
{
    /// <summary>
    /// The keys that start with <paramref name="prefix"/>, split at the next <paramref name="separator"/>:
    /// "user:1:name" under "user:" gives the folder "1" (prefix "user:1:"); "user:2" gives the key. Folders and keys
    /// are in ordinal order.
    /// </summary>
    public static KeyLevel Build(IEnumerable<string> keys, string prefix, char separator)
    {
        var folders = new SortedDictionary<string, int>(StringComparer.Ordinal);
        var leaves = new List<string>();
        foreach (var key in keys)
        {
            if (!key.StartsWith(prefix, StringComparison.Ordinal))
                continue;
            var at = key.IndexOf(separator, prefix.Length);
            if (at < 0)
                leaves.Add(key);
            else
                folders[key[prefix.Length..at]] = folders.GetValueOrDefault(key[prefix.Length..at]) + 1;
        }
        leaves.Sort(StringComparer.Ordinal);
        return new KeyLevel([.. folders.Select(f => (f.Key, prefix + f.Key + separator, f.Value))], leaves);
    }
}
