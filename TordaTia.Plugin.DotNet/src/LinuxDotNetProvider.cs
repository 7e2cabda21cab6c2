using System.Formats.Tar;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using TordaTia.Sdk;

namespace TordaTia.Plugin.DotNet;

/// <summary>
/// Runs and debugs a .NET program on a Linux device that is connected to the computer.  The
/// program is published self-contained for the device's architecture, and for debugging a copy of
/// netcoredbg is staged beside it.
/// </summary>
internal sealed partial class LinuxDotNetProvider : IBuildProvider, IDebugProvider
{
    const string Platform = "linux";

    /// <summary>The port that netcoredbg listens on.</summary>
    internal const int DebugPort = 4711;

    readonly IPluginContext context;

    readonly DotNetBuildProvider build;

    readonly NetCoreDbg netCoreDbg;

    public LinuxDotNetProvider(IPluginContext context, DotNetBuildProvider build, NetCoreDbg netcoredbg)
    {
        this.context = context;
        this.build = build;
        this.netCoreDbg = netcoredbg;
    }

    public string Id => "dotnet-linux";

    public string DisplayName => ".NET on Linux device";

    public int GetAffinity(BuildContext buildContext)
    {
        if (context.Devices.TargetFor(Platform) is null)
            return 0;

        // An Android project is for the Android provider, and without a project to run there's
        // nothing to put on a device.
        var project = Project(buildContext);
        if (project is null || DotNetAndroidProvider.AndroidFramework(project) is { Item2: true })
            return 0;

        return 140;
    }

    /// <summary>
    /// The project that was chosen to run, or the startup project when none was chosen.
    /// </summary>
    static string? Project(BuildContext buildContext)
    {
        var startup = buildContext.StartupProject;
        // A chosen startup that isn't an existing project file falls back to searching for one.
        return startup is not null && DotNetBuildProvider.IsProjectFile(startup) && File.Exists(startup)
            ? startup
            : DotNetBuildProvider.FindStartupProject(buildContext);
    }

    public Task<int> BuildAsync(BuildContext buildContext, IOutputPane output, CancellationToken cancellationToken)
    {
        return build.BuildAsync(buildContext, output, cancellationToken);
    }

    public Task<int> CleanAsync(BuildContext buildContext, IOutputPane output, CancellationToken cancellationToken)
    {
        return build.CleanAsync(buildContext, output, cancellationToken);
    }

    public IBuildOutputParser? CreateOutputParser(BuildContext buildContext)
    {
        return build.CreateOutputParser(buildContext);
    }

    /// <summary>The project that was published, the folder it was published to, and the program's name.</summary>
    internal sealed record StagedApp(string Project, string Folder, string Name);

    public async Task<int> RunAsync(BuildContext buildContext, IOutputPane output, CancellationToken cancellationToken)
    {
        // A null result means nothing was started.
        if (await StartAsync(buildContext, false, output, cancellationToken) is not (var run, _))
        {
            return 1;
        }

        // Cancelling stops the program on the device.
        using var registration = cancellationToken.Register(() => run.StopAsync());

        await run.Completion;

        // The program's own exit status isn't returned; finishing the run counts as success.
        return 0;
    }

    public async Task<DebugLaunch?> PrepareAsync(BuildContext buildContext, IOutputPane output,
            CancellationToken cancellationToken)
    {
        // Debugging needs both the port and the device location; a run without either gives no
        // launch.
        if (await StartAsync(buildContext, true, output, cancellationToken) is not
                ({ DebugPort: { } port, Location: { } location } run, var program))
        {
            return null;
        }

        // The launch profile's environment variables, with those of the run settings taking
        // precedence.
        var profile = LaunchProfile.Read(Path.GetDirectoryName(program.Project));

        var environment = new JsonObject();
        // The run settings' values come second, so on a duplicate key the indexer overwrites the
        // profile's value.
        foreach (var (key, value) in profile.Environment.Concat(buildContext.Run.Environment))
            environment[key] = value;

        var options = new JsonObject
        {
            ["name"] = program.Name,
            ["type"] = "coreclr",
            ["request"] = "launch",
            ["program"] = $"{location}/app/{program.Name}",
            ["args"] = new JsonArray(Arguments(buildContext, profile).Select(a => (JsonNode)JsonValue.Create(a)!).ToArray()),
            ["cwd"] = $"{location}/app",
            ["env"] = environment,
            ["stopAtEntry"] = false,
            ["justMyCode"] = true,
        };

        output.WriteLine($"Debugging {program.Name} on the device with netcoredbg");

        return new DebugLaunch(DebugAdapter.Socket("127.0.0.1", port), "coreclr", options)
        {
            Name = program.Name,
            Ended = run.StopAsync,
        };
    }

    static IReadOnlyList<string> Arguments(BuildContext buildContext, LaunchProfile profile)
    {
        // Arguments in the run settings replace the profile's entirely rather than being added to
        // them.
        return buildContext.Run.Arguments.Length > 0 ? buildContext.Run.ArgumentList : RunSettings.SplitArguments(profile.Arguments ?? "");
    }

    /// <summary>
    /// Publishes the project for the chosen Linux device, stages netcoredbg beside it when it's debugged, writes
    /// the launch script and runs that on the device. Null, with the reason in the output, when nothing was started.
    /// </summary>
    async Task<(DeviceRun Run, StagedApp App)?> StartAsync(BuildContext buildContext, bool debug, IOutputPane output,
            CancellationToken cancellationToken)
    {
        if (context.Devices.TargetFor(Platform) is not { } target)
            return null;
        if (Project(buildContext) is not { } project)
        {
            output.WriteLine("No runnable project found (an ASP.NET Core or worker project, or one with <OutputType>Exe</OutputType> or WinExe).");
            return null;
        }

        var rid = Rid(target.Device.Architecture);
        if (await PublishAsync(buildContext, project, rid, output, cancellationToken) is not { } app)
            return null;
        if (debug && !await StageNetCoreDbgAsync(rid, app.Folder, output, cancellationToken))
            return null;

        // The run settings' environment wins over the launch profile's, as in a debug launch.
        var profile = LaunchProfile.Read(Path.GetDirectoryName(project));
        var environment = new Dictionary<string, string>(profile.Environment);
        foreach (var (key, value) in buildContext.Run.Environment)
            environment[key] = value;
        // Written without a byte order mark, which would put bytes ahead of the script's first line.
        await File.WriteAllTextAsync(Path.Combine(app.Folder, LaunchScript.FileName),
            LaunchScript.Text(app.Name, environment, Arguments(buildContext, profile), debug ? DebugPort : null),
            new System.Text.UTF8Encoding(false), cancellationToken);

        var settings = new Dictionary<string, string> { ["executable"] = LaunchScript.FileName };
        if (debug)
            settings["debugPort"] = $"{DebugPort}";
        try
        {
            output.WriteLine($"Running {app.Name} on {target.Device.Name}{(debug ? ", waiting for the debugger" : "")}.");
            var run = await target.Provider.RunAsync(target.Device,
                new DeviceRunRequest(app.Folder) { Debug = debug, Output = output, Settings = settings }, cancellationToken);
            return (run, app);
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or TimeoutException or UnauthorizedAccessException)
        {
            output.WriteLine($"{app.Name} couldn't run on {target.Device.Name}: {exception.Message}");
            return null;
        }
    }

    /// <summary>
    /// Builds and publishes the project for a device, into a folder of the project's own.
    /// </summary>
    async Task<StagedApp?> PublishAsync(BuildContext buildContext, string project, string rid,
            IOutputPane output, CancellationToken cancellationToken)
    {
        var name = Path.GetFileNameWithoutExtension(project);

        // There's one folder for a project's runs, because a new run of a program replaces it.
        var folder = Path.Combine(context.DataDirectory, "linux-runs", name);
        // Removing the previous publish keeps files that are no longer part of the program from
        // reaching the device. Two runs of the same project at once would share this folder.
        if (Directory.Exists(folder))
            Directory.Delete(folder, true);
        var appFolder = Path.Combine(folder, "app");

        // Without configuration arguments from the build, a Debug build is published.
        var configuration = DotNetBuildProvider.ConfigurationArguments(buildContext) is { Length: > 0 } arguments
            ? arguments
            : ["-c", "Debug"];

        var code = await ProcessRunner.RunAsync("dotnet", [
            "publish", project, "-nologo", ..configuration, "-r", rid, "--self-contained", "-o", appFolder],
            Path.GetDirectoryName(project), output, cancellationToken);

        if (code != 0)
        {
            output.WriteLine($"{name} didn't publish for {rid}, so it wasn't run.");
            return null;
        }

        // The published folder always has more in it than the program to run, so the name of the
        // program is found in its 'runtimeconfig.json', which every program that can be run has.
        if (Directory.EnumerateFiles(appFolder, "*.runtimeconfig.json").FirstOrDefault() is not { } runtimeConfig)
        {
            output.WriteLine($"The publish folder has no runtimeconfig.json, so {name} isn't a program that can run.");
            return null;
        }

        // For example 'MyApp.runtimeconfig.json' gives 'MyApp'. If there are several, whichever is
        // enumerated first is used.
        return new StagedApp(project, folder, Path.GetFileName(runtimeConfig)[..^".runtimeconfig.json".Length]);
    }

    /// <summary>
    /// Puts netcoredbg for a platform in the folder that the program's runs are from, in a folder
    /// of its own, so that the 'app' folder, and everything in it, stays just the program.
    /// </summary>
    async Task<bool> StageNetCoreDbgAsync(string rid, string folder, IOutputPane output, CancellationToken cancellationToken)
    {
        // Extracted archives are kept so that later runs don't download them again.
        var cache = Path.Combine(context.DataDirectory, "netcoredbg", "3.2.0-1092", rid);
        // The cache counts as filled only once the executable exists. An extraction that stopped
        // early is therefore downloaded and extracted again, overwriting what's there.
        if (!File.Exists(Path.Combine(cache, "netcoredbg", "netcoredbg")))
        {
            var (archive, sha256) = NetCoreDbg.Archives[rid];
            var uri = new Uri($"https://github.com/Samsung/netcoredbg/releases/download/3.2.0-1092/{archive}");
            // The temporary file's name carries the version and archive, so downloads for
            // different rids don't collide.
            var download = Path.Combine(Path.GetTempPath(), $"tordatia-3.2.0-1092-{archive}");
            try
            {
                output.WriteLine($"Downloading {uri}");
                await netCoreDbg.DownloadAndVerifyAsync(uri, sha256, download, cancellationToken);

                Directory.CreateDirectory(cache);
                await using var file = File.OpenRead(download);
                await using var gzip = new GZipStream(file, CompressionMode.Decompress);
                await TarFile.ExtractToDirectoryAsync(gzip, cache, true, cancellationToken);
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException
                    or UnauthorizedAccessException or TaskCanceledException
                    && !cancellationToken.IsCancellationRequested)
            {
                // Only reached when the token wasn't cancelled. A TaskCanceledException from
                // elsewhere, such as a timeout, is reported here, while a real cancellation
                // propagates to the caller.
                output.WriteLine($"netcoredbg for {rid} couldn't be downloaded: {ex.Message}");
                return false;
            }
            finally
            {
                // The archive is removed whether or not extraction worked; only the extracted
                // folder is kept in the cache.
                File.Delete(download);
            }
        }

        // Copied into each run's folder, since that folder is deleted before every publish.
        CopyFolder(Path.Combine(cache, "netcoredbg"), Path.Combine(folder, "netcoredbg"));
        return true;
    }

    static void CopyFolder(string from, string to)
    {
        foreach (var directory in Directory.EnumerateDirectories(from, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(to, Path.GetRelativePath(from, directory)));
        // Creates the root even when the source has no subfolders, since the loop above only
        // creates it as a parent of one.
        Directory.CreateDirectory(to);
        foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
            File.Copy(file, Path.Combine(to, Path.GetRelativePath(from, file)), true);
    }

    /// <summary>The .NET runtime identifier for a device's architecture.</summary>
    internal static string Rid(Architecture? architecture) => architecture == Architecture.Arm64 ? "linux-arm64" : "linux-x64";
}
