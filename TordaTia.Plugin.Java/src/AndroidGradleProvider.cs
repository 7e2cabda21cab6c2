using System.Runtime.InteropServices;
using System.Text.Json;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Java;

/// <summary>
/// An Android application building with Gradle: Gradle assembles the chosen variant, and is told where the
/// Android SDK is (`ANDROID_HOME`, from a conventional location) when the project's `local.properties` and the
/// environment don't say.
///
/// Running finds an emulator or device, installs the APK there and launches it; a debug session also forwards
/// the app's JDWP port through a proxy and hands it to the shared Java debug provider.
/// </summary>
internal sealed class AndroidGradleProvider : IBuildProvider, IDebugProvider
{
    private const string Platform = "android";

    private readonly IPluginContext _context;
    private readonly GradleBuildProvider _gradle;
    private readonly GradleProjectSystem _projects;
    private readonly JavaDebugProvider _debugger;

    public AndroidGradleProvider(IPluginContext context, GradleBuildProvider gradle, GradleProjectSystem projects,
        JavaDebugProvider debugger)
    {
        _context = context;
        _gradle = gradle;
        _projects = projects;
        _debugger = debugger;
    }

    /// <summary>The plugin's Java language service, told after each build so it can refresh the module's model.</summary>
    public AndroidJavaSupport? JavaSupport { get; init; }

    public string Id => "android-gradle";

    public string DisplayName => "Android (Gradle)";

    /// <summary>
    /// Any app module gives 130; a build with none gives 0.
    /// </summary>
    public int GetAffinity(BuildContext buildContext) => AppOf(buildContext) is null ? 0 : 130;

    /// The Gradle root, and the application module it should assemble — the build target's project if it names
    /// one, else the one holding the active file, else the first application module.
    private (string Root, GradleModule Module, IReadOnlyList<GradleModule> Modules)? AppOf(BuildContext buildContext)
    {
        if (GradleBuildProvider.FindRoot(buildContext) is not { } root) return null;

        var (_, top, submodules) = _projects.Read(root);
        var modules = new[] { top }.Concat(submodules).ToList();
        var apps = modules.Where(m => m.Android is { IsApp: true } && m.BuildFile is not null).ToList();

        if (apps.Count == 0) return null;

        string? startup = buildContext.StartupProject;
        var app = startup != null ? apps.FirstOrDefault(m => Same(m.BuildFile, startup)) : null;
        // The separator is appended so that "app" doesn't match a file under "app2". MaxBy picks
        // the deepest containing module, so a nested app wins over a parent that also contains the
        // file.
        app ??= buildContext.ActiveFile is { } file ? apps.Where(m => file.StartsWith(m.Directory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                                                              .MaxBy(m => m.Directory.Length)
            : null;

        // When the startup project names a module of this build that isn't an app, no provider
        // work is claimed. A startup project outside this build falls through to the active file
        // and then to the first app.
        if (buildContext.StartupProject is not null && app is null && modules.Any(m => Same(m.BuildFile, buildContext.StartupProject)))
        {
            // The startup project is a *module* that isn't an app — leave it, rather than assembling apps not asked for.
            return null;
        }

        return (root, app ?? apps[0], modules);
    }

    private static string Variant(BuildContext buildContext, AndroidModule android)
        => buildContext.Configuration is { } named && android.Variants.Contains(named) ? named : android.DefaultVariant;

    // ---- build ---------------------------------------------------------------

    public async Task<int> BuildAsync(BuildContext buildContext, IOutputPane output, CancellationToken cancellationToken)
    {
        // This assumes AppOf finds an app; a null here throws InvalidOperationException.
        var (root, module, _) = AppOf(buildContext)!.Value;
        var variant = Variant(buildContext, module.Android!);

        foreach (var problem in AndroidKeypad.Check(module.Directory))
            output.WriteLine(AndroidKeypad.Format(problem));

        // This task has no module path, so Gradle runs it in every project that has that task.
        // StartAsync prefixes the chosen module's path instead.
        var exit = await GradleAsync(root, ["assemble" + AndroidModule.Capitalize(variant)], output, cancellationToken,
            compileSdk: module.Android!.CompileSdk);
        // This runs even when Gradle failed, so the language service hears about every attempt.
        AfterBuild(root, module, variant);
        return exit;
    }

    /// After a variant build: when a Java document is open, ask the language service to refresh this module's
    /// model for the variant just built.
    private void AfterBuild(string root, GradleModule module, string variant)
    {
        if (JavaSupport is not { } support || _context.Documents is not { } documents) return;

        // The refresh only happens when some open document is a .java file.
        bool java = documents.Documents.Any(d => d.FilePath?.EndsWith(".java", StringComparison.OrdinalIgnoreCase) == true);
        if (!java) return;

        // The returned task isn't awaited, so the refresh runs alongside whatever follows the
        // build.
        support.AfterBuildAsync(root, module, variant);
    }

    // ---- clean ---------------------------------------------------------------

    public Task<int> CleanAsync(BuildContext buildContext, IOutputPane output, CancellationToken cancellationToken)
        => GradleAsync(AppOf(buildContext)!.Value.Root, ["clean"], output, cancellationToken);

    // ---- output --------------------------------------------------------------

    public IBuildOutputParser CreateOutputParser(BuildContext buildContext)
    {
        // Without an app module, the plain Gradle parser is used with no root.
        if (AppOf(buildContext) is not var (root, _, modules))
            return new GradleOutputParser(null);

        // Each Android module's directory.
        return new AndroidOutputParser(root, modules.Where(m => m.Android is not null).Select(m => m.Directory).ToList());
    }

    // ---- run (ADR-0032 §4): find a device, install, launch -------------------

    public async Task<int> RunAsync(BuildContext buildContext, IOutputPane output, CancellationToken cancellationToken)
    {
        // A start that fails at any step returns exit code 1.
        if (await StartAsync(buildContext, debug: false, output, cancellationToken) is not var (_, run, _))
            return 1;

        // Stop the app when cancelled, and leave once its run is complete.
        using var registration = cancellationToken.Register(() => _ = run.StopAsync());
        await run.Completion;
        return 0;
    }

    // ---- debug (ADR-0034 §9): same start, but ART waits for its debugger -----

    public async Task<DebugLaunch?> PrepareAsync(BuildContext buildContext, IOutputPane output,
        CancellationToken cancellationToken)
    {
        // The jdb binary is the Java tool pack's, not ours to ship — install it here if it's still missing (ADR-0032 §7).
        if (!await _debugger.EnsureInstalledAsync(output, cancellationToken))
            return null;

        if (await StartAsync(buildContext, debug: true, output, cancellationToken) is not var (module, run, package)
            || run.DebugPort is not { } port)
        {
            return null;
        }

        // The file this session is about, for the breakpoints: the active one if it's Java, else a start point of the module's.
        var java = buildContext.ActiveFile is { } active && active.EndsWith(".java", StringComparison.OrdinalIgnoreCase) ? active : FirstSource(module);

        // ADR-0036 §7: the debugger attaches through a proxy above ART's JDWP port.
        var proxy = ArtJdwpProxy.Start(port);
        var launch = await _debugger.AttachAsync(package, proxy.Port, java, output, cancellationToken);

        if (launch is null)
        {
            // Both are undone on a failed attach, so no app is left waiting for a debugger and the
            // proxy's port is released.
            await proxy.DisposeAsync();
            await run.StopAsync();
            return null;
        }

        // Ended stops the app before closing the proxy the debugger was attached through.
        return launch with
        {
            Ended = async () =>
            {
                await run.StopAsync();
                await proxy.DisposeAsync();
            },
        };
    }

    // ---- the shared start: build, install, and (debug) forward the port -------

    /// The module, the device's run (so its port and stopping reach the caller), and the app's package name.
    private async Task<(GradleModule Module, DeviceRun Run, string Package)?> StartAsync(BuildContext buildContext, bool debug,
        IOutputPane output, CancellationToken cancellationToken)
    {
        var (root, module, _) = AppOf(buildContext)!.Value;
        var android = module.Android!;
        var variant = Variant(buildContext, android);
        // For path ":app" the task is ":app:assemble" followed by the capitalized variant. The
        // root module ":" gets no prefix, leaving the task unqualified.
        var task = (module.Path == ":" ? "" : module.Path + ":") + "assemble" + AndroidModule.Capitalize(variant);

        if (await GradleAsync(root, [task], output, cancellationToken, compileSdk: android.CompileSdk) != 0)
        {
            output.WriteLine($"{module.Name} ({variant}) didn't build, so it wasn't run.");
            return null;
        }

        AfterBuild(root, module, variant);

        if (FindApk(module.Directory, variant) is not { } apk)
        {
            output.WriteLine($"The build made no APK for {variant}: no output-metadata.json under {Path.Combine(module.Directory, "build", "outputs", "apk")} names one.");
            return null;
        }

        if (await DeviceAsync(output, cancellationToken) is not { } target)
            return null;

        try
        {
            output.WriteLine($"Running {Path.GetFileName(apk)} on {target.Device.Name}{(debug ? ", waiting for the debugger" : "")} (Output › Android has its log)");
            var run = await target.Provider.RunAsync(target.Device, new DeviceRunRequest(apk) { Debug = debug }, cancellationToken);
            // The package is ApplicationId, else Namespace, else the module name.
            return (module, run, android.ApplicationId ?? android.Namespace ?? module.Name);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or InvalidDataException or TimeoutException or UnauthorizedAccessException)
        {
            output.WriteLine($"{module.Name} couldn't run on {target.Device.Name}: {ex.Message}");
            return null;
        }
    }

    private async Task<(IDeviceProvider Provider, DeviceInfo Device)?> DeviceAsync(IOutputPane output, CancellationToken cancellationToken)
    {
        // The chosen target for this platform, if there is one; else the first Android device found.
        if (_context.Devices.TargetFor(Platform) is { } chosen)
            return (chosen.Provider, chosen.Device);

        var devices = new List<(IDeviceProvider Provider, DeviceInfo Device)>();
        foreach (var provider in _context.Devices.Providers)
        {
            // Probing is best-effort — a provider that fails just doesn't contribute.
            try { devices.AddRange(from d in await provider.FindDevicesAsync(cancellationToken) where d.Platform == Platform select (provider, d)); }
            catch (Exception ex) when (ex is InvalidOperationException or IOException) { }
        }

        // An available device is preferred, then any emulator whatever its state. Devices that are
        // neither available nor emulators are never picked.
        var target = devices.FirstOrDefault(d => d.Device.State == DeviceState.Ready);
        if (target.Device is null)
            target = devices.FirstOrDefault(d => d.Device.Kind == DeviceKind.Emulator);

        if (target.Device is null)
        {
            output.WriteLine("There's no Android emulator or device to run on. Make an emulator with Targets › New Android Emulator…, or connect a device with USB debugging on. (Running on Android needs the Android plugin.)");
            return null;
        }

        output.WriteLine($"No Android target device is chosen, so it runs on {target.Device.Name}. Choose another in Targets › Choose Target.");
        return target;
    }

    // ---- where the APK is: named by the variant's output-metadata.json ---------

    internal static string? FindApk(string moduleDirectory, string variant)
    {
        // `output-metadata.json` names the variant and its APK.
        var outputs = Path.Combine(moduleDirectory, "build", "outputs", "apk");
        if (!Directory.Exists(outputs)) return null;

        // All variant folders are searched, and the first metadata naming this variant wins.
        // Enumeration order isn't defined.
        foreach (var metadata in Directory.EnumerateFiles(outputs, "output-metadata.json", SearchOption.AllDirectories))
        {
            try
            {
                using var document = JsonDocument.Parse(File.ReadAllText(metadata));
                var root = document.RootElement;

                // The variant name must match exactly, case included.
                if (!root.TryGetProperty("variantName", out var name) || name.GetString() != variant)
                    continue;

                var file = root.GetProperty("elements").EnumerateArray()
                    .Select(element => element.TryGetProperty("outputFile", out var f) ? f.GetString() : null)
                    .OfType<string>().FirstOrDefault();

                // outputFile is relative to the metadata file's own directory. A named APK that
                // doesn't exist is skipped and the search goes on.
                if (file is not null && Path.Combine(Path.GetDirectoryName(metadata)!, file) is { } apk && File.Exists(apk))
                    return apk;
            }
            catch (Exception ex) when (ex is IOException or JsonException or KeyNotFoundException or InvalidOperationException) { }
        }

        return null;
    }

    // ---- shared ---------------------------------------------------------------

    private async Task<int> GradleAsync(string root, string[] tasks, IOutputPane output, CancellationToken cancellationToken, int? compileSdk = null)
    {
        // Gradle runs with `--console=plain`, without its progress rendering.
        var gradle = await _gradle.EnsureGradleAsync(root, output, cancellationToken);

        // -1 stands for "Gradle couldn't be obtained", distinct from Gradle's own exit codes.
        if (gradle is null)
            return -1;

        // A null environment means the build inherits the current one unchanged.
        return await ProcessRunner.RunAsync(gradle, ["--console=plain", ..tasks], root, SdkEnvironment(root, compileSdk: compileSdk), output, cancellationToken);
    }

    /// Where the Android SDK is, for a Gradle project that doesn't say: a `local.properties` already carrying
    /// `sdk.dir`, or an `ANDROID_HOME`/`ANDROID_SDK_ROOT` already set, needs nothing; else `ANDROID_HOME` is set to
    /// a conventional location — one holding the project's compile SDK platform if any does, else one holding
    /// any platform. `null` means there's nothing to say.
    internal static IReadOnlyDictionary<string, string>? SdkEnvironment(string root, Func<string, string?> environment = null!, int? compileSdk = null, IReadOnlyList<string> candidates = null!)
    {
        // Defaults of null let tests supply the environment and candidate list.
        environment ??= Environment.GetEnvironmentVariable;
        var localProperties = Path.Combine(root, "local.properties");
        // Only the key's presence is checked. An "sdk.dir" line with any value, even an empty one,
        // leaves the environment alone.
        if (File.Exists(localProperties) && File.ReadLines(localProperties).Any(l => l.TrimStart().StartsWith("sdk.dir", StringComparison.Ordinal))) return null;

        // The list pattern requires a non-null, non-empty value, so a variable set to "" counts as
        // unset.
        if (environment("ANDROID_HOME") is [_, ..] || environment("ANDROID_SDK_ROOT") is [_, ..]) return null;

        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        candidates ??= OperatingSystem.IsWindows()
            ? [Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Android", "Sdk"),
               Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Android", "android-sdk")]
            : OperatingSystem.IsMacOS()
                ? [Path.Combine(home, "Library", "Android", "sdk")]
                : [Path.Combine(home, "Android", "Sdk")];

        // First pass: for compileSdk 34, a candidate qualifies with "android-34" or
        // "android-34.x", but not "android-340". Second pass: any candidate with any platform.
        // Candidate order is the order of preference.
        var sdk = candidates.FirstOrDefault(sdk => compileSdk is { } level && EnumeratePlatforms(sdk).Any(p => p == $"android-{level}" || p.StartsWith($"android-{level}.", StringComparison.Ordinal)))
            ?? candidates.FirstOrDefault(c => EnumeratePlatforms(c).Any());

        return sdk is not null ? new Dictionary<string, string> { ["ANDROID_HOME"] = sdk } : null;
    }

    /// The `android-NN` platforms an SDK has, by the names its `platforms` directory has them by (ADR-0034 §9).
    internal static IEnumerable<string> EnumeratePlatforms(string sdk)
        => Directory.Exists(Path.Combine(sdk, "platforms"))
            ? Directory.EnumerateDirectories(Path.Combine(sdk, "platforms")).Select(Path.GetFileName).OfType<string>()
            : [];

    private static string? FirstSource(GradleModule module)
    {
        var java = Path.Combine(module.Directory, "src", "main", "java");
        // The first .java file in enumeration order, or null when there's no src/main/java.
        return Directory.Exists(java) ? Directory.EnumerateFiles(java, "*.java", SearchOption.AllDirectories).FirstOrDefault() : null;
    }

    /// <summary>
    /// Full paths are compared with the trailing separator ignored and case ignored. A null path
    /// never matches.
    /// </summary>
    private static bool Same(string? a, string? b)
        => a is not null && b is not null && string.Equals(Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar),
            Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
}
