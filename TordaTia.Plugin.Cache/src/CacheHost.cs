namespace TordaTia.Plugin.Cache;

// The product name windows are titled with; a process-wide default.
internal static class CacheHost
{
    /// <summary>
    /// Assigning this changes the default for the whole process; only windows titled after the
    /// assignment see the new name.
    /// </summary>
    public static string ProductName { get; set; } = "TordaTia Studio";
}
