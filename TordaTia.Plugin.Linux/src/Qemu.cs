using System.IO;

namespace TordaTia.Plugin.Linux;

/// <summary>Finds QEMU's binaries and its Arm64 firmware, and says how to install QEMU and turn on
/// acceleration.</summary>
internal sealed class Qemu
{
    /// <summary>
    /// Called on every Folder lookup rather than read once.
    /// </summary>
    private System.Func<string?> configuredPath;

    public Qemu(System.Func<string?> configuredPath)
    {
        this.configuredPath = configuredPath;
    }

    /// <summary>
    /// The executable suffix appended to each binary name: ".exe" on Windows, none elsewhere.
    /// </summary>
    private static readonly string Exe = OperatingSystem.IsWindows() ? ".exe" : "";

    /// <summary>The folder with QEMU's binaries: the option, else the PATH, else the usual install folder.</summary>
    public string? Folder
    {
        get
        {
            string? configured = this.configuredPath();
            // A configured path is used alone, with no fall-back: a folder as it is, a file (e.g.
            // a QEMU binary) by its folder, anything else null.
            if (configured is { Length: > 0 })
                return Directory.Exists(configured) ? configured
                    : File.Exists(configured) ? Path.GetDirectoryName(configured)
                    : null;

            // Quotes are trimmed because PATH entries may be quoted; qemu-img marks the folder,
            // and the usual folders come after every PATH entry.
            return (Environment.GetEnvironmentVariable("PATH") ?? "")
                .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
                .Select(d => d.Trim('"')).Concat(UsualFolders())
                .FirstOrDefault(d => File.Exists(Path.Combine(d, "qemu-img" + Exe)));
        }
    }

    /// <summary>Where QEMU's installers and packages put the binaries.</summary>
    private static IEnumerable<string> UsualFolders()
    {
        if (OperatingSystem.IsWindows())
            yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "qemu");
        else if (OperatingSystem.IsMacOS())
        {
            yield return "/opt/homebrew/bin";
            yield return "/usr/local/bin";
            yield return "/opt/local/bin"; // MacPorts
        }
        // Linux installs the binaries with the distribution's package; they're on the PATH.
        else { yield return "/usr/bin"; yield return "/usr/local/bin"; }
    }

    /// <summary>qemu-system-{x86_64,aarch64} of the <paramref name="architecture"/>, or null when not found.</summary>
    public string? System(LinuxArchitecture architecture)
    {
        string? folder = Folder;
        if (folder is null) return null;
        // Only the host is checked for, not that this architecture's binary is also there; a
        // missing one gives null.
        string binary = Path.Combine(folder, "qemu-system-" + (architecture == LinuxArchitecture.Arm64 ? "aarch64" : "x86_64") + Exe);
        return File.Exists(binary) ? binary : null;
    }

    public string? Image
    {
        get
        {
            string? folder = Folder;
            if (folder is null) return null;
            string binary = Path.Combine(folder, "qemu-img" + Exe);
            return File.Exists(binary) ? binary : null;
        }
    }

    /// <summary>QEMU's UEFI firmware for Arm64 and a template for its variable store, or null when not found.</summary>
    /// <remarks>Looked for in QEMU's share folders beside its binaries, then in the Linux packages' folders;
    /// the paths returned are absolute.</remarks>
    public string? ArmFirmware(out string? variables)
    {
        // Set on every path, so variables is null whenever the firmware isn't found.
        variables = null;
        string? folder = Folder;
        if (folder is null) return null;
        // Searched in this order, and the first folder holding the code file wins even when it has
        // no variables template.
        foreach (string share in new[] { Path.Combine(folder, "share"), Path.Combine(folder, "..", "share", "qemu"),
            "/usr/share/qemu", "/usr/share/AAVMF" })
        {
            string code = Path.Combine(share, "edk2-aarch64-code.fd");
            if (!File.Exists(code)) continue;
            string vars = Path.Combine(share, "edk2-arm-vars.fd");
            variables = File.Exists(vars) ? Path.GetFullPath(vars) : null;
            return Path.GetFullPath(code);
        }
        return null;
    }

    /// <summary>Adds QEMU's Arm64 UEFI firmware to a machine's options: the code shared, the variables in the
    /// machine's folder (copied from the template, or created empty when the firmware ships none).</summary>
    public QemuMachineOptions WithFirmware(QemuMachineOptions options)
    {
        string code = this.ArmFirmware(out string? template) ?? throw new InvalidOperationException(
            "QEMU's Arm64 UEFI firmware (edk2-aarch64-code.fd) wasn't found beside it.");
        string variables = Path.Combine(options.Folder, "efivars.fd");
        // An existing variable store is kept, so UEFI's settings last across starts.
        if (!File.Exists(variables))
            if (template is not null)
                File.Copy(template, variables);
            else
            {
                using FileStream created = File.Create(variables);
                // 64 << 20 = 67,108,864 bytes.
                created.SetLength(64 << 20); // UEFI's own variable store size, QEMU's edk2 layout
            }
        return options with { Firmware = code, FirmwareVariables = variables };
    }

    public static string InstallHint => OperatingSystem.IsWindows()
        ? "Install QEMU for Windows (https://qemu.weilnetz.de/w64/), or set its folder in Tools › Options › Linux."
        : OperatingSystem.IsMacOS()
            ? "Install QEMU with Homebrew (brew install qemu), or set its folder in Tools › Options › Linux."
            : "Install QEMU from your distribution (qemu-system-x86 or qemu-system-arm, and qemu-utils), or set its folder in Tools › Options › Linux.";

    /// <summary>QEMU's accelerator for the <paramref name="architecture"/> on this computer: KVM, HVF, or
    /// WHPX and only for the host's architecture, or null when there's none.</summary>
    public static string? Accelerator(LinuxArchitecture architecture)
    {
        // Only the host's own architecture can be accelerated; the other is always emulated in
        // software.
        if (architecture != LinuxArchitectures.Host) return null;
        if (OperatingSystem.IsWindows()) return "whpx";
        if (OperatingSystem.IsMacOS()) return "hvf";
        // KVM counts as usable only when /dev/kvm opens for reading and writing; a missing device
        // or missing permission gives null.
        try
        {
            using FileStream kvm = File.Open("/dev/kvm", FileMode.Open, FileAccess.ReadWrite);
            return "kvm";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return null; }
    }

    public static string AccelerationHint => OperatingSystem.IsWindows()
        ? "Turn on Windows Hypervisor Platform (Windows Features, or `Enable-WindowsOptionalFeature -Online -FeatureName HypervisorPlatform` as an administrator) and restart."
        : OperatingSystem.IsMacOS()
            ? "QEMU uses Hypervisor.framework (HVF); check QEMU is a native build for this Mac."
            : "Make /dev/kvm usable: turn on virtualisation in the firmware, load the kvm module, and add yourself to " + "the kvm group.";
}
