using System.IO;
using TordaTia.Sdk;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;

namespace TordaTia.Plugin.Linux;

/// <summary>
/// TordaTia Studio's Linux device mode: plain Debian 13 (trixie) with Phosh on phone shapes, run under
/// QEMU. Registers QEMU's option, the device provider and the command that makes a new device.
/// </summary>
public sealed class LinuxPlugin : IPlugin
{
    /// <summary>Phone shapes: portrait display sizes a new device can have, with a description of each.</summary>
    internal static readonly (int width, int height, string description)[] Screens =
    [
        (720, 1440, "Phone: Librem 5, PinePhone (Phosh at twice the scale)"),
        (360, 720, "Phone at half resolution: Phosh's layout, in a window that fits most screens"),
        (540, 1080, "Small phone"),
        (1080, 2340, "Large phone"),
    ];

    /// <summary>
    /// Kept only so Deactivate can stop the running devices.
    /// </summary>
    private LinuxDeviceProvider? _devices;

    /// <inheritdoc/>
    public void Activate(IPluginContext context)
    {
        // An empty QEMU folder means Qemu searches the PATH, then the usual install folders.
        context.Settings.RegisterPage(new OptionsPage("Linux", new OptionDefinition[]
        {
            new StringOption("qemuPath", "QEMU", "")
            {
                Description = "The folder with qemu-system-x86_64, qemu-system-aarch64 and qemu-img. Linux devices run in QEMU, which isn't bundled.",
                Browse = PathKind.Folder,
                Placeholder = "The PATH, then QEMU's usual install folder",
            },
        }));

        // The option is read on every lookup, so a changed folder takes effect without
        // reactivating the plugin.
        Qemu qemu = new(() => context.Settings.GetString("qemuPath"));
        LinuxImages images = new(context.Shell, qemu, Path.Combine(context.DataDirectory, "images"));
        LinuxDeviceProvider devices = new(context.Shell, context.Output, qemu, images,
            Path.Combine(context.DataDirectory, "devices"));
        context.Devices.Register(devices);
        this._devices = devices;

        context.Commands.Register(new CommandDefinition("linux.newDevice", "New _Linux Device…",
            () => NewDeviceAsync(context, qemu, devices))
        {
            Menu = "Targets",
            Group = "linux",
            Order = 400,
            Icon = "device",
        });
    }

    /// <inheritdoc/>
    public void Deactivate() => this._devices?.StopAll();

    /// <summary>The phone shapes a new device can have, those that fit <paramref name="screenHeight"/> (with
    /// room for the title bar and edges) first; the taller ones follow, marked as not fitting. With no
    /// height every shape fits.</summary>
    internal static List<(int width, int height, string description, bool fits)> ScreensFor(int? screenHeight)
        => Screens
            .Select(s => (s.width, s.height, s.description, fits: screenHeight is not { } height || s.height + 80 <= height))
            .OrderBy(s => s.fits ? 0 : 1)
            .ToList();

    /// <summary>Asks for a name, a processor and a screen, makes the device, and leaves it off for Target
    /// Manager to start.</summary>
    private static async Task NewDeviceAsync(IPluginContext context, Qemu qemu, LinuxDeviceProvider devices)
    {
        // Checked before any question, so the user isn't asked for a device that can't run.
        if (qemu.Folder is null)
        {
            await context.Shell.ShowMessageAsync("New Linux Device",
                "Linux devices run in QEMU, which wasn't found.\n\n" + Qemu.InstallHint, "OK");
            return;
        }
        int existing = devices.Devices().Count;
        // The default name counts existing devices, e.g. with 2 devices it offers "Linux Phone 3".
        string? name = await context.Shell.PromptAsync("New Linux Device", "Name", existing == 0 ? "Linux Phone" : $"Linux Phone {existing + 1}");
        if (string.IsNullOrWhiteSpace(name)) return;

        // The processor the device emulates: the host's, marked when it isn't accelerated, or the other one,
        // emulated in software.
        LinuxArchitecture host = LinuxArchitectures.Host, other = LinuxArchitectures.Other;
        // Choice 0 is the host's processor, 1 the other; the CreateAsync call below depends on
        // this order.
        int? chosen = await context.Shell.ChooseAsync("Processor of the new device", new[]
        {
            new ChoiceItem(LinuxArchitectures.DisplayName(host), "This computer's: fast",
                Qemu.Accelerator(host) is null ? "not accelerated" : "recommended"),
            new ChoiceItem(LinuxArchitectures.DisplayName(other), "Emulated in software: slow, a check of how it runs on that processor",
                 "slow"),
        });
        if (chosen is null) return;

        // Shapes taller than the main window's screen are marked.
        Window window = context.Shell.MainWindow;
        Screen? screen = window.Screens.ScreenFromWindow(window);
        // Height in logical pixels, e.g. a working area of 2120 at scaling 2 gives 1060; a 720
        // high shape fits (720 + 80 ≤ 1060), a 1440 one doesn't.
        int? screenHeight = screen is null ? null : (int)(screen.WorkingArea.Height / screen.Scaling);
        // The choice indexes this reordered list, not Screens; OrderBy is stable, so each group
        // keeps the order of Screens.
        var screens = ScreensFor(screenHeight);
        int? size = await context.Shell.ChooseAsync("Screen of the new device",
            screens.Select(s => new ChoiceItem($"{s.width}×{s.height}", s.description,
                s.fits ? null : "taller than this screen")).ToList());
        if (size is null) return;

        LinuxDevice device = await devices.CreateAsync(name.Trim(),
            chosen is 0 ? host : other, screens[size.Value].width, screens[size.Value].height, CancellationToken.None);
        context.Shell.SetStatus(device.Name + " was made; start it in Target Manager (its first start sets it up)");
    }
}
