using TordaTia.Sdk;

namespace TordaTia.Plugin.Java;

/// <summary>
/// <para>
/// FreeJ2ME-Plus runs MIDP games in a window of its own. It runs one jar per process, given on
/// the command line with the size of its screen, and each screen gets a working directory of
/// its own.
/// </para>
/// <para>
/// Its release is a zip archive, from which freej2me.jar is installed.
/// </para>
/// </summary>
internal sealed class FreeJ2meProvider : JavaMeEmulatorProvider
{
    private const string Version = "1.52";
    /// <summary>
    /// Id is both the suffix of the profile id and the name of the screen's working directory.
    /// Width and Height go on the command line.
    /// </summary>
    private static readonly (string Id, string Name, int Width, int Height)[] Screens =
    {
        ("240x320", "240×320 (QVGA)", 240, 320),
        ("176x208", "176×208 (Nokia S60)", 176, 208),
        ("128x160", "128×160 (Nokia Series 40)", 128, 160),
        ("320x240", "320×240 (landscape)", 320, 240),
    };

    public FreeJ2meProvider(IPluginContext context)
        : base(context)
    {
        Install = new EmulatorInstall(context,
            $"FreeJ2ME-Plus {Version}",
            "GPLv3",
            "2 MB",
            Path.Combine(DataFolder, $"freej2me-plus-{Version}"),
            new[]
            {
                new PinnedFile(
                    new Uri($"https://github.com/TASEmulators/freej2me-plus/releases/download/{Version}/freej2me-v{Version}.zip"),
                    "27eb4f51d4201b6f7682ed0259d08d86e0410d41f572412812fe1ae928df9688",
                    "freej2me.jar",
                    "freej2me.jar"),
            },
            "Running MIDlets on this device");

        Profiles = Screens.Select(s => new DeviceInfo("freej2me." + s.Id, s.Name, DeviceKind.Emulator,
            Platform)
        {
            Detail = "FreeJ2ME-Plus " + Version,
        }).ToArray();
    }

    public override string Id => "freej2me-plus";

    public override string Name => "FreeJ2ME-Plus (Java ME games)";

    public override IReadOnlyList<DeviceInfo> Profiles { get; }

    protected override EmulatorInstall Install { get; }

    protected override bool JadBesideJar => true;

    internal Task<bool> EnsureInstalledAsync(IOutputPane output) => Install.EnsureAsync(output);

    internal string? Jar => Install.PathOf("freej2me.jar");

    protected override (IReadOnlyList<string> Arguments, string WorkingDirectory) Command(
        DeviceInfo device, MidletSuite? suite, string? jar, string? jad)
    {
        // Profile ids are "freej2me." plus the screen Id, and First throws for any other id.
        var screen = Screens.First(s => "freej2me." + s.Id == device.Id);
        List<string> arguments =
        [
            "-Dfile.encoding=ISO_8859_1",
            "-jar", Install.PathOf("freej2me.jar")!,
        ];
        if (jar is not null)
        {
            arguments.AddRange(new[]
            {
                new Uri(jar).AbsoluteUri, "0", $"{screen.Width}", $"{screen.Height}", "2",
            });
        }
        // For example DataFolder/freej2me/240x320, so each screen keeps its own files.
        return (arguments, Path.Combine(DataFolder, "freej2me", screen.Id));
    }
}
