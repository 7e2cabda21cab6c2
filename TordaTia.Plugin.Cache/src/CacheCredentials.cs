using TordaTia.Sdk;

namespace TordaTia.Plugin.Cache;

/// <summary>
/// A cache password, in the host's secret store, kept under the connection's id.
/// </summary>
internal static class CacheCredentials
{
    /// <summary>
    /// All cache passwords share this store and are told apart only by connection id, so two
    /// connections must not share an id.
    /// </summary>
    private static readonly SecretStore Store = new("tordatia-cache", "TordaTia Studio:cache:", "TordaTia Studio cache connection");

    public static bool IsAvailable => SecretStore.IsAvailable;
    public static bool Save(string id, string password) => Store.Save(id, password);
    public static string? Read(string id) => Store.Read(id);
    public static void Delete(string id) => Store.Delete(id);
}
