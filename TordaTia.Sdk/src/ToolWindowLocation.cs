namespace TordaTia.Sdk;

/// <summary>The default panel for a tool window, which the developer can change by dragging.</summary>
public enum ToolWindowLocation
{
    /// <summary>
    /// Left is 0, so an unset location opens the window on the left.
    /// </summary>
    Left,
    Right,
    Bottom
}
