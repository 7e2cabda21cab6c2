/*
 * Runs the Android plug-in through a recording context against a temporary SDK folder. In that
 * folder adb is a shell script that logs each invocation and prints canned answers for the device
 * list, the emulator name lookup and an install that fails. The constructor builds the folder,
 * links the system aapt2 into it when that file exists, activates the plug-in, and points the
 * sdkPath option and the AVD home at the folder. Tests then ask the registered device providers
 * for devices and run an APK built on the fly. They also check the adb and aapt2 output parsers
 * directly.
 */
using TordaTia.Plugin.Android;
using TordaTia.Sdk;
using TordaTia.Tests;

namespace TordaTia.Plugin.Android.Tests;

/// <summary>
/// The plug-in as the shell activates it, against an SDK folder whose adb is a script that answers as adb does
/// for one running emulator, one phone and one unauthorised phone, and whose aapt2 is Debian's.
/// </summary>
public sealed class AndroidPluginTests : IDisposable
{
    /// <summary>
    /// The APK tests skip unless both files exist, because aapt2 link needs the framework resources
    /// to compile the manifest.
    /// </summary>
    const string DebianAapt2 = "/usr/lib/android-sdk/build-tools/debian/aapt2";
    const string FrameworkRes = "/usr/share/android-framework-res/framework-res.apk";

    /// <summary>
    /// Each test instance gets a fresh folder, and Dispose deletes it together with everything the
    /// test wrote.
    /// </summary>
    readonly string _root = Directory.CreateTempSubdirectory("android").FullName;
    readonly RecordingPluginContext _context;
    /// <summary>
    /// Every argument list the fake adb receives is appended here as one line, so tests can check
    /// which commands ran.
    /// </summary>
    readonly string _adbLog;

    public AndroidPluginTests()
    {
        var sdk = Directory.CreateDirectory(Path.Combine(_root, "sdk")).FullName;
        _adbLog = Path.Combine(_root, "adb.log");
        var adb = Path.Combine(Directory.CreateDirectory(Path.Combine(sdk, "platform-tools")).FullName, "adb");
        // In the $$ raw string only {{ }} interpolates, so the shell's $@ and $* stay literal. The
        // case matches the joined arguments: the device list has one emulator, one USB phone and
        // one unauthorised device, the name lookup answers with CRLF lines, and any install fails
        // with exit code 1. ReplaceLineEndings forces LF so sh never sees a carriage return.
        File.WriteAllText(adb, $$"""
            #!/bin/sh
            echo "$@" >> '{{_adbLog}}'
            case "$*" in
              "devices -l") printf 'List of devices attached\nemulator-5554          device product:sdk_gphone64 model:sdk_gphone64_x86_64 transport_id:1\nR58M123 device usb:1-1 product:a52 model:SM_A525F device:a52q transport_id:2\nZX1 unauthorized usb:1-2 transport_id:3\n' ;;
              "-s emulator-5554 emu avd name") printf 'Pixel_8\r\nOK\r\n' ;;
              *" install "*) echo 'Failure [INSTALL_FAILED_UPDATE_INCOMPATIBLE: Package com.example.hello signatures do not match]'; exit 1 ;;
            esac
            """.ReplaceLineEndings("\n"));
        // This is mode 0755 (rwxr-xr-x); without the execute bit the script could not be started
        // as a program.
        File.SetUnixFileMode(adb, (UnixFileMode)0b111_101_101);
        if (File.Exists(DebianAapt2))
        {
            // Puts aapt2 under a versioned build-tools folder, where an installed SDK keeps it.
            Directory.CreateDirectory(Path.Combine(sdk, "build-tools", "36.0.0"));
            File.CreateSymbolicLink(Path.Combine(sdk, "build-tools", "36.0.0", "aapt2"), DebianAapt2);
        }

        _context = new RecordingPluginContext("tordatia.android", _root);
        new AndroidPlugin().Activate(_context);
        // Points the plug-in's sdkPath option at the fake SDK, so every adb call reaches the
        // script.
        _context.Values["sdkPath"] = sdk;
        // This environment variable is process-wide. It makes emulator listings read the AVDs that
        // MakeAvd writes into this test's folder.
        Environment.SetEnvironmentVariable("ANDROID_AVD_HOME", Path.Combine(_root, "avd"));
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Single throws if no registered provider, or more than one, has the id.
    /// </summary>
    IDeviceProvider Provider(string id) => _context.All<IDeviceProvider>().Single(p => p.Id == id);

    /// <summary>
    /// Writes an AVD in the usual layout: a name.avd folder holding config.ini, plus a name.ini
    /// beside it whose path= line points at that folder and whose target gives the API level.
    /// </summary>
    void MakeAvd(string name, string config)
    {
        var folder = Directory.CreateDirectory(Path.Combine(_root, "avd", name + ".avd")).FullName;
        File.WriteAllText(Path.Combine(folder, "config.ini"), config);
        File.WriteAllText(Path.Combine(_root, "avd", name + ".ini"), $"path={folder}\ntarget=android-35\n");
    }

    [Fact]
    public void ActivatingRegistersTheOptionsProvidersAndCommands()
    {
        Assert.Equal(["sdkPath", "javaPath"], _context.All<OptionsPage>().Single().Options.Select(o => o.Key));
        Assert.Equal(["avd", "adb"], _context.All<IDeviceProvider>().Select(p => p.Id));
        Assert.Equal(["android.newEmulator", "android.installPackages", "android.runApk"], _context.All<CommandDefinition>().Select(c => c.Id));
    }

    [Fact]
    public async Task ConnectedDevicesAreListedFromAdb()
    {
        var devices = await Provider("adb").FindDevicesAsync(CancellationToken.None);
        // The emulator line is left to the avd provider, so only the two phones appear.
        // Underscores in the model become spaces. The unauthorised device has no model, so its
        // serial serves as its name and it counts as offline.
        Assert.Equal([("R58M123", "SM A525F", DeviceState.Ready), ("ZX1", "ZX1", DeviceState.Offline)],
            devices.Select(d => (d.Id, d.Name, d.State)));
        Assert.All(devices, d => Assert.Equal(("android", DeviceKind.Physical), (d.Platform, d.Kind)));
        Assert.Contains("unauthorized", devices[1].Detail);
    }

    [Fact]
    public async Task EmulatorsAreTheAvdFolderWithTheRunningOneReady()
    {
        MakeAvd("Pixel_8", "abi.type=x86_64\nimage.sysdir.1=system-images/android-35/google_apis/x86_64/\nhw.lcd.width=1080\nhw.lcd.height=2400\n");
        MakeAvd("Keypad", "avd.ini.displayname=Keypad phone\nhw.screen=no-touch\nhw.lcd.width=240\nhw.lcd.height=320\n");
        var devices = await Provider("avd").FindDevicesAsync(CancellationToken.None);
        // The list is ordered by id. The name is avd.ini.displayname when present, otherwise the
        // id with spaces for underscores. Only Pixel_8 is ready, because the fake adb reports that
        // AVD name for emulator-5554.
        Assert.Equal([("Keypad", "Keypad phone", DeviceState.Stopped), ("Pixel_8", "Pixel 8", DeviceState.Ready)],
            devices.Select(d => (d.Id, d.Name, d.State)));
        // hw.screen=no-touch shows as "keypad", target android-35 gives "API 35", and the LCD size
        // follows. The x86_64 image adds its ABI to the detail instead.
        Assert.Equal("keypad · API 35 · 240×320", devices[0].Detail);
        Assert.Equal("API 35 · x86_64 · 1080×2400", devices[1].Detail);
    }

    [Fact]
    public async Task AnApkSignedByAnotherCertificateIsReportedAndReplacedOnRequest()
    {
        Assert.SkipUnless(File.Exists(DebianAapt2) && File.Exists(FrameworkRes), "needs Debian's aapt2 and android-framework-res");
        var apk = await BuildApkAsync();
        var phone = (await Provider("adb").FindDevicesAsync(CancellationToken.None))[0];

        // The failed install surfaces as a mismatch exception carrying the package name, and
        // without the flag nothing is uninstalled.
        var mismatch = await Assert.ThrowsAsync<ApkSignatureMismatchException>(() => Provider("adb").RunOnAsync(phone, apk, CancellationToken.None));
        Assert.Equal("com.example.hello", mismatch.PackageName);
        Assert.DoesNotContain("uninstall", File.ReadAllText(_adbLog));

        // With replaceMismatched the provider uninstalls the package on that serial and installs
        // again. The fake install still fails, so the exception comes back.
        await Assert.ThrowsAsync<ApkSignatureMismatchException>(() => Provider("adb").RunOnAsync(phone, apk, CancellationToken.None, replaceMismatched: true));
        Assert.Contains("-s R58M123 uninstall com.example.hello", File.ReadAllText(_adbLog));
    }

    [Fact]
    public async Task AaptReadsAnApksPackageAndLaunchActivity()
    {
        Assert.SkipUnless(File.Exists(DebianAapt2) && File.Exists(FrameworkRes), "needs Debian's aapt2 and android-framework-res");
        var (_, badging) = await AndroidSdk.CaptureAsync(DebianAapt2, ["dump", "badging", await BuildApkAsync()]);
        Assert.Equal(new ApkInfo("com.example.hello", "com.example.hello.MainActivity"), Adb.ParseBadging(badging));
        // Badging without a launchable-activity line gives a null activity, and text without a
        // package line gives null.
        Assert.Equal(new ApkInfo("com.example.lib", null), Adb.ParseBadging("package: name='com.example.lib' versionCode='1'\n"));
        Assert.Null(Adb.ParseBadging("ERROR: dump failed"));
    }

    [Fact]
    public void AdbDeviceLinesKeepTwoWordStatesAndModels()
    {
        // The daemon notice, the header and a line with no state are all skipped. A state may be
        // two words, and the model's underscore becomes a space.
        var devices = Adb.ParseDevices("* daemon started successfully\nList of devices attached\nABC no permissions usb:1-1 model:Nexus_5\nlonely\n");
        Assert.Equal([new AdbDevice("ABC", "no permissions", "Nexus 5")], devices);
    }

    async Task<string> BuildApkAsync()
    {
        // The manifest declares one exported launcher activity, so badging reports a launchable
        // activity for the APK.
        var manifest = Path.Combine(_root, "AndroidManifest.xml");
        File.WriteAllText(manifest, """
            <manifest xmlns:android="http://schemas.android.com/apk/res/android" package="com.example.hello">
              <application android:label="Hello">
                <activity android:name=".MainActivity" android:exported="true">
                  <intent-filter>
                    <action android:name="android.intent.action.MAIN" />
                    <category android:name="android.intent.category.LAUNCHER" />
                  </intent-filter>
                </activity>
              </application>
            </manifest>
            """);
        var apk = Path.Combine(_root, "hello.apk");
        // -I links against the framework resources so the android: attributes resolve. Exit code 0
        // means the APK was written.
        Assert.Equal(0, await ProcessRunner.RunAsync(DebianAapt2, ["link", "--manifest", manifest, "-I", FrameworkRes, "-o", apk]));
        return apk;
    }
}
