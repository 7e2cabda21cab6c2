using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using TordaTia.Sdk;
using RiverBirch;

namespace TordaTia.Plugin.Android;

/// The Tools ▸ Android commands: install Google's command-line tools when no
/// Android SDK is there, install SDK packages, make emulators, and run an .apk
/// on an emulator or a connected device.
sealed class AndroidTools
{
    // The command-line tools, per host. A fixed version, with its checksums; a
    // drifted copy must not install.
    internal static readonly (string Os, string Archive, string Sha1, long Size)[] CommandLineTools =
    [
        ("windows", "commandlinetools-win-15859902_latest.zip", "b9862337a13e2809a5159dc3a08d058091bd59f6", 155_655_386L),
        ("macos-x64", "commandlinetools-mac_x86_64-15859902_latest.zip", "1a79e61677b99cb0ce622792713cbea7ff2dc5de", 156_281_494L),
        ("macos-arm64", "commandlinetools-mac_arm64-15859902_latest.zip", "c4e0dbc53f1a4ce04fc2b11d4e2c4675001a95af", 156_083_281L),
        ("linux", "commandlinetools-linux-15859902_latest.zip", "040d3996a65543d22ec4bf73e4c37aa37a8d4af4", 181_833_628L),
    ];
    const string TermsUrl = "https://developer.android.com/studio/terms";

    readonly IPluginContext Context;
    readonly AndroidSdk Sdk;
    readonly IReadOnlyList<IDeviceProvider> Providers;

    public AndroidTools(IPluginContext context, AndroidSdk sdk, IReadOnlyList<IDeviceProvider> providers)
    {
        Context = context;
        Sdk = sdk;
        Providers = providers;
    }

    IOutputPane Output => Context.Output.GetPane("Android");

    /// Tools ▸ Android ▸ Run .apk on Android Device. Picks the .apk, then either a
    /// device the Target Manager has chosen for the android kind (used without
    /// asking) or, with none chosen, asks which emulator or device runs it, then
    /// runs the app there.
    public async Task RunApkAsync()
    {
        var picked = await Context.Shell.Ui.Files.OpenFilesAsync(new OpenFileOptions("Run APK on Android Device")
            { Kinds = [new FileKind("Android apps", ["*.apk"], ["application/vnd.android.package-archive"])] });
        // Only the first picked file is used, and only when it has a local path; a cancelled
        // picker, an empty pick or a non-local file ends here.
        if (picked is not [{ LocalPath: { } apk }, ..]) return;

        var target = await ChooseDeviceAsync();
        // A null choice, from no device or a dismissed list, ends the command without starting
        // anything.
        if (target is not var (provider, device)) return;

        var output = Output;
        output.Activate();
        // False means another stoppable run holds the slot; nothing was started and the user is
        // told how to stop the other one.
        if (!await Context.Shell.RunStoppableAsync(stop => RunApkOnAsync(provider, device, apk, output, stop)))
            Context.Shell.SetStatus("Something is already running; stop it first (Shift+F5)");
    }

    async Task RunApkOnAsync(IDeviceProvider provider, DeviceInfo device, string apk, IOutputPane output, CancellationToken stop)
    {
        DeviceRun run;
        try
        {
            run = await provider.RunOnAsync(device, apk, stop);
        }
        catch (ApkSignatureMismatchException mismatch)
        {
            // A debug build replacing an installed release build (or the other way round): ask before uninstalling.
            var replace = await Context.Shell.ShowMessageAsync("Install Android App",
                $"{mismatch.PackageName} is already installed on {device.Name}, signed by a different certificate (a debug and a release build of the same app can't share the device). Uninstall it and install this build instead?",
                ["_Replace", "Cancel"]);
            // Any answer other than Replace leaves the installed app untouched.
            if (replace != "Replace") return;
            output.WriteLine($"Uninstalling {mismatch.PackageName}, whose signature doesn't match {Path.GetFileName(apk)}…");
            // The retry asks the provider to remove the mismatched app first; a failure on this
            // second attempt is not caught here.
            run = await provider.RunOnAsync(device, apk, stop, replaceMismatched: true);
        }
        // Stopping the run stops the app on the device.
        using (stop.Register(() => _ = run.StopAsync()))
        {
            // Runs until the session ends; disposing the registration afterwards keeps a later
            // stop from calling StopAsync on a finished run.
            await run.Completion;
        }
    }

    /// Which device gets the app. A target set in the Target Manager for the android
    /// kind wins; otherwise every emulator and every adb device is offered, booting
    /// or installing nothing.
    async Task<(IDeviceProvider Provider, DeviceInfo Device)?> ChooseDeviceAsync()
    {
        // A chosen target is used as it stands, whatever its state, and no list is built.
        if (Context.Devices.TargetFor("android") is { } target)
            return (target.Provider, target.Device);

        var devices = new List<(IDeviceProvider Provider, DeviceInfo Device)>();
        foreach (var provider in Providers)
            devices.AddRange((await provider.FindDevicesAsync(CancellationToken.None))
                .Select(d => (provider, d)));
        if (devices.Count == 0)
        {
            await Context.Shell.ShowMessageAsync("Android",
                "There's no Android emulator or device. Make an emulator with Targets › New Android Emulator…, or connect a device with USB debugging on.",
                "OK");
            return null;
        }
        // OrderBy is stable, so booted devices come first and the rest keep their provider order.
        devices = [.. devices.OrderBy(d => d.Device.State == DeviceState.Ready ? 0 : 1)];
        var chosen = await Context.Shell.ChooseAsync(
            "Run on which Android device? (Targets › Choose Target sets one for every run)",
            [.. devices.Select(d => new ChoiceItem(d.Device.Name, d.Device.Detail, d.Device.State.ToString()))]);
        // The chosen index points into the sorted list, so the list must be sorted before the
        // choices are built from it.
        return chosen is { } at ? devices[at] : null;
    }

    // ----- Tools ▸ Android ▸ New Android Emulator… ---------------------------

    /// Makes an emulator: a phone (one of avdmanager's device definitions, or a
    /// keypad phone) running one of the installed system images, made with the
    /// avdmanager command-line tool.
    public async Task NewEmulatorAsync()
    {
        // `system-images` lists every image an SDK holds, not just this computer's (one per ABI,
        // so the emulator of the wrong ABI is emulated and slow), the host's first.
        var images = Sdk.SystemImages().OrderBy(
            i => !i.EndsWith(";" + AndroidSdk.HostAbi, StringComparison.Ordinal)).ThenByDescending(i => i).ToList();
        if (images.Count == 0)
        {
            await Context.Shell.ShowMessageAsync("New Android Emulator",
                "No system image is installed in an Android SDK. Install one with Tools › Android › Install Android SDK Packages (for this computer, one for " + AndroidSdk.HostAbi + ").", "OK");
            return;
        }
        var which = await Context.Shell.ChooseAsync("System image (the Android version the emulator runs)",
            [.. images.Select(i => new ChoiceItem(ImageTitle(i), i,
                i.EndsWith(";" + AndroidSdk.HostAbi, StringComparison.Ordinal) ? "fast here" : "emulated: slow"))]);
        if (which is not { } imageAt) return;
        var image = images[imageAt];

        // The package id's ';' separators become a folder path, e.g.
        // system-images/android-36/google_apis/x86_64, so the tools run against the SDK root that
        // holds this image.
        var sdkRoot = Sdk.RootFor(image.Replace(';', Path.DirectorySeparatorChar));
        var avdmanager = Sdk.CommandLineTool("avdmanager");
        if (avdmanager is null)
        {
            await Context.Shell.ShowMessageAsync("New Android Emulator",
                "avdmanager wasn't found: install the Android SDK Command-line Tools (Tools › Android › Install Android SDK Packages).", "OK");
            return;
        }
        var environment = Sdk.ToolEnvironment(sdkRoot);

        // A keypad phone isn't an avdmanager device: it has no touch screen.
        var style = await Context.Shell.ChooseAsync("Kind of phone",
            [
                new ChoiceItem("Phone", "A touch-screen phone, modelled on one of avdmanager's"),
                new ChoiceItem("Keypad phone", "No touch screen: a D-pad, soft keys and the number keys, on a small screen",
                    "flip and candybar"),
            ]);
        if (style is not { } styleAt) return;
        // Index 1 is "Keypad phone"; this test depends on the order of the choice items above.
        if (styleAt == 1)
        {
            await NewKeypadEmulatorAsync(avdmanager, image, environment);
            return;
        }

        // The phones avdmanager ships, best match first. `list device` runs the JVM.
        var (listed, listOut) = await AndroidSdk.CaptureAsync(avdmanager,
            ["list", "device", "-c"], environment);
        // With -c, avdmanager prints one id per line. Lines with spaces are dropped as headers or
        // messages. Descending ordinal order puts "pixel_8" before "pixel_7".
        var phones = listOut.Split('\n').Select(l => l.Trim())
            .Where(l => l.Length > 0 && !l.Contains(' ') && (l.StartsWith("pixel", StringComparison.Ordinal)
                                                             || l.Contains("phone", StringComparison.Ordinal)))
            .OrderByDescending(l => l, StringComparer.Ordinal).ToList();
        // A failed run and an empty list are both shown with avdmanager's raw output.
        if (listed != 0 || phones.Count == 0)
        {
            Output.WriteLine(listOut);
            await Context.Shell.ShowMessageAsync("New Android Emulator",
                "avdmanager couldn't list its phones; see Output › Android. (It needs Java 17 or newer: Tools › Options › Android.)", "OK");
            return;
        }
        var chosenPhone = await Context.Shell.ChooseAsync("Phone to model",
            [.. phones.Select(p => new ChoiceItem(p.Replace('_', ' '), p))]);
        if (chosenPhone is not { } phoneAt) return;

        // For example "pixel_8_api_36"; with no android- part in the image, the suffix is empty,
        // giving "pixel_8_api_".
        var name = await PromptNameAsync(phones[phoneAt] + "_api_" + ImageApi(image));
        if (name is null) return;

        var output = Output;
        output.Activate();
        output.WriteLine($"Making the emulator {name}: {phones[phoneAt]}, {image}");
        if (await CreateAvdAsync(avdmanager, ["create", "avd", "-n", name, "-k", image, "-d", phones[phoneAt]], environment, output))
            Made(name);
    }

    /// A keypad phone: one of the keypad screens, made with avdmanager and then
    /// given its keypad settings. The soft keys, Call and End are sent with adb.
    async Task NewKeypadEmulatorAsync(string avdmanager, string image, IReadOnlyDictionary<string, string> environment)
    {
        var chosen = await Context.Shell.ChooseAsync("Screen",
            [.. KeypadScreen.All.Select(s => new ChoiceItem(s.Title, s.Detail, $"{s.Density} dpi"))]);
        if (chosen is not { } at) return;
        var screen = KeypadScreen.All[at];

        var name = await PromptNameAsync($"keypad_{screen.Width}x{screen.Height}_api_{ImageApi(image)}");
        if (name is null) return;

        var output = Output;
        output.Activate();
        output.WriteLine($"Making the keypad emulator {name}: {screen.Title}, {image}");
        if (!await CreateAvdAsync(avdmanager, ["create", "avd", "-n", name, "-k", image], environment, output)) return;

        // The AVD home comes from the environment, as avdmanager's own lookup would resolve it.
        var avdHome = Avds.Home(Environment.GetEnvironmentVariable);
        try
        {
            var folder = Avds.Folder(avdHome, name)
                ?? throw new IOException($"avdmanager made {name}, but its folder wasn't found in {avdHome}.");
            Avds.MakeKeypad(folder, screen);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            output.WriteLine(name + " was made, but not as a keypad phone: " + ex.Message);
            Context.Shell.SetStatus("The emulator was made without its keypad settings; see Output › Android");
            return;
        }
        output.WriteLine("Keys: the computer's arrow keys and Enter are the D-pad. The soft keys, Call and End are sent with adb: adb shell input keyevent KEYCODE_SOFT_LEFT (or KEYCODE_SOFT_RIGHT, KEYCODE_CALL, KEYCODE_ENDCALL).");
        Made(name);
    }

    async Task<string?> PromptNameAsync(string suggested)
    {
        var name = await Context.Shell.PromptAsync("New Android Emulator", "Name (letters, digits, '.', '_' and '-')", suggested);
        // A blank or cancelled prompt gives null. Every character outside ASCII letters, digits
        // and '-', '.' or '_' becomes '_', so " My Phone! " becomes "My_Phone_".
        return string.IsNullOrWhiteSpace(name) ? null
            : new string([.. name.Trim().Select(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_' ? c : '_')]);
    }

    async Task<bool> CreateAvdAsync(string avdmanager, string[] arguments, IReadOnlyDictionary<string, string> environment, IOutputPane output)
    {
        // avdmanager asks a question on its input; "no" answers it.
        var (code, text) = await AndroidSdk.CaptureAsync(avdmanager, arguments, environment, "no\n");
        output.WriteLine(text.Trim());
        if (code == 0) return true;
        Context.Shell.SetStatus("The emulator wasn't made; see Output › Android");
        return false;
    }

    /// Reports the new emulator and makes it a choice the Target Manager lists.
    void Made(string name)
    {
        Context.Shell.SetStatus("Made the emulator " + name + "; start it from Target Manager");
        // Only emulator providers list AVDs, so only they are told to refresh.
        foreach (var provider in Providers.OfType<AndroidEmulatorProvider>())
            provider.RaiseDevicesChanged();
    }

    /// <summary>
    /// "system-images;android-36;google_apis;x86_64" gives "36"; an id with no android- part gives
    /// null.
    /// </summary>
    static string? ImageApi(string image) =>
        image.Split(';').FirstOrDefault(p => p.StartsWith("android-", StringComparison.Ordinal)) is { } api
            ? api["android-".Length..] : null;

    /// "system-images;android-36;google_apis;x86_64" → "Android API 36 · google apis · x86_64".
    internal static string ImageTitle(string image)
    {
        var parts = image.Split(';');
        // An id with fewer than four parts is shown unchanged.
        return parts.Length < 4 ? image
            : $"Android API {parts[1].Replace("android-", "")} · {parts[2].Replace('_', ' ')} · {parts[3]}";
    }

    /// Tools ▸ Android ▸ Install Android SDK Packages: finds sdkmanager, downloads
    /// the command-line tools first when there's no SDK, and runs sdkmanager in the
    /// Terminal to install the packages.
    public async Task InstallPackagesAsync()
    {
        var sdkmanager = Sdk.CommandLineTool("sdkmanager");
        if (sdkmanager is null)
        {
            sdkmanager = await InstallCommandLineToolsAsync();
            if (sdkmanager is null) return;
        }
        // With no SDK found, this is the same default root the command-line tools were just
        // installed into.
        var root = Sdk.Root ?? DefaultRoot;
        var packages = new[]
        {
            "platform-tools", "emulator", "build-tools;36.0.0", "platforms;android-36",
            "system-images;android-36;google_apis;" + AndroidSdk.HostAbi,
        };

        // sdkmanager asks to accept each licence, which the Run pane can't answer, so it runs in the Terminal.
        // Confirmed first.
        var ok = await Context.Shell.ShowMessageAsync("Install Android SDK Packages",
            $"sdkmanager will install, into {root}:\n\n{string.Join("\n", packages)}\n\nIt runs in the Terminal and asks you to accept each package's licence there first.",
            "_Install", "Cancel");
        if (ok != "Install") return;
        // The tool's own folder is the working directory, and the environment points at the same
        // root as --sdk_root.
        Context.Shell.RunInTerminal("sdkmanager", sdkmanager, [$"--sdk_root={root}", "--install", .. packages],
            Path.GetDirectoryName(sdkmanager), Sdk.ToolEnvironment(root));
    }

    /// Where Android Studio puts the SDK on this kind of computer.
    static string DefaultRoot =>
        OperatingSystem.IsWindows()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Android", "Sdk")
            : OperatingSystem.IsMacOS()
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Android", "sdk")
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Android", "Sdk");

    /// Downloads Google's command-line tools into the default SDK root once the user
    /// agrees to the SDK's terms, checks them against their checksum, and returns
    /// their sdkmanager (null when they weren't installed).
    async Task<string?> InstallCommandLineToolsAsync()
    {
        // The key must match an Os entry in CommandLineTools, or First throws. Every host that is
        // neither Windows nor macOS uses the linux archive.
        var os = OperatingSystem.IsWindows() ? "windows"
            : OperatingSystem.IsMacOS() ? RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "macos-arm64" : "macos-x64"
            : "linux";
        var tools = CommandLineTools.First(t => t.Os == os);
        var root = DefaultRoot;
        var agreed = await Context.Shell.ShowMessageAsync("Android SDK",
            $"No Android SDK was found. TordaTia Studio can download Google's Android SDK Command-line Tools (about {tools.Size / 1_000_000L} MB) into {root}, then install the rest with sdkmanager.\n\n"
            + $"The Android SDK is Google's, under the Android Software Development Kit License Agreement ({TermsUrl}). Downloading it means you agree to those terms.",
            "_Agree and Download", "Cancel");
        if (agreed != "Agree and Download") return null;

        var output = Output;
        output.Activate();
        var target = Path.Combine(root, "cmdline-tools", "latest");
        var staging = Path.Combine(root, "cmdline-tools", ".partial");
        try
        {
            var uri = new Uri("https://dl.google.com/android/repository/" + tools.Archive);
            output.WriteLine($"Downloading {uri}");
            Context.Shell.SetStatus("Downloading the Android SDK Command-line Tools…");
            // A timeout surfaces as TaskCanceledException, which the catch below handles.
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(20) };
            // The whole archive is held in memory, so nothing reaches the disk until its checksum
            // matches.
            var archive = await http.GetByteArrayAsync(uri);
            // Lower-case hex, to compare with the lower-case checksums in the table.
            var sha1 = Convert.ToHexString(SHA1.HashData(archive)).ToLowerInvariant();
            if (sha1 != tools.Sha1)
                throw new InvalidDataException($"Checksum mismatch for {uri}: expected {tools.Sha1}, got {sha1}. The download was discarded.");

            // A staging folder left by an earlier failed run is removed first, because extraction
            // will not overwrite existing files.
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
            // Extracting to staging means a failed extraction never leaves a half-written
            // "latest".
            ZipFile.ExtractToDirectory(new MemoryStream(archive), staging);
            // Directory.Move needs a free destination, so any earlier install is removed.
            if (Directory.Exists(target)) Directory.Delete(target, true);
            Directory.Move(Path.Combine(staging, "cmdline-tools"), target);
            // The scripts in bin must be executable. The execute bits are added to each file's
            // existing mode, keeping its other bits.
            if (!OperatingSystem.IsWindows())
                foreach (var file in Directory.EnumerateFiles(Path.Combine(target, "bin")))
                    File.SetUnixFileMode(file, File.GetUnixFileMode(file)
                        | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);

            output.WriteLine("Installed the command-line tools in " + target + ".");
            // On Windows, sdkmanager is a .bat script.
            return Path.Combine(target, "bin", "sdkmanager" + (OperatingSystem.IsWindows() ? ".bat" : ""));
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException
                                       or UnauthorizedAccessException or TaskCanceledException)
        {
            output.WriteLine("The command-line tools couldn't be installed: " + ex.Message);
            Context.Shell.SetStatus("The Android SDK wasn't installed; see Output › Android");
            return null;
        }
        finally
        {
            // Runs on success and on failure; after a successful move, only what the archive held
            // besides cmdline-tools is left here.
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
        }
    }
}
