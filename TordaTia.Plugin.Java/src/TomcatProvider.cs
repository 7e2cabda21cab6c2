/*
 * Presents one Tomcat per open folder as a single server device in the device list, and starts,
 * debugs, stops and deploys to it. EnsureRunningAsync is the one path that starts a server: it
 * installs Tomcat if needed, finds a Java 17+ runtime through TomcatJava, then launches and
 * records the server under the folder's instance key. RunAsync deploys a web application onto that
 * server, and FindDevicesAsync reports its state. Every state change raises DevicesChanged so the
 * list refreshes.
 */
using TordaTia.Sdk;

namespace TordaTia.Plugin.Java;

/// <summary>One Tomcat per open folder, shown as a single device on its own
/// ports. A run deploys a web application to it; a debug run restarts it
/// with the debugger's port open if it wasn't already.</summary>
internal sealed class TomcatProvider : IDeviceProvider
{
    public string Id => "tomcat";
    public string Name => "Apache Tomcat";
    public const string Platform = "javaweb";
    private readonly IPluginContext _context;
    private readonly TomcatInstall _install;
    /// <summary>
    /// Keyed by the folder's instance string, ignoring case. A restart overwrites the entry, and
    /// the code here never removes one, so stopped servers stay until replaced.
    /// </summary>
    private readonly Dictionary<string, TomcatServer> _servers =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Lets only one start run at a time, so two concurrent runs cannot launch two servers for the
    /// same folder.
    /// </summary>
    private readonly SemaphoreSlim _starting = new(1, 1);
    /// <summary>
    /// Set while a launch is in progress but before the server is stored, so FindDevicesAsync can
    /// report Starting instead of Offline.
    /// </summary>
    private bool _isStarting;

    public TomcatProvider(IPluginContext context, TomcatInstall install)
    {
        _context = context;
        _install = install;
        // The folder decides which Tomcat the device list shows.
        context.Workspace.RootChanged += (_, _) => Changed();
    }

    public event EventHandler? DevicesChanged;
    private void Changed() => DevicesChanged?.Invoke(this, EventArgs.Empty);
    private IOutputPane Output => _context.Output.GetPane("Tomcat");

    /// <summary>The open folder's Tomcat: one per folder, on its ports.</summary>
    private string? Instance => _context.Workspace.RootPath is { } root
        ? TomcatInstance.For(_context.DataDirectory, root) : null;

    /// <summary>The running server, if the folder has one.</summary>
    public TomcatServer? Current => Instance is { } instance
        && _servers.TryGetValue(instance, out var server) && server.IsRunning
            ? server : null;

    public Task<IReadOnlyList<DeviceInfo>> FindDevicesAsync(CancellationToken cancellationToken)
    {
        if (Instance is null)
            return Task.FromResult<IReadOnlyList<DeviceInfo>>([]);
        var server = Current;
        // A fixed version label is shown when no Tomcat home is known yet.
        var version = _install.Home is { } home ? TomcatInstall.VersionOf(home) : "11.0.27";
        var device = new DeviceInfo("tomcat", "Tomcat " + version, DeviceKind.Server, Platform)
        {
            State = server?.IsStarted == true ? DeviceState.Ready
                : server is not null || _isStarting ? DeviceState.Starting : DeviceState.Offline,
            Detail = server is null
                ? _install.Home ==
                    null ? "this folder's server · downloaded when first started"
                    : "this folder's server"
                : $"this folder's server · http://localhost:{server.Ports.Http}/"
                    + (server.IsDebug ? " · debugger's port open" : ""),
        };
        return Task.FromResult<IReadOnlyList<DeviceInfo>>([device]);
    }

    public async Task StartAsync(DeviceInfo device, CancellationToken cancellationToken)
        => await EnsureRunningAsync(false, cancellationToken);

    public async Task StopAsync(DeviceInfo device, CancellationToken cancellationToken)
    {
        // Raises Changed even when nothing was running, so the list is refreshed either way.
        if (Current is { } server) await server.StopAsync();
        Changed();
    }

    public IReadOnlyList<DeviceAction> GetActions(DeviceInfo device)
    {
        // The action captures the server current at this call, so it keeps that server's HTTP
        // port.
        if (Current is not { } server) return [];
        return [new DeviceAction("Open in Browser", () =>
        {
            WebAppProvider.OpenBrowser(
                $"http://localhost:{server.Ports.Http}/");
            return Task.CompletedTask;
        }, "server")];
    }

    public async Task<TomcatServer> EnsureRunningAsync(bool debug, CancellationToken cancellationToken)
    {
        var instance = Instance ?? throw new InvalidOperationException(
            "Open a folder first: each folder has its own Tomcat.");
        await _starting.WaitAsync(cancellationToken);
        try
        {
            if (Current is { } server)
            {
                // A non-debug request reuses any running server, including a debug one. A debug
                // request reuses only a server already started with debugging and restarts any
                // other.
                if (!debug || server.IsDebug) return server;
                Output.WriteLine("Restarting Tomcat with the debugger's port open.");
                await server.StopAsync();
            }
            var home = await _install.EnsureAsync(Output)
                ?? throw new InvalidOperationException(
                    "Tomcat isn't installed; see Output › Tomcat.");
            var java = TomcatJava.Find(_context.Settings)
                ?? throw new InvalidOperationException(
                    $"Tomcat needs Java {17} or later, and none was found. " +
                    $"Install a JDK {17} or later, or set JAVA_HOME (or " +
                    $"Options › Java › Other JDK folders).");
            // Raising Changed here lets the list show Starting for the whole launch.
            _isStarting = true;
            Changed();
            server = await TomcatServer.StartAsync(
                java, home, instance, debug, Output, cancellationToken);
            // Replaces any stopped server left under this folder's key.
            _servers[instance] = server;
            // Refreshes the device list when the Tomcat process exits on its own.
            server.Exited.ContinueWith(_ => Changed(), TaskScheduler.Default);
            return server;
        }
        finally
        {
            // Runs on success, failure or cancellation, so the flag never sticks and waiting
            // starts can proceed.
            _isStarting = false;
            _starting.Release();
            Changed();
        }
    }

    public async Task<DeviceRun> RunAsync(DeviceInfo device,
        DeviceRunRequest request, CancellationToken cancellationToken)
    {
        // The default path is taken from the program folder's name: a ProgramPath of "/work/shop/"
        // is trimmed to "/work/shop" and gives "/shop".
        var contextPath = request.Settings.GetValueOrDefault("contextPath")
            ?? "/" + Path.GetFileName(request.ProgramPath.TrimEnd(Path.DirectorySeparatorChar));
        var docBase = request.Settings.GetValueOrDefault("docBase") ?? request.ProgramPath;
        var server = await EnsureRunningAsync(request.Debug, cancellationToken);
        var output = request.Output ?? Output;

        output.WriteLine($"Deploying {contextPath} from {docBase}");
        var error = await server.DeployAsync(contextPath, docBase, request.ProgramPath, cancellationToken);
        if (error is not null)
            throw new InvalidOperationException($"{contextPath} didn't start: {error}");
        output.WriteLine($"{contextPath} is running at http://localhost:{server.Ports.Http}{contextPath.TrimEnd('/')}/"
            + " (Output › Tomcat has the server's log)");
        // Stopping the run leaves the server and the deployed app running. A debug run lasts until
        // Tomcat exits, while a normal run completes at once.
        return new DeviceRun
        {
            StopAsync = () => Task.CompletedTask,
            DebugPort = request.Debug ? server.Ports.Debug : null,
            Completion = request.Debug ? server.Exited : Task.CompletedTask,
        };
    }

    /// <summary>Stops every server that is still running.</summary>
    public async Task StopAllAsync()
    {
        // ToList snapshots the running servers before awaiting, so the dictionary is not
        // enumerated while stops proceed.
        foreach (var server in _servers.Values.Where(s => s.IsRunning).ToList())
            await server.StopAsync();
    }
}

/// <summary>The Java a Tomcat runs under: one at least the version it asks
/// for.</summary>
internal static class TomcatJava
{
    private static readonly string Executable = OperatingSystem
        .IsWindows() ? "java.exe" : "java";

    /// <summary>JAVA_HOME when it holds one new enough; otherwise the
    /// newest runtime found that is.</summary>
    public static string? Find(IPluginSettings settings)
    {
        // JAVA_HOME wins only if its runtime reports major version 17 or higher and has bin/java.
        // Otherwise the search falls through to the detected and configured runtimes.
        var minimum = 17;
        var home = Environment.GetEnvironmentVariable("JAVA_HOME");
        if (home is { Length: > 0 } && JavaRuntimes.Read(home) is { } read
            && JavaRuntimes.Major(read.Version) >= minimum)
        {
            var candidate = Path.Combine(home, "bin", Executable);
            if (File.Exists(candidate))
                return candidate;
        }
        // Semicolon-separated folders, trimmed with blanks dropped: "C:\jdk21; ;D:\jdk17" yields
        // two entries.
        var others = settings.GetString("runtimes").Split(
            ';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Picks the highest major version whose executable exists. Ties keep the order Find
        // returned, since OrderByDescending is stable, and the result is null when none qualifies.
        return JavaRuntimes.Find(settings.GetBool("detectRuntimes"), others)
            .Where(r => JavaRuntimes.Major(r.Version) >= minimum)
            .OrderByDescending(r => JavaRuntimes.Major(r.Version))
            .Select(r => Path.Combine(r.Path, "bin", Executable))
            .FirstOrDefault(File.Exists);
    }
}
