namespace TordaTia.Plugin.Database;

/// <summary>
/// How a designer connection identifies itself. Relevant to SQL Server only.
/// </summary>
internal enum DatabaseAuthentication
{
    /// <summary>
    /// Password is value zero and so the default.
    /// </summary>
    Password,
    Windows
}
