namespace TordaTia.Plugin.Ai;

internal sealed partial class AgentExplorerView
{
    /// <summary>
    /// The lock was put on or taken off: the lock button, the box's placeholder and the context line follow it, and
    /// the expiry timer runs only while an unlock is in force.
    /// </summary>
    void PermissionsChanged()
    {
        if (_permissions.IsUnlocked) _expiry.Start(); else _expiry.Stop();
        ShowLock();
        ShowPlaceholder();
        UpdateContextLine();
    }
}
