using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace TordaTia.Studio.Services;

/// <summary>
/// Makes Windows offer to open <c>.sln</c> and <c>.slnx</c> files with Studio,
/// for the current user only.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class FileAssociations
{
    /// <summary>
    /// The same name keys the class and the value under each extension's OpenWithProgids;
    /// Unregister removes both by it.
    /// </summary>
    private const string ProgId = "TordaTia.Solution";
    private static readonly string[] Extensions = [".sln", ".slnx"];

    /// <summary>
    /// Whether the association's open command points at <paramref name="executable"/>.
    /// </summary>
    public static bool IsRegistered(string executable)
    {
        using var command = Registry.CurrentUser.OpenSubKey($@"Software\Classes\{ProgId}\shell\open\command");
        // An exact string match, so a registration for another executable path counts as not
        // registered.
        return command?.GetValue("") as string == Command(executable);
    }

    public static void Register(string executable)
    {
        // Under the current user's Classes key, so only this user is affected and no elevation is
        // needed.
        using var classes = Registry.CurrentUser.CreateSubKey(@"Software\Classes")!;
        using (var progId = classes.CreateSubKey(ProgId)!)
        {
            progId.SetValue("", "Solution (MelvoDex)");
            using (var icon = progId.CreateSubKey(@"DefaultIcon")!)
                icon.SetValue("", $"\"{executable}\",0");
            using var open = progId.CreateSubKey(@"shell\open\command");
            open.SetValue("", Command(executable));
        }

        // OpenWithProgids adds Studio to the Open with list without claiming the
        // extension as its own.
        foreach (var extension in Extensions)
        using (var key = classes.CreateSubKey($@"{extension}\OpenWithProgids")!)
            key.SetValue(ProgId, Array.Empty<byte>(), RegistryValueKind.None);

        Notify();
    }

    public static void Unregister()
    {
        using var classes = Registry.CurrentUser.OpenSubKey(@"Software\Classes", writable: true);
        if (classes is null) return;

        // Tolerates a missing key, so unregistering without a prior registration does not throw.
        classes.DeleteSubKeyTree(ProgId, throwOnMissingSubKey: false);

        foreach (var extension in Extensions)
        {
            using (var withProgids = classes.OpenSubKey($@"{extension}\OpenWithProgids", writable: true))
                withProgids?.DeleteValue(ProgId, throwOnMissingValue: false);

            // The inner key goes first so the extension key can become empty; either stays if
            // anything else wrote to it.
            DeleteIfEmpty(classes, $@"{extension}\OpenWithProgids");
            DeleteIfEmpty(classes, extension);
        }

        Notify();
    }

    /// <summary>Removes a key only when nothing else wrote to it.</summary>
    private static void DeleteIfEmpty(RegistryKey parent, string name)
    {
        using (var key = parent.OpenSubKey(name))
            if (key is null || key.ValueCount > 0 || key.SubKeyCount > 0) return;

        parent.DeleteSubKey(name, throwOnMissingSubKey: false);
    }

    /// <summary>
    /// Quoting %1 keeps a path with spaces as one argument.
    /// </summary>
    private static string Command(string executable) => $"\"{executable}\" \"%1\"";

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int eventId, uint flags, nint item1, nint item2);

    /// <summary>Tells Explorer the associations changed, rather than leaving it until the next restart.</summary>
    private static void Notify() => SHChangeNotify(0x08000000, 0, nint.Zero, nint.Zero);
}
