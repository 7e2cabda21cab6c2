using System.Runtime.InteropServices;

namespace TordaTia.Plugin.Linux;

// The processors Linux devices emulate (LinuxArchitecture, in its own file): the host's is fast, the other
// one's is a software emulation (slow, but the point of such a device).

/// <summary>
/// Any host that isn't Arm64, a 32-bit x86 one included, is treated as Amd64.
/// </summary>
internal static class LinuxArchitectures
{
    public static LinuxArchitecture Host
        => RuntimeInformation.OSArchitecture == Architecture.Arm64 ? LinuxArchitecture.Arm64 : LinuxArchitecture.Amd64;

    /// <summary>
    /// Always the architecture that isn't the host's, so a device has exactly two processors to
    /// choose from.
    /// </summary>
    public static LinuxArchitecture Other => Host == LinuxArchitecture.Arm64 ? LinuxArchitecture.Amd64 : LinuxArchitecture.Arm64;

    /// <summary>The architecture's name as Debian writes it (amd64, arm64).</summary>
    public static string DebianName(this LinuxArchitecture architecture) => architecture switch
    {
        LinuxArchitecture.Arm64 => "arm64",
        _ => "amd64",
    };

    /// <summary>The architecture's name as shown to the user (x86_64, Arm64).</summary>
    public static string DisplayName(this LinuxArchitecture architecture) => architecture == LinuxArchitecture.Arm64 ? "Arm64" : "x86_64";

    /// <summary>Parses a Debian architecture name (amd64, arm64); anything other than arm64 is Amd64.</summary>
    public static LinuxArchitecture Parse(string name) => name.Equals("arm64", StringComparison.OrdinalIgnoreCase)
        ? LinuxArchitecture.Arm64 : LinuxArchitecture.Amd64;
}
