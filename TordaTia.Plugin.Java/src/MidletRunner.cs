using TordaTia.Sdk;

namespace TordaTia.Plugin.Java;

/// Builds, runs and debugs MIDlet suites on the chosen Java ME device.
internal sealed class MidletRunner : IBuildProvider, IDebugProvider
{
    private readonly IPluginContext context;
    private readonly IReadOnlyList<JavaMeEmulatorProvider> emulators;
    private readonly JavaDebugProvider debugger;
    private readonly JavaMeToolkit toolkit;

    public MidletRunner(IPluginContext context, IReadOnlyList<JavaMeEmulatorProvider> emulators, JavaDebugProvider debugger, JavaMeToolkit toolkit)
    {
        this.context = context;
        this.emulators = emulators;
        this.debugger = debugger;
        this.toolkit = toolkit;
    }

    public string Id => "javame";
    public string DisplayName => "Java ME (MIDlet suite on a device)";

    /// <summary>
    /// A project scores 160, above the 150 for a lone .jad, and a lone .jad scores only when no
    /// startup project is set; anything else is 0.
    /// </summary>
    public int GetAffinity(BuildContext context) =>
        MidletProject.Find(context) is not null ? 160 : IsJad(context.ActiveFile) && context.StartupProject is null ? 150 : 0;

    public Task<int> BuildAsync(BuildContext buildContext, IOutputPane output, CancellationToken cancellationToken)
    {
        if (MidletProject.Find(buildContext) is { } project)
            return toolkit.BuildAsync(project, output, cancellationToken);
        /// A .jad opened on its own already is the finished suite: there's nothing to build.
        output.WriteLine(Path.GetFileName(buildContext.ActiveFile) + " runs as it is: there's nothing to build. (A MIDlet project, with its .jad and a src folder, builds.)");
        return Task.FromResult(0);
    }

    public Task<int> CleanAsync(BuildContext buildContext, IOutputPane output, CancellationToken cancellationToken)
    {
        if (MidletProject.Find(buildContext) is { } project)
            JavaMeToolkit.Clean(project, output);
        else
            output.WriteLine("Nothing to clean.");
        return Task.FromResult(0);
    }

    /// <summary>
    /// The parser is rooted at the project's directory, or null when what's open is a lone .jad.
    /// </summary>
    public IBuildOutputParser CreateOutputParser(BuildContext buildContext) =>
        new JavacOutputParser(MidletProject.Find(buildContext)?.Directory, 1);

    public async Task<int> RunAsync(BuildContext buildContext, IOutputPane output, CancellationToken cancellationToken)
    {
        var jad = await SuiteAsync(buildContext, output, cancellationToken);
        // RunAsync returns 1 when there's no suite to run, -1 when it couldn't start, and 0 once
        // the run has completed.
        if (jad is null) return 1;
        if (await StartAsync(jad, MidletProject.Find(buildContext), debug: false, output, cancellationToken) is not var (_, run))
            return -1;

        /// From here on, cancelling stops the run on the device.
        using var stop = cancellationToken.Register(() => _ = run.StopAsync());
        await run.Completion;
        return 0;
    }

    /// Running under the source-level debugger: the suite built and launched for debugging, and
    /// attached to the port the run reports.
    public async Task<DebugLaunch?> PrepareAsync(BuildContext buildContext, IOutputPane output, CancellationToken cancellationToken)
    {
        if (await SuiteAsync(buildContext, output, cancellationToken) is not { } jad)
            return null;
        // Only an explicit false from the installer stops the launch here.
        if (await debugger.EnsureInstalledAsync(output, cancellationToken) is false)
            return null;
        if (await StartAsync(jad, MidletProject.Find(buildContext), debug: true, output, cancellationToken) is not var (suite, run) || run.DebugPort is not { } port)
            return null;

        /// The active .java file when that's what's open, otherwise the suite's descriptor.
        var path = buildContext.ActiveFile;
        var sourceFile = path is not null && path.EndsWith(".java", StringComparison.OrdinalIgnoreCase) ? path : jad;
        if (await debugger.AttachAsync(suite.Name, port, sourceFile, output, cancellationToken) is not { } launch)
        {
            // Stopped so a failed attach doesn't leave the suite running on the device.
            await run.StopAsync();
            return null;
        }
        // Ending the debug session stops the device run.
        return launch with { Ended = run.StopAsync };
    }

    /// The suite to run for what's open: a project's main descriptor (building it first), or the
    /// active file itself when there's no project. null when the project is a library, or when its
    /// build fails; the reason has been written to the output pane by then.
    private async Task<string?> SuiteAsync(BuildContext buildContext, IOutputPane output, CancellationToken cancellationToken)
    {
        var project = MidletProject.Find(buildContext);
        if (project is null)
            return buildContext.ActiveFile;
        if (project.IsLibrary)
        {
            output.WriteLine(project.Name + " is a MIDlet library (its .jad lists no MIDlet-1), so there's nothing to run. Use its JAR in a MIDlet project's lib folder.");
            return null;
        }
        // Always rebuilt before running, so the device gets the current sources.
        if (await toolkit.BuildAsync(project, output, cancellationToken) != 0)
        {
            output.WriteLine(project.Name + " didn't build, so it wasn't run.");
            return null;
        }
        return project.JadPath;
    }

    /// The suite opened on the chosen device, identified and running. null when it didn't, with
    /// the reason written to the output pane.
    private async Task<(MidletSuite Suite, DeviceRun Run)?> StartAsync(string jad, MidletProject? project, bool debug, IOutputPane output, CancellationToken cancellationToken)
    {
        MidletSuite suite;
        // Read before the device is chosen, so an unreadable descriptor is reported without a
        // device message.
        try { suite = MidletSuite.Load(jad); }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            output.WriteLine(ex.Message);
            return null;
        }

        var (device, deviceInfo) = Device(output);
        /// MicroEmulator lacks some optional APIs; the MIDlet still runs, but may stop where it
        /// uses them, so they are named.
        if (device is MicroEmulatorProvider && project?.OptionalApis.Where(a => !a.OnMicroEmulator).ToList() is { Count: > 0 } unsupported)
            output.WriteLine($"{project.Name} uses {string.Join(" and ", unsupported.Select(a => a.Name))}, which MicroEmulator doesn't have, so the MIDlet may stop where it uses them. Choose a FreeJ2ME-Plus device in Targets › Choose Target to run it there.");

        try
        {
            var request = new DeviceRunRequest(jad) { Debug = debug };
            return (suite, await device.RunAsync(deviceInfo, request, cancellationToken));
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or InvalidOperationException or UnauthorizedAccessException or TimeoutException)
        {
            output.WriteLine($"{suite.Name} couldn't run on {deviceInfo.Name}: {ex.Message}");
            return null;
        }
        /// A cancellation that isn't the caller's ends the start without a result.
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { return null; }
    }

    /// The chosen target's device, or the first emulator's first profile with the choice explained
    /// when no Java ME target is chosen.
    private (JavaMeEmulatorProvider Provider, DeviceInfo Device) Device(IOutputPane output)
    {
        var target = context.Devices.TargetFor(Id);
        // A target from a provider that isn't a Java ME emulator is treated as no choice.
        if (target?.Provider is JavaMeEmulatorProvider provider)
            return (provider, target.Device);
        // Assumes at least one emulator with at least one profile; an empty list throws here.
        var fallback = emulators[0];
        output.WriteLine($"No Java ME target device is chosen, so it runs on {fallback.Profiles[0].Name} ({fallback.Name}). Choose another in Targets › Choose Target.");
        return (fallback, fallback.Profiles[0]);
    }

    private static bool IsJad(string? path) => path is not null && path.EndsWith(".jad", StringComparison.OrdinalIgnoreCase);
}
