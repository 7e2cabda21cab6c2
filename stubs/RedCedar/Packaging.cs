// Stand-in for RedCedar's Packaging: how the running application was installed.
namespace RedCedar;

public static class Packaging
{
    /// <summary>Whether this process runs from an MSIX package (Windows only): such a process has a package
    /// identity, which shows as a WindowsApps install folder.</summary>
    public static bool IsMsix =>
        OperatingSystem.IsWindows()
        && AppContext.BaseDirectory.Contains(Path.DirectorySeparatorChar + "WindowsApps" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether this process runs from an AppImage (Linux): the AppImage runtime sets APPIMAGE.</summary>
    public static bool IsAppImage => !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("APPIMAGE"));
}
