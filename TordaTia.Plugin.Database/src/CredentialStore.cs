/*
 * Save, Read and Delete hand a connection id straight to one shared SecretStore, while IsAvailable
 * asks the SecretStore type itself rather than that instance.
 */
using TordaTia.Sdk;

namespace TordaTia.Plugin.Database;

/// <summary>The plugin's passwords, under the operating system's own protection.</summary>
internal static class CredentialStore
{
    /// <summary>
    /// Created once with fixed strings, so stored passwords differ only by the id each call passes.
    /// </summary>
    private static readonly SecretStore Store = new(
        "tordatia-database",
        "TordaTia Studio:database:",
        "TordaTia Studio database connection");

    public static bool IsAvailable => SecretStore.IsAvailable;

    public static bool Save(string id, string password) => Store.Save(id, password);

    public static string? Read(string id) => Store.Read(id);

    public static void Delete(string id) => Store.Delete(id);
}
