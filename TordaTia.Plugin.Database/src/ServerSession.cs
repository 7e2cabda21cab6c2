namespace TordaTia.Plugin.Database;

/// <summary>One server in Db Explorer: its connection and, once connected, the password and version it connected
/// with. Every node under the server holds the same session.</summary>
internal sealed class ServerSession(DatabaseConnection connection)
{
    public DatabaseConnection Connection { get; set; } = connection;

    public string? Password { get; set; }

    /// <summary>Null until the server has answered; set back to null on disconnect.</summary>
    public string? ServerVersion { get; set; }

    public bool IsConnected => ServerVersion is not null;

    /// <summary>The driver that speaks the connection's platform; null when there is none.</summary>
    public IDatabaseDriver? Driver => DatabaseDrivers.For(Connection.Platform);
}
