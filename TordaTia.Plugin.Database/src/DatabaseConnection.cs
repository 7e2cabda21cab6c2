namespace TordaTia.Plugin.Database;

/// <summary>A database the plugin can talk to, as the dialog records it.</summary>
/// <remarks>
/// The record is serialised as-is into connections.json. The password
/// isn't part of it: where it is remembered, it is kept in the operating
/// system's own store under the connection's <see cref="Id"/>.
/// </remarks>
internal sealed record DatabaseConnection
{
    /// <summary>
    /// Also the key of the remembered password in CredentialStore, so a new Id leaves the old
    /// password behind.
    /// </summary>
    public required string Id { get; init; }

    public required DatabasePlatform Platform { get; init; }

    /// <summary>The machine, or the Oracle address before its service name - the file, for SQLite.</summary>
    public required string Host { get; init; }

    /// <summary>Zero means the platform's default port.</summary>
    public int Port { get; init; }

    public string? Database { get; init; }

    public required string User { get; init; }

    /// <summary>
    /// Only consulted when UsesPassword is true; StoredPassword ignores it otherwise.
    /// </summary>
    public bool RememberPassword { get; init; }

    public DatabaseAuthentication Authentication { get; init; } = DatabaseAuthentication.Password;

    /// <summary>The Oracle service name.</summary>
    public string? ServiceName { get; init; }

    public bool TrustServerCertificate { get; init; }

    public bool ReadOnly { get; init; }

    /// <summary>Create the file when it isn't there. Not serialised into connections.json.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool CreateFile { get; init; }

    /// <summary>Whether the password is part of the connection. Computed from Platform and Authentication, not serialised.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool UsesPassword => Platform != DatabasePlatform.Sqlite && Authentication == DatabaseAuthentication.Password;

    /// <summary>The address as shown to the user: the port only where it isn't the platform's default.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string ServerName => Platform switch
    {
        DatabasePlatform.Sqlite => System.IO.Path.GetFileName(Host),
        DatabasePlatform.Oracle => $"{Host}{(Port is not 0 && Port != DatabaseDrivers.For(Platform)?.DefaultPort ? $":{Port}" : "")}/{ServiceName}",

        // SQL Server writes a non-default port after a comma, not a colon.
        DatabasePlatform.SqlServer when Port is not 0 && Port != DatabaseDrivers.For(Platform)?.DefaultPort => $"{Host},{Port}",
        _ when Port is not 0 && Port != DatabaseDrivers.For(Platform)?.DefaultPort => $"{Host}:{Port}",
        _ => Host,
    };

    /// <summary>The password: from the operating system's store where it is remembered, none where it isn't, and empty where the connection takes no password.</summary>
    public string? StoredPassword()
    {
        // null means the password isn't remembered, or the store has none under this Id; "" only
        // means the connection takes no password.
        if (UsesPassword)
            return RememberPassword ? CredentialStore.Read(Id) : null;

        return "";
    }

    /// <summary>
    /// "N" gives 32 hex digits with no hyphens.
    /// </summary>
    public static string NewId() => Guid.NewGuid().ToString("N");
}
