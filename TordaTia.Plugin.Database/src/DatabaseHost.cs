namespace TordaTia.Plugin.Database;

/// What this plugin knows about the application hosting it.
internal static class DatabaseHost
{
    /// The name of the hosting application.
    public static string ProductName { get; set; } = "TordaTia Studio";
}
