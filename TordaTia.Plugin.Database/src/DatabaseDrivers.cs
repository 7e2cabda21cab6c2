namespace TordaTia.Plugin.Database;

/// Every database this plugin speaks, and the one that speaks a given platform.
internal static class DatabaseDrivers
{
    /// Also the order the dialog offers platforms in.
    private static readonly IDatabaseDriver[] All =
    [
        new PostgreSqlDriver(),
        new SqlServerDriver(),
        new MySqlDriver(DatabasePlatform.MySql),
        new MySqlDriver(DatabasePlatform.MariaDb),
        new OracleDriver(),
        new SqliteDriver()
    ];

    /// <summary>
    /// Yields platforms in the order of All, which is the dialog's order. MySql and MariaDb each
    /// appear, though both use MySqlDriver.
    /// </summary>
    public static IEnumerable<DatabasePlatform> Supported => All.Select(d => d.Platform);

    /// Never null for a platform this plugin knows about.
    public static IDatabaseDriver For(DatabasePlatform platform) => All.FirstOrDefault(d => d.Platform == platform);
}
