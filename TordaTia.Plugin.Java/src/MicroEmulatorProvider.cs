using TordaTia.Sdk;

namespace TordaTia.Plugin.Java;

/// <summary>
/// <para>
/// MicroEmulator runs MIDlets in a window. Its jars come from Maven Central, and each emulated
/// phone is a device of this provider.
/// </para>
/// <para>
/// It runs with a home directory of its own, which is also its working directory.
/// </para>
/// </summary>
internal sealed class MicroEmulatorProvider : JavaMeEmulatorProvider
{
    /// <summary>
    /// The version names the install folder and every jar URL, so changing it means a fresh
    /// download and new hashes for the three jars below.
    /// </summary>
    private const string Version = "2.0.4";
    private const string Maven = "https://repo1.maven.org/maven2/org/microemu";

    public MicroEmulatorProvider(IPluginContext context)
        : base(context)
    {
        Install = new EmulatorInstall(
            context,
            $"MicroEmulator {Version}",
            "LGPL",
            "0.8 MB",
            Path.Combine(DataFolder, $"microemulator-{Version}"),
            [
                new PinnedFile(new Uri($"{Maven}/microemulator/{Version}/microemulator-{Version}.jar"),
                    "dbd5f3eb8365d3e839d6a203149e0e3776fc1a0585e16ac1fc23f76c9fcae1c6",
                    "microemulator.jar", null),
                new PinnedFile(new Uri($"{Maven}/microemu-device-large/{Version}/microemu-device-large-{Version}.jar"),
                    "a8551f56ccb913d80d1b5e5e7e6a36f0ba846ec76c292f3f835b2ee6e471e3ab",
                    "microemu-device-large.jar", null),
                new PinnedFile(new Uri($"{Maven}/microemu-device-minimum/{Version}/microemu-device-minimum-{Version}.jar"),
                    "898cceff6c0c7c975dd14bee6fea06323435ae07c224a4facfe8e569660ada01",
                    "microemu-device-minimum.jar", null),
                .. JavaMeApis.MicroEmuJars,
            ],
            "Running MIDlets on this device");

        // Profile ids are "microemulator." plus the device id. Command looks the device up by the
        // same form, so the two must change together.
        Profiles = Devices.Select(d => new DeviceInfo("microemulator." + d.Id, d.Name, DeviceKind.Emulator,
            Platform)
        {
            Detail = $"{d.Size} · MicroEmulator {Version}",
        }).ToArray();
    }

    public override string Id => "microemulator";

    public override string Name => "MicroEmulator (Java ME)";

    public override IReadOnlyList<DeviceInfo> Profiles { get; }

    protected override EmulatorInstall Install { get; }

    protected override (IReadOnlyList<string> Arguments, string WorkingDirectory) Command(
        DeviceInfo device, MidletSuite? suite, string? jar, string? jad)
    {
        // First throws for an id that isn't one of Profiles.
        var character = Devices.First(d => "microemulator." + d.Id == device.Id);
        // Every phone shares this one home. It sits outside the versioned install folder, so its
        // contents outlast a version change.
        var home = Path.Combine(DataFolder, "microemulator-home");
        // The device.xml of the large and minimum phones lives in their device jar, so that
        // jar is on the path.
        var classpath = string.Join(Path.PathSeparator,
            new[] { "microemulator.jar", character.Jar }
                .Concat(JavaMeApis.MicroEmuJars.Select(j => j.FileName))
                .OfType<string>()
                .Select(Install.PathOf));

        var arguments = new List<string>(10)
        {
            "-Duser.home=" + home,
            "-cp", classpath,
            "org.microemu.app.Main",
            "--logCallLocation", "false",
            "--device", character.Path,
            "--impl", "org.microemu.cldc.file.FileSystem",
        };
        // A suite of one midlet starts from its class on the jar, with the jad for its
        // properties; anything else is opened as its jad.
        if (suite is { Midlets: { Count: 1 } midlets })
        {
            arguments.AddRange(["--appclasspath", jar!, midlets[0].ClassName, "--propertiesjad", jad!]);
        }
        else if (jad is not null)
        {
            arguments.Add(jad);
        }
        return (arguments, home);
    }

    /// <summary>
    /// These are ordinal prefix tests. A line is hidden only if its case and its tab-and-two-space
    /// indent match exactly.
    /// </summary>
    protected override bool Hide(string line)
        => line.StartsWith("arguments [[", StringComparison.Ordinal)
           || line.StartsWith("\t  org.microemu.", StringComparison.Ordinal);

    /// <summary>
    /// Profiles lists the phones in this order. A null Jar adds nothing to the class path. Both
    /// minimum phones share one jar and differ only in their device.xml.
    /// </summary>
    private static readonly (string Id, string Name, string Size, string Path, string? Jar)[] Devices =
    {
        ("default", "Default phone", "176×220, colour", "org/microemu/device/default/device.xml", null),
        ("large", "Large phone", "240×320, colour", "org/microemu/device/large/device.xml",
            "microemu-device-large.jar"),
        ("minimum", "Minimum phone", "128×128, 4 greys", "org/microemu/device/minimum/device.xml",
            "microemu-device-minimum.jar"),
        ("minimum-colour", "Minimum colour phone", "128×128, colour",
            "org/microemu/device/minimum/device-color.xml", "microemu-device-minimum.jar"),
        ("resizable", "Resizable screen", "176×220 to start; drag to resize",
            "org/microemu/device/resizable/device.xml", null),
    };
}
