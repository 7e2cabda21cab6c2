namespace TordaTia.Plugin.Database;

/// <summary>What the connect dialog hands back: the connection as entered, the password it was opened with, and the
/// server's version text.</summary>
internal sealed record ConnectResult(DatabaseConnection Connection, string Password, string? ServerVersion);
