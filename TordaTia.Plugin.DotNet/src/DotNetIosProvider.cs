/*
 * Claims .NET projects that target net{version}-ios and builds, cleans, runs and debugs them on
 * macOS; on other systems it writes a skip message instead. Target picks the project and
 * framework, and the other entry points dereference its value, so they rely on GetAffinity having
 * returned non-zero. A run goes through StartAsync: pick a device, build for its runtime
 * identifier, locate the .app, then ask the device's provider to launch it. Debugging first checks
 * that the project runs on Mono with debug symbols, then starts a debug run and returns an attach
 * launch to the port the device provider opened. Toolchain checks are cached in fields for the
 * provider's lifetime.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TordaTia.Sdk;

namespace TordaTia.Plugin.DotNet
{
    /// <summary>
    /// Builds a .NET for iOS app — `net{version}-ios` — with the `dotnet` CLI (which drives Xcode)
    /// and runs it in the iOS Simulator or on a connected device.
    /// </summary>
    /// <remarks>
    /// Building needs a Mac with Xcode: elsewhere the project is reported as skipped.
    /// </remarks>
    internal sealed partial class DotNetIosProvider : IBuildProvider, IDebugProvider
    {
        private IPluginContext _context;

        /// <summary>
        /// Set only after Xcode is found, so a Mac without Xcode is checked again on the next
        /// build.
        /// </summary>
        private bool _xcodeChecked;
        private bool _workloadChecked;
        /// <summary>
        /// Null when xcodebuild's output didn't parse. EnsureXcodeVersionAsync then skips the
        /// version comparison.
        /// </summary>
        private string? _xcodeVersion;
        /// <summary>
        /// Used only to name the selected Xcode in the mismatch message.
        /// </summary>
        private string? _developerFolder;
        /// <summary>
        /// Project and framework pairs whose Xcode version already passed. Mismatches are never
        /// added.
        /// </summary>
        private readonly HashSet<(string Project, string Framework)> _xcodeVersionChecked;

        public DotNetIosProvider(IPluginContext context)
        {
            _context = context;
            _xcodeVersionChecked = new HashSet<(string Project, string Framework)>();
        }

        /// <summary>
        /// Used as the workload name, the device platform filter and the key for the chosen target
        /// device.
        /// </summary>
        private const string Platform = "ios";

        public string Id => "dotnet-ios";
        public string DisplayName => ".NET for iOS";

        /// <summary>
        /// Non-zero only when Target finds an iOS project. The later entry points depend on that,
        /// because they read Target(...)!.Value, which throws InvalidOperationException when Target
        /// is null.
        /// </summary>
        public int GetAffinity(BuildContext buildContext) => Target(buildContext) is null ? 0 : 125;

        /// <summary>The startup project (or the active file's) and its <c>net{version}-ios</c> target framework.</summary>
        private (string Project, string Framework)? Target(BuildContext buildContext)
        {
            // An explicit startup project is used only when it is an existing project file.
            // Otherwise the .NET provider's own search picks one.
            string? project = buildContext.StartupProject is { } startup && DotNetBuildProvider.IsProjectFile(startup) && File.Exists(startup)
                ? startup : DotNetBuildProvider.FindStartupProject(buildContext);
            // A project that declares no framework containing "-ios" belongs to another provider.
            if (project is null || IosFramework(project) is not ({ } framework, var only))
                return null;

            string? requested = buildContext.TargetFramework;
            // A requested framework is returned as given, but only if it is an iOS one. Requesting
            // net10.0-android leaves the project to another provider.
            if (requested is not null)
                return requested.Contains("-ios", System.StringComparison.OrdinalIgnoreCase) ? (project, requested) : null;

            // A multi-target project, such as net10.0-android;net10.0-ios, is claimed only when an
            // iOS target device is chosen. An iOS-only project is always claimed.
            return only || _context.Devices.TargetFor(Platform) is not null ? (project, framework) : null;
        }

        /// <summary>
        /// The project's iOS flavour, and whether it's the only way the project builds: `net10.0-ios`
        /// is; `net10.0-android;net10.0-ios` is not (and the startup project with neither kind is
        /// another plugin's).
        /// </summary>
        internal static (string Framework, bool Only)? IosFramework(string project)
        {
            var frameworks = DotNetBuildProvider.DeclaredFrameworks(project);
            string? ios = frameworks.FirstOrDefault(f => f.Contains("-ios", System.StringComparison.OrdinalIgnoreCase));
            // Only is true when the iOS framework is the sole declared one. With two declared
            // frameworks it is false.
            return ios is null ? null : (ios, frameworks.Count == 1);
        }

        internal static string NeedsMac(string name, bool run = false) => run
            ? $"{name} is an iOS app: it runs on a Mac (in the iOS Simulator, or on a connected iPhone or iPad), with Xcode, so it can't run here."
            : $"{name} is an iOS app: it builds on a Mac, with Xcode, so it was skipped here.";

        private static string[] Configuration(BuildContext buildContext) => DotNetBuildProvider.ConfigurationArguments(buildContext);

        public async Task<int> BuildAsync(BuildContext buildContext, IOutputPane output, CancellationToken cancellationToken)
        {
            (string project, string framework) = Target(buildContext)!.Value;
            if (!OperatingSystem.IsMacOS())
            {
                output.WriteLine(NeedsMac(Path.GetFileNameWithoutExtension(project)));
                // A return of 0 keeps a non-Mac build from failing on an iOS project it can't
                // build.
                return 0; // Skipped, not built and not broken.
            }

            // The device is looked up quietly, only to pick the runtime identifier. With no
            // device, Rid(null) gives the simulator's runtime identifier for the host's
            // architecture.
            string rid = Rid((await DeviceAsync(output, quiet: true, cancellationToken))?.Device);
            return await BuildForAsync(project, framework, rid, buildContext, output, cancellationToken);
        }

        /// <summary>`dotnet build` for one device kind — the simulator's or a physical device's (arm64).</summary>
        private async Task<int> BuildForAsync(string project, string framework, string rid, BuildContext buildContext,
            IOutputPane output, CancellationToken cancellationToken)
        {
            // The checks run in this order because the version check needs the Xcode version the
            // first check stores. Any failure returns 1 without running dotnet.
            if (!await EnsureXcodeAsync(output, cancellationToken)
                    || !await EnsureWorkloadAsync(output, cancellationToken)
                    || !await EnsureXcodeVersionAsync(project, framework, buildContext, output, cancellationToken))
                return 1;

            string[] build =
            [
                "build", project, "-f", framework, $"-p:RuntimeIdentifier={rid}", "-nologo",
                ..Configuration(buildContext)
            ];
            // dotnet runs in the project's folder, and its output streams to the pane.
            return await ProcessRunner.RunAsync("dotnet", build, Path.GetDirectoryName(project), output, cancellationToken);
        }

        public async Task<int> CleanAsync(BuildContext buildContext, IOutputPane output, CancellationToken cancellationToken)
        {
            (string project, string framework) = Target(buildContext)!.Value;
            if (!OperatingSystem.IsMacOS())
            {
                output.WriteLine(NeedsMac(Path.GetFileNameWithoutExtension(project)));
                return 0;
            }

            // Clean skips the toolchain checks and the runtime identifier, so it cleans with only
            // the framework and configuration.
            string[] clean = ["clean", project, "-f", framework, "-nologo", ..Configuration(buildContext)];
            return await ProcessRunner.RunAsync("dotnet", clean, Path.GetDirectoryName(project), output, cancellationToken);
        }

        /// <summary>
        /// Paths in MSBuild messages are resolved against the workspace root, or the active file's
        /// folder when there is no workspace.
        /// </summary>
        public IBuildOutputParser CreateOutputParser(BuildContext buildContext) =>
            new MsBuildOutputParser(buildContext.WorkspaceRoot ?? Path.GetDirectoryName(buildContext.ActiveFile)!);

        public async Task<int> RunAsync(BuildContext buildContext, IOutputPane output, CancellationToken cancellationToken)
        {
            // StartAsync has already written the reason when it returns null.
            var run = await StartAsync(buildContext, debug: false, output, cancellationToken);
            if (run is null)
                return 1;

            // Cancelling while the app runs asks the device provider to stop it. The registration
            // is removed once Completion finishes.
            using (cancellationToken.Register(() => _ = run.StopAsync()))
                await run.Completion;
            // After a cancelled run, the stop is awaited here, so the app is down before RunAsync
            // returns.
            if (cancellationToken.IsCancellationRequested)
                await run.StopAsync();
            // Returns 0 whenever the app was started, however it ended.
            return 0;
        }

        /// <summary>
        /// Builds the app for the chosen device (or a simulator) and runs it there; a debug run asks the device's
        /// provider for Mono's debugger. Null, with the reason in the output, when nothing was started.
        /// </summary>
        private async Task<DeviceRun?> StartAsync(BuildContext buildContext, bool debug, IOutputPane output, CancellationToken cancellationToken)
        {
            (string project, string framework) = Target(buildContext)!.Value;
            string name = Path.GetFileNameWithoutExtension(project);
            if (!OperatingSystem.IsMacOS())
            {
                output.WriteLine(NeedsMac(name, run: true));
                return null;
            }

            // Not finding a device ends the run here. DeviceAsync writes the reason, because quiet
            // is false.
            if (await DeviceAsync(output, quiet: false, cancellationToken) is not var (provider, device))
                return null;

            // The build must match the device kind: ios-arm64 for a physical device, and the
            // host's simulator runtime otherwise.
            string rid = Rid(device);
            if (await BuildForAsync(project, framework, rid, buildContext, output, cancellationToken) != 0)
            {
                output.WriteLine($"{name} didn't build, so it wasn't {(debug ? "debugged" : "run")}.");
                return null;
            }

            // The bundle is located with the same runtime identifier and configuration as the
            // build that just ran.
            if (await AppAsync(project, framework, rid, Configuration(buildContext), output, cancellationToken) is not { } app)
                return null;

            output.WriteLine($"Running {Path.GetFileName(app)} on {device.Name}{(debug ? ", waiting for the debugger" : "")}");
            try
            {
                // A debug run asks the device's provider for Mono's debugger through the
                // "debugger" setting. A normal run sends no settings.
                return await provider.RunAsync(device,
                    new DeviceRunRequest(app) { Debug = debug, Output = output, Settings = debug ? new Dictionary<string, string> { ["debugger"] = "mono" } : new Dictionary<string, string>() },
                    cancellationToken);
            }
            catch (Exception e) when (e is IOException or InvalidOperationException or InvalidDataException or TimeoutException or UnauthorizedAccessException)
            {
                // Launch failures of these kinds are reported in the pane rather than thrown.
                // Other exceptions propagate.
                output.WriteLine($"{name} couldn't run on {device.Name}: {e.Message}");
                return null;
            }
        }

        /// <summary>
        /// TordaTia Studio debugs Mono runtimes; a CoreCLR iOS app waits for Microsoft's own
        /// debugger, which isn't open. And `Release` builds carry no debug information at all, so
        /// there'd be nothing in the app to view or step through.
        /// </summary>
        internal static string? MonoDebugProblem(string name, IReadOnlyDictionary<string, string> properties)
        {
            // Only an explicit "false", in any case, counts. A missing property is treated as
            // Mono.
            if (string.Equals(properties.GetValueOrDefault("UseMonoRuntime"), "false", System.StringComparison.OrdinalIgnoreCase))
                return $"{name} runs on CoreCLR (UseMonoRuntime is false). Debugging CoreCLR on iOS needs Microsoft's own debugger, which isn't open, so TordaTia Studio debugs iOS apps on Mono only. Use Run (Ctrl+F5).";

            // A missing DebugSymbols property is not treated as a problem. Only an explicit
            // "false" stops the debug run.
            if (string.Equals(properties.GetValueOrDefault("DebugSymbols"), "false", System.StringComparison.OrdinalIgnoreCase))
                return $"This configuration of {name} has no debug information (as Release doesn't). Choose the Debug configuration on the toolbar to debug it.";

            return null;
        }

        /// <summary>
        /// Checks the debugger adapter and the project's properties before building, so an
        /// undebuggable project fails before any build or launch. It then starts a debug run and
        /// describes how to attach to it.
        /// </summary>
        public async Task<DebugLaunch?> PrepareAsync(BuildContext buildContext, IOutputPane output, CancellationToken cancellationToken)
        {
            (string project, string framework) = Target(buildContext)!.Value;
            string name = Path.GetFileNameWithoutExtension(project);
            if (!OperatingSystem.IsMacOS())
            {
                output.WriteLine(NeedsMac(name, run: true));
                return null;
            }

            // The adapter is a managed DLL shipped in the plugin's mono-debugger folder and run
            // with dotnet.
            string adapter = Path.Combine(_context.PluginDirectory, "mono-debugger", "TordaTia.MonoDebugAdapter.dll");
            if (!File.Exists(adapter))
            {
                output.WriteLine($"TordaTia Studio's Mono debugger is missing ({adapter}); reinstall the .NET plugin.");
                return null;
            }

            // The properties are read for the framework and configuration only, without a runtime
            // identifier.
            string[] properties =
            [
                $"-p:TargetFramework={framework}",
                ..DotNetAndroidProvider.MsBuildProperties(Configuration(buildContext))
            ];
            var written = await DotNetAndroidProvider.PropertiesAsync(project,
                ["UseMonoRuntime", "DebugSymbols"], properties, cancellationToken);
            if (MonoDebugProblem(name, written) is { } problem)
            {
                output.WriteLine(problem);
                return null;
            }

            // StartAsync repeats the Mac check, picks the device, builds and launches. Its null
            // result already carries a message.
            if (await StartAsync(buildContext, debug: true, output, cancellationToken) is not { } run)
                return null;

            // A started app with no debug port would never be attached, so it is stopped rather
            // than left running.
            if (run.DebugPort is not { } port)
            {
                output.WriteLine($"{name} started, but not connected to a debugger: its device's provider doesn't offer Mono's.");
                await run.StopAsync();
                return null;
            }

            // The adapter attaches to the port the device provider reported on the loopback
            // address.
            return new DebugLaunch(DebugAdapter.Process("dotnet", [adapter]),
                "mono", new System.Text.Json.Nodes.JsonObject
                {
                    ["name"] = name,
                    ["host"] = "127.0.0.1",
                    ["port"] = port,
                    ["timeout"] = 90,
                })
            {
                // Ending the debug session stops the app through its DeviceRun.
                Request = "attach",
                Name = name,
                Ended = run.StopAsync,
            };
        }

        /// <summary>
        /// The chosen iOS target, else a simulator: a booted one, else an iPhone, else the first found.
        /// </summary>
        private async Task<(IDeviceProvider Provider, DeviceInfo Device)?> DeviceAsync(IOutputPane output, bool quiet,
            CancellationToken cancellationToken)
        {
            // A chosen target is used whatever its kind, physical or simulator. This is the only
            // way a physical device is picked.
            if (_context.Devices.TargetFor(Platform) is { } target)
                return (target.Provider, target.Device);

            var devices = new List<(IDeviceProvider Provider, DeviceInfo Device)>();
            // Every device provider is asked, and only devices whose platform is "ios" are kept.
            foreach (IDeviceProvider provider in _context.Devices.Providers)
            {
                try
                {
                    devices.AddRange((await provider.FindDevicesAsync(cancellationToken))
                        .Where(d => d.Platform == Platform)
                        .Select(d => (provider, d)));
                }
                catch (Exception e) when (e is IOException or InvalidOperationException)
                {
                    // A provider that can't list its devices offers none.
                }
            }

            // The fallback only considers simulators: a booted one first, then one whose name
            // starts with "iPhone", then the first listed.
            var simulators = devices.Where(d => d.Device.Kind == DeviceKind.Emulator).ToList();
            var chosen = simulators.FirstOrDefault(d => d.Device.State == DeviceState.Ready);
            // FirstOrDefault on the tuple list gives a default tuple whose Device is null, which
            // marks "not found".
            if (chosen.Device is null)
                chosen = simulators.FirstOrDefault(d => d.Device.Name.StartsWith("iPhone", StringComparison.Ordinal));
            if (chosen.Device is null)
                chosen = simulators.FirstOrDefault();

            if (chosen.Device is null)
            {
                // BuildAsync passes quiet: true, so a plain build with no device writes nothing
                // here.
                if (!quiet)
                    output.WriteLine("There's no iOS simulator or device to run on. Add a simulator in Xcode (Window › Devices and Simulators), or connect an iPhone or iPad. (Running on iOS needs the Apple plugin.)");
                return null;
            }

            // The device chosen by the fallback is announced, so the user knows where the app goes
            // and how to change it.
            if (!quiet)
                output.WriteLine($"No iOS target device is chosen, so it runs on {chosen.Device.Name}. Choose another in Targets › Choose Target.");
            return chosen;
        }
    }
}
