namespace TordaTia.Studio.Services;

/// <summary>
/// Where <em>this</em> process lives on disk — right whether it was started
/// from an AppImage, an MSIX package, or loose files.
/// Used to relaunch the same application.
/// </summary>
internal static class AppInstance
{
    /// <summary>The executable to launch to restart this application, if it can.</summary>
    public static string? Executable
    {
        get
        {
            // An AppImage runs from a temporary mount, so relaunch the image file that APPIMAGE
            // names, provided it still exists.
            var appImage = Environment.GetEnvironmentVariable("APPIMAGE");
            if (!string.IsNullOrEmpty(appImage) && File.Exists(appImage))
            {
                return appImage;
            }

            // Packaged builds relaunch through the execution alias named after the product
            // command. If no alias exists, the process path is used.
            if (OperatingSystem.IsWindows() && IsMsixPackage())
            {
                var alias = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Microsoft", "WindowsApps", Core.Product.Current.Command + ".exe");
                if (File.Exists(alias))
                {
                    return alias;
                }
            }

            // May be null, which is why the property is nullable.
            return Environment.ProcessPath;
        }
    }

    /// <summary>Whether the current process is the MSIX-packaged edition.</summary>
    public static bool IsMsixPackage() => RedCedar.Packaging.IsMsix;
}
