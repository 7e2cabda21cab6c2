using TordaTia.Sdk;

namespace TordaTia.Plugin.Android;

/// <summary>Running an .apk on a device of one of this plug-in's providers.</summary>
internal static class AndroidDevices
{
    public const string Platform = "android";

    /// <summary>
    /// Installs and starts the .apk on the device. With <paramref name="replaceMismatched"/> an installed copy
    /// signed by another certificate is uninstalled first, so the install can't fail on it.
    /// </summary>
    public static async Task<DeviceRun> RunOnAsync(this IDeviceProvider provider, DeviceInfo device, string apk,
        CancellationToken cancellationToken, bool replaceMismatched = false)
    {
        if (replaceMismatched && provider is AndroidDeviceProvider android)
            return await android.RunAsync(device, new DeviceRunRequest(apk), cancellationToken, replaceMismatched: true);
        return await provider.RunAsync(device, new DeviceRunRequest(apk), cancellationToken);
    }
}

/// <summary>
/// What both Android providers share: adb finds the devices, and an .apk runs on one by its serial.
/// </summary>
internal abstract class AndroidDeviceProvider(AndroidSdk sdk, IOutputService output) : IDeviceProvider
{
    protected AndroidSdk Sdk => sdk;

    public abstract string Id { get; }

    public abstract string Name { get; }

    public event EventHandler? DevicesChanged;

    public void RaiseDevicesChanged() => DevicesChanged?.Invoke(this, EventArgs.Empty);

    public abstract Task<IReadOnlyList<DeviceInfo>> FindDevicesAsync(CancellationToken cancellationToken);

    /// <summary>The serial adb knows the device by while it runs; null when it isn't running.</summary>
    protected abstract Task<string?> SerialAsync(DeviceInfo device, CancellationToken cancellationToken);

    /// <summary>The devices adb sees, none where there's no adb.</summary>
    protected async Task<IReadOnlyList<AdbDevice>> AdbDevicesAsync(CancellationToken cancellationToken) =>
        sdk.Adb is { } adb ? await Adb.DevicesAsync(adb, cancellationToken) : [];

    public Task<DeviceRun> RunAsync(DeviceInfo device, DeviceRunRequest request, CancellationToken cancellationToken) =>
        RunAsync(device, request, cancellationToken, replaceMismatched: false);

    public async Task<DeviceRun> RunAsync(DeviceInfo device, DeviceRunRequest request, CancellationToken cancellationToken, bool replaceMismatched)
    {
        var serial = await SerialAsync(device, cancellationToken)
            ?? throw new InvalidOperationException($"{device.Name} isn't running: start it in the Target Manager first.");
        var pane = request.Output ?? output.GetPane("Android");
        if (replaceMismatched)
        {
            var aapt = sdk.Aapt2 ?? throw new InvalidOperationException("aapt2 wasn't found, which reads the app's package.");
            var (_, badging) = await AndroidSdk.CaptureAsync(aapt, ["dump", "badging", request.ProgramPath], cancellationToken: cancellationToken);
            if (Adb.ParseBadging(badging) is { } apk)
                await Adb.UninstallAsync(sdk.Adb!, serial, apk.Package, pane, cancellationToken);
        }
        return await Adb.RunApkAsync(sdk, serial, request, pane, cancellationToken);
    }
}

/// <summary>Phones and tablets connected over USB or the network, as adb lists them.</summary>
internal sealed class AdbDeviceProvider(AndroidSdk sdk, IOutputService output) : AndroidDeviceProvider(sdk, output)
{
    public override string Id => "adb";

    public override string Name => "Android devices (adb)";

    public override async Task<IReadOnlyList<DeviceInfo>> FindDevicesAsync(CancellationToken cancellationToken) =>
        [.. (await AdbDevicesAsync(cancellationToken)).Where(d => !d.IsEmulator).Select(d =>
            new DeviceInfo(d.Serial, d.Model ?? d.Serial, DeviceKind.Physical, AndroidDevices.Platform)
            {
                State = d.IsOnline ? DeviceState.Ready : DeviceState.Offline,
                Detail = d.IsOnline ? d.Serial : $"{d.Serial} · {d.Description}",
            })];

    protected override Task<string?> SerialAsync(DeviceInfo device, CancellationToken cancellationToken) =>
        Task.FromResult<string?>(device.Id);
}

/// <summary>
/// The emulator's virtual devices (AVDs) from the AVD home: started with the SDK's emulator, stopped through
/// adb, and matched to adb's emulator-NNNN serials by the AVD name the emulator reports.
/// </summary>
internal sealed class AndroidEmulatorProvider(AndroidSdk sdk, IOutputService output) : AndroidDeviceProvider(sdk, output), IDeviceProvider
{
    readonly IOutputService _output = output;

    public override string Id => "avd";

    public override string Name => "Android emulators";

    public override async Task<IReadOnlyList<DeviceInfo>> FindDevicesAsync(CancellationToken cancellationToken)
    {
        var running = await RunningAsync(cancellationToken);
        return [.. Avds.Find(Avds.Home(Environment.GetEnvironmentVariable!)).Select(avd =>
            new DeviceInfo(avd.Name, avd.DisplayName, DeviceKind.Emulator, AndroidDevices.Platform)
            {
                State = running.ContainsKey(avd.Name) ? DeviceState.Ready : DeviceState.Stopped,
                Detail = avd.Detail,
            })];
    }

    /// <summary>Running emulators by AVD name: adb's emulator serials, asked for their AVD's name.</summary>
    async Task<Dictionary<string, string>> RunningAsync(CancellationToken cancellationToken)
    {
        var running = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var device in (await AdbDevicesAsync(cancellationToken)).Where(d => d.IsEmulator && d.IsOnline))
        {
            var (code, text) = await AndroidSdk.CaptureAsync(Sdk.Adb!, ["-s", device.Serial, "emu", "avd", "name"],
                timeout: TimeSpan.FromSeconds(10), cancellationToken: cancellationToken);
            // The name comes first, then "OK".
            if (code == 0 && text.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0) is { } name)
                running[name] = device.Serial;
        }
        return running;
    }

    protected override async Task<string?> SerialAsync(DeviceInfo device, CancellationToken cancellationToken) =>
        (await RunningAsync(cancellationToken)).GetValueOrDefault(device.Id);

    public async Task StartAsync(DeviceInfo device, CancellationToken cancellationToken = default)
    {
        var emulator = Sdk.Emulator ?? throw new InvalidOperationException("The Android emulator wasn't found. Install it with Tools › Android › Install Android SDK Packages.");
        var pane = _output.GetPane("Android");
        pane.WriteLine($"Starting {device.Name}");
        var folder = Avds.Folder(Avds.Home(Environment.GetEnvironmentVariable!), device.Id);
        var image = folder is null ? null : Avds.ReadIni(Path.Combine(folder, "config.ini")).GetValueOrDefault("image.sysdir.1");
        // The emulator runs on after the IDE's call; its output goes to the pane.
        _ = ProcessRunner.RunAsync(emulator, ["-avd", device.Id], Path.GetDirectoryName(emulator),
            Sdk.ToolEnvironment(Sdk.RootFor(image)), pane, CancellationToken.None)
            .ContinueWith(_ => RaiseDevicesChanged(), TaskScheduler.Default);
        // Ready once adb sees it and it has finished booting.
        while (!cancellationToken.IsCancellationRequested)
        {
            await Task.Delay(2000, cancellationToken);
            if (await SerialAsync(device, cancellationToken) is { } serial
                && await Adb.ShellAsync(Sdk.Adb!, serial, ["getprop", "sys.boot_completed"], cancellationToken) == "1")
                break;
        }
        RaiseDevicesChanged();
    }

    public async Task StopAsync(DeviceInfo device, CancellationToken cancellationToken = default)
    {
        if (await SerialAsync(device, cancellationToken) is { } serial)
            await AndroidSdk.CaptureAsync(Sdk.Adb!, ["-s", serial, "emu", "kill"], cancellationToken: cancellationToken);
        RaiseDevicesChanged();
    }
}
