namespace TordaTia.Sdk;

/// <summary>
/// What a tool window looks like the first time the workspace opens:<br/>
/// open, tucked away as auto-hide, or left closed until the developer asks for it.
/// </summary>
public enum ToolWindowDefault
{
    /// <summary>
    /// Closed is 0, so a tool window with no default set starts closed.
    /// </summary>
    Closed,
    Open,
    AutoHide
}
