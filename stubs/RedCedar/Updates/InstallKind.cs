// Stand-in for RedCedar.Updates' InstallKind: how the running copy was installed, which decides how it updates.
namespace RedCedar.Updates;

public enum InstallKind
{
    /// <summary>Loose files (a zip or a build output).</summary>
    Files,
    /// <summary>A Linux AppImage, replaced as a whole.</summary>
    AppImage,
    /// <summary>A store package: only the store updates it.</summary>
    AppStoreOnly,
}
