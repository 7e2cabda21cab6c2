using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using TordaTia.Sdk;

namespace TordaTia.Plugin.DotNet;

/// <summary>
/// .NET for Android apps: the dotnet CLI builds them (the .NET SDK's android workload must be installed), an android
/// target device installs and starts the APK, and Mono's debugger attaches to it.
/// </summary>
internal sealed class DotNetAndroidProvider(IPluginContext context) : IBuildProvider, IDebugProvider
{
    private const string Platform = "android";

    // A project folder longer than this gets the long-path hint when a Windows build fails.
    private const int LongPath = 100;

    /// <summary>
    /// Set only once the workload is found, so a missing workload is asked about again on every
    /// build until it's installed.
    /// </summary>
    private bool _workloadChecked;

    public string Id => "dotnet-android";

    public string DisplayName => ".NET for Android";

    public int GetAffinity(BuildContext buildContext) => Target(buildContext) is null ? 0 : 125;

    /// <summary>
    /// The startup project and its android framework: the chosen framework when it's an android one, else the
    /// project's android framework when it's the only one it declares or an android target device is chosen.
    /// </summary>
    private (string Project, string Framework)? Target(BuildContext buildContext)
    {
        // A startup project is used only when it's a project file that exists; otherwise one is
        // searched for.
        var project = buildContext.StartupProject is { } p && DotNetBuildProvider.IsProjectFile(p) && File.Exists(p)
            ? p
            : DotNetBuildProvider.FindStartupProject(buildContext);

        if (project is null ||
            AndroidFramework(project) is not var (detected, singleFramework))
        {
            return null;
        }

        var framework = buildContext.TargetFramework;
        if (framework is not null)
        {
            // A chosen framework that isn't an android one turns this provider down, even when the
            // project also declares android.
            return framework.Contains("-android", StringComparison.OrdinalIgnoreCase) ? (project, framework) : null;
        }

        // A project declaring several frameworks is taken here only when an android target device
        // is chosen.
        return singleFramework || context.Devices.TargetFor(Platform) is not null ? (project, detected) : null;
    }

    /// <summary>The first android framework declared in the project, and whether it declares only that one.</summary>
    internal static (string Framework, bool Single)? AndroidFramework(string project)
    {
        var frameworks = DotNetBuildProvider.DeclaredFrameworks(project);
        var android = frameworks.FirstOrDefault(
            f => f.Contains("-android", StringComparison.OrdinalIgnoreCase));

        // Single is true only when exactly one framework is declared.
        return android is null ? null : (android, frameworks.Count == 1);
    }

    private static string[] Configuration(BuildContext buildContext) => DotNetBuildProvider.ConfigurationArguments(buildContext);

    public async Task<int> BuildAsync(BuildContext buildContext, IOutputPane output, CancellationToken cancellationToken)
    {
        // Callers rely on the affinity check having found a target; a null here throws
        // InvalidOperationException.
        var (project, framework) = Target(buildContext)!.Value;

        if (!await EnsureWorkloadAsync(output, cancellationToken).ConfigureAwait(false))
        {
            return 1;
        }

        // On Windows the SDK pins the android SDK and the JDK under Visual Studio's folders (by version, rarely the
        // newest), and the resource tool (aapt2) chokes on long paths there (APT2098/APT2261). Where an existing
        // SDK can build, its own paths win by SdkProperties' rules, and the long-path hint has the workarounds.
        List<string> arguments =
        [
            "build",
            project,
            "-f", framework,
            "-nologo",
            .. Configuration(buildContext),

            // The assemblies go into the APK, so the installed APK runs on its own.
            "-p:EmbedAssembliesIntoApk=true",
        ];

        arguments.AddRange(await SdkPropertiesAsync(project, framework, cancellationToken).ConfigureAwait(false));

        // The build runs in the project's folder.
        var exit = await ProcessRunner.RunAsync("dotnet", arguments, Path.GetDirectoryName(project), output, cancellationToken)
            .ConfigureAwait(false);
        // The hint is written only for a failed build on Windows whose project folder is over
        // LongPath characters.
        if (exit != 0 && OperatingSystem.IsWindows() && Path.GetDirectoryName(project)!.Length > LongPath)
        {
            output.WriteLine(
                $"The project's folder has a long path ({Path.GetDirectoryName(project)!.Length} characters). " +
                "Android's resource tool (aapt2) fails on long paths on Windows (APT2098, APT2261 errors): move " +
                "the project somewhere shorter, such as C:\\src.");
        }

        return exit;
    }

    public async Task<int> CleanAsync(BuildContext buildContext, IOutputPane output, CancellationToken cancellationToken)
    {
        var (project, framework) = Target(buildContext)!.Value;

        List<string> arguments =
        [
            "clean",
            project,
            "-f", framework,
            "-nologo",

            .. Configuration(buildContext),
        ];

        arguments.AddRange(await SdkPropertiesAsync(project, framework, cancellationToken).ConfigureAwait(false));

        return await ProcessRunner.RunAsync(
            "dotnet",
            arguments,
            Path.GetDirectoryName(project),
            output,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Properties that make an existing Android SDK and JDK win over the workload's defaults, the SDK chosen for the
    /// API level of the project's target platform.
    /// </summary>
    internal static async Task<List<string>> SdkPropertiesAsync(
        string project, string framework, CancellationToken cancellationToken)
    {
        // TargetPlatformVersion "34.0" gives 34. When it's missing or its first part isn't a
        // number, the level is null and any SDK with a platform will do.
        var apiLevel = (await PropertiesAsync(
            project,
            ["TargetPlatformVersion"],
            [$"-p:TargetFramework={framework}"],
            cancellationToken).ConfigureAwait(false))
            .GetValueOrDefault("TargetPlatformVersion") is { Length: > 0 } version &&
            int.TryParse(version.Split('.')[0], out var major)
            ? major
            : (int?)null;

        return SdkProperties(apiLevel);
    }

    /// <summary>Asks <c>dotnet workload list</c> whether android is installed, and offers to install it.</summary>
    private async Task<bool> EnsureWorkloadAsync(IOutputPane output, CancellationToken cancellationToken)
    {
        if (_workloadChecked)
        {
            return true;
        }

        var capture = new CapturePane();
        // The exit code is ignored: only the listed rows decide.
        await ProcessRunner.RunAsync("dotnet", ["workload", "list"], null, capture, cancellationToken).ConfigureAwait(false);

        if (HasAndroidWorkload(capture.Text))
        {
            // The assignment caches the success and returns true.
            return _workloadChecked = true;
        }

        var answer = await context.Shell
            .ShowMessageAsync(
                ".NET for Android",
                "Building .NET for Android apps needs the .NET SDK's android workload, which isn't installed.\n\n" +
                "Install it now (dotnet workload install android, in the Terminal)? A .NET installed for all users " +
                "asks for an administrator.",
                "_Install",
                "Cancel")
            .ConfigureAwait(false);
        if (answer == "Install")
        {
            // The install runs on its own in the Terminal, so this build still fails and the user
            // builds again once it has finished.
            context.Shell.RunInTerminal(
                "dotnet workload install android",
                "dotnet",
                ["workload", "install", Platform],
                Environment.CurrentDirectory);
        }

        output.WriteLine("The android workload isn't installed: build again once `dotnet workload install android` has finished.");
        return false;
    }

    /// <summary>Whether <c>dotnet workload list</c>'s output lists the android workload (its rows are the ids).</summary>
    internal static bool HasAndroidWorkload(string list) => HasWorkload(list, Platform);

    /// <summary>Whether <c>dotnet workload list</c>'s output lists a workload (its rows are the ids).</summary>
    internal static bool HasWorkload(string list, string id) =>
        list.Split('\n').Any(l => l.TrimStart().StartsWith(id + " ", StringComparison.Ordinal));

    /// <summary>The SDK directory to pin (a preferred API level's platform, else any installed one), and a JDK 17 to 21.</summary>
    internal static List<string> SdkProperties(
        int? apiLevel,
        Func<string, string?>? environment = null,
        IReadOnlyList<string>? sdks = null,
        IReadOnlyList<string>? jdks = null)
    {
        // ANDROID_HOME, ANDROID_SDK_ROOT and JAVA_HOME, when set, already choose the SDK and the JDK.
        environment ??= Environment.GetEnvironmentVariable;
        List<string> arguments = [];

        // Nothing is pinned when either SDK variable is set. Otherwise the first candidate holding
        // the API level's platform wins: level 34 matches android-34 or android-34.1 but not
        // android-340. Failing that, the first candidate with any platform wins, and with none
        // there's no property.
        if (string.IsNullOrEmpty(environment("ANDROID_HOME")) &&
            string.IsNullOrEmpty(environment("ANDROID_SDK_ROOT")) &&
            (sdks ?? (OperatingSystem.IsWindows()
                ? [
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Android", "Sdk"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Android", "android-sdk"),
                ]
                : OperatingSystem.IsMacOS()
                    ? [Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Android", "sdk")]
                    : [Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Android", "Sdk")])) is var candidates &&
            (candidates.FirstOrDefault(sdk => apiLevel is { } level && PlatformsIn(sdk).Any(p => p == $"android-{level}" || p.StartsWith($"android-{level}.", StringComparison.Ordinal))) ??
                candidates.FirstOrDefault(sdk => PlatformsIn(sdk).Any())) is { } chosen)
        {
            // The property pins this SDK over the workload's default.
            arguments.Add("-p:AndroidSdkDirectory=" + chosen);
        }

        if (string.IsNullOrEmpty(environment("JAVA_HOME")))
        {
            jdks ??= Jdks();
            // The first JDK in list order that has javac and a major version from 17 to 21 wins,
            // so Visual Studio's come before Android Studio's.
            if (jdks.FirstOrDefault(
                    jdk => File.Exists(Path.Combine(jdk, "bin", OperatingSystem.IsWindows() ? "javac.exe" : "javac")) &&
                           JdkMajor(jdk) is >= 17 and <= 21) is { } jdk)
            {
                // The property pins this JDK over the workload's default.
                arguments.Add("-p:JavaSdkDirectory=" + jdk);
            }
        }

        return arguments;
    }

    /// <summary>The JDKs to look for: Visual Studio's and Android Studio's on Windows, Android Studio's elsewhere.</summary>
    internal static List<string> Jdks()
    {
        if (!OperatingSystem.IsWindows())
        {
            return OperatingSystem.IsMacOS()
                ? ["/Applications/Android Studio.app/Contents/jbr/Contents/Home"]
                : [
                    // Android Studio under /opt, and in the home folder
                    "/opt/android-studio/jbr",
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "android-studio", "jbr"),
                ];
        }

        // Visual Studio's JDKs come first, newest first, ahead of Android Studio's.
        List<string> jdks = [.. VisualStudioJdks()];

        // Android Studio's own JDK
        jdks.Add(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "Android",
            "Android Studio",
            "jbr"));

        return jdks;
    }

    /// <summary>Visual Studio's Android workload JDKs, newest first.</summary>
    private static IEnumerable<string> VisualStudioJdks()
    {
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Android", "openjdk");

        // Comparer<int?> sorts null below every number, so JDKs whose release file can't be read
        // come last.
        return Directory.Exists(root)
            ? Directory.EnumerateDirectories(root, "jdk-*").OrderByDescending(JdkMajor)
            : [];
    }

    /// <summary>A JDK's major version, from the JAVA_VERSION line of its <c>release</c> file; null when it can't be read.</summary>
    internal static int? JdkMajor(string jdk)
    {
        try
        {
            // The major version is the part before the first dot, e.g. JAVA_VERSION="17.0.9" gives
            // 17. An older "1.8.0_392" gives 1, which the 17 to 21 check rejects.
            return File.ReadLines(Path.Combine(jdk, "release"))
                .FirstOrDefault(l => l.StartsWith("JAVA_VERSION=", StringComparison.Ordinal)) is { } java &&
                int.TryParse(java["JAVA_VERSION=".Length..].Trim('"').Split('.')[0], out var version)
                ? version
                : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>The platforms a SDK installs, by their directory names (android-&lt;api&gt;, version folders too).</summary>
    internal static IEnumerable<string> PlatformsIn(string sdk) =>
        Directory.Exists(Path.Combine(sdk, "platforms"))
            ? Directory.EnumerateDirectories(Path.Combine(sdk, "platforms")).Select(Path.GetFileName).OfType<string>()
            : [];

    /// <summary>Reads MSBuild's errors and warnings out of the build's output.</summary>
    public IBuildOutputParser CreateOutputParser(BuildContext buildContext) =>
        new MsBuildOutputParser(buildContext.WorkspaceRoot ?? Path.GetDirectoryName(buildContext.ActiveFile));

    /// <summary>Builds, installs and starts the app without a debugger, until it ends or the run is cancelled.</summary>
    public async Task<int> RunAsync(BuildContext buildContext, IOutputPane output, CancellationToken cancellationToken)
    {
        if (await StartAsync(buildContext, debug: false, output, cancellationToken).ConfigureAwait(false) is not { } run)
        {
            return 1;
        }

        // Cancelling stops the app. The run reports 0 once the app ends, whatever the app's own
        // exit was.
        using var registration = cancellationToken.Register(() => run.StopAsync());
        await run.Completion.ConfigureAwait(false);
        return 0;
    }

    /// <summary>An output pane that keeps what's written to it, for reading a command's output.</summary>
    internal sealed class CapturePane : IOutputPane
    {
        /// <summary>
        /// Writes and reads both lock the builder, so a read never sees a half-appended write.
        /// </summary>
        private readonly StringBuilder _text = new();

        public string Text
        {
            get
            {
                lock (_text)
                {
                    return _text.ToString();
                }
            }
        }

        public string Name => "capture";

        public void Write(string text)
        {
            lock (_text)
            {
                _text.Append(text);
            }
        }

        /// <summary>
        /// Lines end in "\n" on every OS, matching the '\n' splits used to read the captured text.
        /// </summary>
        public void WriteLine(string text = "") => Write(text + "\n");

        /// <summary>
        /// Clear keeps the captured text.
        /// </summary>
        public void Clear()
        {
        }

        public void Activate()
        {
        }
    }

    /// <summary>Starts the app waiting for Mono's debugger and launches the debug adapter to attach to it; null when
    /// it can't be debugged.</summary>
    public async Task<DebugLaunch?> PrepareAsync(
        BuildContext buildContext, IOutputPane output, CancellationToken cancellationToken)
    {
        var (project, framework) = Target(buildContext)!.Value;
        var name = Path.GetFileNameWithoutExtension(project);
        var adapter = Path.Combine(context.PluginDirectory, "mono-debugger", "TordaTia.MonoDebugAdapter.dll");
        // The adapter is checked before anything is built, so a missing adapter fails without a
        // build.
        if (!File.Exists(adapter))
        {
            output.WriteLine($"TordaTia Studio's Mono debugger is missing ({adapter}); reinstall the .NET plugin.");
            return null;
        }

        // The runtime, and whether the configuration carries the debugger, evaluated for this framework and the
        // chosen configuration
        List<string> arguments = [$"-p:TargetFramework={framework}", .. MsBuildProperties(Configuration(buildContext))];
        // The runtime checks use the same framework and configuration as the build, so the
        // evaluation and the build agree.
        var evaluation = await PropertiesAsync(
            project,
            ["UseMonoRuntime", "AndroidUseDebugRuntime"],
            [.. arguments],
            cancellationToken).ConfigureAwait(false);
        // These problems are found before the build, so an app that can't be debugged is never
        // built or started.
        if (MonoDebugProblem(name, evaluation) is { } problem)
        {
            output.WriteLine(problem);
            return null;
        }

        // The app is built, installed and started waiting for the debugger, which then attaches to its port
        if (await StartAsync(buildContext, debug: true, output, cancellationToken).ConfigureAwait(false) is not { } run)
        {
            return null;
        }

        if (run.DebugPort is not { } port)
        {
            // The device's provider started the app without a debugger port
            output.WriteLine($"{name} started, but not waiting for a debugger: the Android device's provider doesn't offer Mono's.");
            // The app is stopped so it isn't left running on the device.
            await run.StopAsync().ConfigureAwait(false);
            return null;
        }

        var target = new JsonObject
        {
            ["name"] = name,
            ["host"] = "127.0.0.1",
            ["port"] = port,
            ["timeout"] = 90,
        };
        // "dotnet" runs the debug adapter, which attaches to the app's port
        var adapterHost = DebugAdapter.Process("dotnet", new[] { adapter });

        // Ending the debug session stops the app on the device.
        return new DebugLaunch(adapterHost, "mono", target)
        {
            Request = "attach",
            Name = name,
            Ended = run.StopAsync,
        };
    }

    /// <summary>The reason the Mono debugger can't debug this evaluated project's configuration, or null when it can.</summary>
    internal static string? MonoDebugProblem(string name, IReadOnlyDictionary<string, string> properties)
    {
        // Only an explicit "false" counts; a missing or empty property doesn't block debugging.
        if (string.Equals(properties.GetValueOrDefault("UseMonoRuntime"), "false", StringComparison.OrdinalIgnoreCase))
        {
            return $"{name} runs on CoreCLR (UseMonoRuntime is false, the default from .NET 11). Debugging CoreCLR on an " +
                "Android device needs Microsoft's own debugger, which isn't open, so TordaTia Studio debugs .NET for " +
                "Android apps on Mono only. Use Run (Ctrl+F5); the app's log is in Output › Android.";
        }

        if (string.Equals(properties.GetValueOrDefault("AndroidUseDebugRuntime"), "false", StringComparison.OrdinalIgnoreCase))
        {
            return $"This configuration of {name} leaves the debugger out (as Release does). Choose the Debug " +
                "configuration on the toolbar to debug it.";
        }

        return null;
    }

    private async Task<DeviceRun?> StartAsync(
        BuildContext buildContext, bool debug, IOutputPane output, CancellationToken cancellationToken)
    {
        var (project, framework) = Target(buildContext)!.Value;

        // Every run and debug session builds first.
        if (await BuildAsync(buildContext, output, cancellationToken).ConfigureAwait(false) != 0)
        {
            output.WriteLine($"{Path.GetFileNameWithoutExtension(project)} didn't build, so it wasn't {(debug ? "debugged" : "run")}.");
            return null;
        }

        // The signed APK the build just wrote, where MSBuild put it
        if (await ApkAsync(
                project, framework, Configuration(buildContext), output, cancellationToken).ConfigureAwait(false) is not { } apk)
        {
            return null;
        }

        if (await DeviceAsync(output, cancellationToken).ConfigureAwait(false) is not var (provider, device))
        {
            return null;
        }

        output.WriteLine($"Running {Path.GetFileName(apk)} on {device.Name}{(debug ? ", waiting for the debugger" : "")} (Output › Android has its log)");
        try
        {
            // A debug run asks the device's provider for Mono's debugger, so the app waits for it and the run reports its port
            return await provider.RunAsync(
                device,
                new DeviceRunRequest(apk) { Debug = debug, Settings = debug ? new Dictionary<string, string> { ["debugger"] = "mono" } : new Dictionary<string, string>() },
                cancellationToken).ConfigureAwait(false);
        }
        catch (Exception e) when (e is IOException or InvalidOperationException or InvalidDataException or TimeoutException or UnauthorizedAccessException)
        {
            output.WriteLine($"{Path.GetFileNameWithoutExtension(project)} couldn't run on {device.Name}: {e.Message}");
            return null;
        }
    }

    /// <summary>The build's signed APK: <c>&lt;ApplicationId&gt;-Signed.apk</c> in the project's evaluated OutputPath,
    /// else the newest signed APK there; null, with a note in the output, when there's none.</summary>
    private static async Task<string?> ApkAsync(
        string project, string framework, string[] configuration, IOutputPane output, CancellationToken cancellationToken)
    {
        string[] names = ["OutputPath", "ApplicationId"];
        string[] arguments =
        [
            $"-p:TargetFramework={framework}",
            .. MsBuildProperties(configuration),
        ];

        var properties = await PropertiesAsync(project, names, arguments, cancellationToken).ConfigureAwait(false);
        // OutputPath is relative to the project folder, e.g. bin/Debug/net10.0-android/ under it.
        var outputFolder = properties.GetValueOrDefault("OutputPath") is { Length: > 0 } out_
            ? Path.GetFullPath(Path.Combine(Path.GetDirectoryName(project)!, out_))
            : null;
        if (outputFolder is not null && properties.GetValueOrDefault("ApplicationId") is { Length: > 0 } packageId &&
            Path.Combine(outputFolder, packageId + "-Signed.apk") is var expected && File.Exists(expected))
        {
            return expected;
        }

        // When the file named after ApplicationId isn't there, the most recently written signed
        // APK in the folder is used.
        var built = outputFolder is not null && Directory.Exists(outputFolder)
            ? Directory.EnumerateFiles(outputFolder, "*-Signed.apk").OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault()
            : null;
        if (built is null)
        {
            output.WriteLine($"The build made no signed APK in {outputFolder ?? "its output folder"}.");
        }

        return built;
    }

    /// <summary>The build arguments' configuration (-c) and properties (-p:), as MSBuild properties.</summary>
    internal static List<string> MsBuildProperties(IReadOnlyList<string> buildArguments)
    {
        List<string> arguments = [];
        for (var i = 0; i < buildArguments.Count; i++)
        {
            // "-c Release" becomes "-p:Configuration=Release". A trailing "-c" with no value, and
            // arguments other than -c and -p:, are dropped.
            if (buildArguments[i] == "-c" && i + 1 < buildArguments.Count)
            {
                arguments.Add("-p:Configuration=" + buildArguments[++i]);
            }
            else if (buildArguments[i].StartsWith("-p:", StringComparison.Ordinal))
            {
                arguments.Add(buildArguments[i]);
            }
        }

        return arguments;
    }

    /// <summary>Single properties of a project, evaluated with the arguments: one comes back as a line, several as
    /// JSON; empty when the answer can't be read.</summary>
    internal static async Task<Dictionary<string, string>> PropertiesAsync(
        string project, string[] names, string[] arguments, CancellationToken cancellationToken)
    {
        var capture = new CapturePane();
        await ProcessRunner.RunAsync(
            "dotnet",
            ["msbuild", project, "-nologo", .. names.Select(n => "-getProperty:" + n), .. arguments],
            Path.GetDirectoryName(project),
            capture,
            cancellationToken).ConfigureAwait(false);

        // A single property is printed as its bare value, not as JSON. Lines starting with '>' are
        // skipped.
        if (names.Length == 1)
        {
            // One property comes back as its value, on the last non-empty line
            var value = capture.Text.Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.Length > 0 && !l.StartsWith('>'));

            return value is null ? new() : new() { [names[0]] = value };
        }

        try
        {
            // When the output has no '{', IndexOf gives -1 and the range throws
            // ArgumentOutOfRangeException, which is caught below, so the answer is empty.
            using var document = JsonDocument.Parse(capture.Text[capture.Text.IndexOf('{')..]);

            return document.RootElement.GetProperty("Properties").EnumerateObject()
                .ToDictionary(p => p.Name, p => p.Value.GetString() ?? "");
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or ArgumentOutOfRangeException or InvalidOperationException)
        {
            return [];
        }
    }

    private async Task<(IDeviceProvider Provider, DeviceInfo Device)?> DeviceAsync(
        IOutputPane output, CancellationToken cancellationToken)
    {
        // A chosen android target always wins over the devices found below.
        if (context.Devices.TargetFor(Platform) is { } target)
        {
            return (target.Provider, target.Device);
        }

        List<(IDeviceProvider, DeviceInfo)> devices = [];
        foreach (var provider in context.Devices.Providers)
        {
            try
            {
                devices.AddRange(
                    (await provider.FindDevicesAsync(cancellationToken).ConfigureAwait(false))
                        .Where(d => d.Platform == Platform)
                        .Select(d => (provider, d)));
            }
            catch (Exception e) when (e is IOException or InvalidOperationException)
            {
            }
        }

        // A connected device comes first, then any emulator, connected or not.
        var fallback = devices.FirstOrDefault(d => d.Item2.State == DeviceState.Ready);
        // A default tuple has a null device, which marks "none found".
        fallback = fallback.Item2 is null ? devices.FirstOrDefault(d => d.Item2.Kind == DeviceKind.Emulator) : fallback;

        if (fallback.Item2 is null)
        {
            output.WriteLine(
                "There's no Android emulator or device to run on. Make an emulator with Targets › New Android Emulator…, " +
                "or connect a device with USB debugging on. (Running on Android needs the Android plugin.)");
            return null;
        }

        output.WriteLine(
            $"No Android target device is chosen, so it runs on {fallback.Item2.Name}. Choose another in Targets › Choose Target.");
        return fallback;
    }
}
