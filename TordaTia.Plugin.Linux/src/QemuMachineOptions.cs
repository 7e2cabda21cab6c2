namespace TordaTia.Plugin.Linux;

/// <summary>What a QEMU machine is: its processor, its disk, its cloud-init seed, the folder it keeps its
/// files in (firmware variables, console log) and its window's name; the screen, memory and, for Arm64, the
/// UEFI firmware (see <see cref="Qemu.WithFirmware"/>).</summary>
internal sealed record QemuMachineOptions(LinuxArchitecture Architecture, string Disk, string Seed, string Folder, string Name)
{
    public int Width { get; init; } = 720;

    public int Height { get; init; } = 1440;

    /// <summary>No window: a machine only reached over SSH and its serial console.</summary>
    public bool Headless { get; init; }

    /// <summary>In MiB.</summary>
    public int Memory { get; init; } = 2048;

    public string? Firmware { get; init; }

    public string? FirmwareVariables { get; init; }
}
