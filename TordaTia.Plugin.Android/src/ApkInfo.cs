namespace TordaTia.Plugin.Android;

/// <summary>How an .apk names itself: its package, and the activity the launcher starts where its manifest
/// declares one.</summary>
internal sealed record ApkInfo(string Package, string? LaunchActivity);

/// <summary>The device has the package installed under another signing certificate, so the new build can't
/// replace it without an uninstall first.</summary>
internal sealed class ApkSignatureMismatchException(string package, string serial)
    : InvalidOperationException($"{package} is installed on {serial} with a different signature.")
{
    public string PackageName { get; } = package;

    public string Serial { get; } = serial;
}
