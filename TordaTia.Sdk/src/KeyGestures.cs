namespace TordaTia.Sdk;

/// Platform spelling of shared shortcut strings. Registered bindings stay canonical so they
/// display the same everywhere; only platform UI asks for the spelling its platform uses.
public static class KeyGestures
{
    public static string ForPlatform(string gesture) => ForPlatform(gesture, OperatingSystem.IsMacOS());

    /// <summary>
    /// Only the Ctrl+ text is rewritten, case-insensitively: "ctrl+shift+P" becomes "Cmd+shift+P"
    /// on macOS, while Alt and Shift stay as written.
    /// </summary>
    public static string ForPlatform(string gesture, bool macOS) =>
        macOS ? gesture.Replace("Ctrl+", "Cmd+", StringComparison.OrdinalIgnoreCase) : gesture;
}
