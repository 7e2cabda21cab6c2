using Avalonia.Controls;

namespace TordaTia.Studio.Views;

/// <summary>
/// Small helpers shared by the debug windows.
/// </summary>
internal static class DebugViews
{
    // The refresh callbacks are async, and Avalonia's event handlers are async
    // void, so without this every failure in them - a dropped connection, the
    // adapter exiting mid-request - went nowhere and the panel just stopped
    // updating. One place that tells you it stopped and says why.
    public static async void Run(Func<Task> refresh)
    {
        // Any exception from the refresh is logged here and goes no further. The caller gets no
        // task, so it cannot tell when the refresh ends.
        try { await refresh(); }
        catch (Exception ex) { TordaTia.Studio.Services.Log.Write($"Debug window refresh failed: {ex}"); }
    }

    /// <summary>
    /// Returns a new block on every call, because a control can sit in only one parent.
    /// </summary>
    public static TextBlock Message() => new()
    {
        Margin = new Avalonia.Thickness(10, 8),
        Opacity = 0.7,
        TextWrapping = Avalonia.Media.TextWrapping.Wrap,
    };
}
