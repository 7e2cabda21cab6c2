using System.ComponentModel;
using System.Diagnostics;
using TordaTia.Sdk;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace TordaTia.Plugin.Android;

/// <summary>Drives devices through adb, the Android SDK's device bridge.</summary>
internal static partial class Adb
{
    private static readonly Lock ServerLock = new();
    private static Task? _server;

    /// <summary>The run setting that picks the debugger, and its value for the mono debugger.</summary>
    public const string DebuggerSetting = "debugger", MonoDebugger = "mono";

    // "<serial> <state> product:x model:Pixel_8 …". model: holds the human name; the serial
    // itself names the attachment (usb, network).
    internal static IReadOnlyList<AdbDevice> ParseDevices(string output)
    {
        var devices = new List<AdbDevice>();
        foreach (var line in output.Split('\n').Select(l => l.Trim()))
        {
            if (line.Length == 0 || line.StartsWith("List of devices", StringComparison.Ordinal) ||
                line.StartsWith('*')) continue;            // the header, the daemon chatter adb reports first
            var fields = line.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
            // A line with only a serial has no state and is skipped.
            if (fields.Length < 2) continue;
            // Fields 0 and 1 are the serial and state, so the search starts at field 2.
            // Underscores become spaces, so "model:Pixel_8" gives "Pixel 8". The model is null
            // when the line has no model field.
            var model = fields.Skip(2).FirstOrDefault(f => f.StartsWith("model:", StringComparison.Ordinal))?["model:".Length..].Replace('_', ' ');
            // The state runs from field 1 up to the first "key:value" field, which keeps two-word
            // states whole. For example, "emulator-5554 device product:x" gives "device".
            var description = string.Join(' ', fields.Skip(1).TakeWhile(f => !f.Contains(':')));
            devices.Add(new AdbDevice(fields[0], description, model));
        }
        return devices;
    }

    // The package manager lists one "feature:…" line per feature the device has.
    internal static bool HasTouchScreen(string features) =>
        features.Split('\n').Select(l => l.Trim())
                .Any(l => l.StartsWith("feature:android.hardware.touchscreen", StringComparison.Ordinal));

    // "package: name='com.example' versionCode='1' versionName='1.0'" and, when the manifest
    // declares one, "launchable-activity: name='.MainActivity'".
    internal static ApkInfo? ParseBadging(string output)
    {
        var package = PackageName().Match(output);
        if (!package.Success) return null;
        var activity = LaunchableActivity().Match(output);
        // Without a launchable-activity line, the activity is null and the package manager is
        // asked for it after install.
        return new(package.Groups[1].Value, activity.Success ? activity.Groups[1].Value : null);
    }

    /// <summary>The devices adb currently sees.</summary>
    public static async Task<IReadOnlyList<AdbDevice>> DevicesAsync(string adb, CancellationToken cancellationToken)
    {
        await EnsureServerAsync(adb, cancellationToken);
        var (code, output) = await AndroidSdk.CaptureAsync(adb, ["devices", "-l"], cancellationToken: cancellationToken);
        // A failing `adb devices` gives an empty list rather than an exception.
        return code == 0 ? ParseDevices(output) : Array.Empty<AdbDevice>();
    }

    /// <summary>
    /// Starts adb's server, once. What it starts is itself a daemon, so the client is waited
    /// for at most 30 seconds. If the client can't even be started, the rest of the plugin
    /// will find that out for itself, so the attempt is forgotten and the next run tries again.
    /// </summary>
    public static Task EnsureServerAsync(string adb, CancellationToken cancellationToken)
    {
        Task server;
        // Every caller shares the one start, so concurrent runs launch a single `adb
        // start-server`. The token only cancels this caller's wait, never the shared start, and a
        // start that failed still hands the same task to those already waiting.
        lock (ServerLock) server = _server ??= StartServerAsync(adb);
        return server.WaitAsync(cancellationToken);
    }

    private static Task StartServerAsync(string adb) => Task.Run(async () =>
    {
        var startInfo = new ProcessStartInfo(adb, "start-server") { UseShellExecute = false, CreateNoWindow = true };
        try
        {
            using var process = Process.Start(startInfo);
            if (process is not null)
                await process.WaitForExitAsync(CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(30), CancellationToken.None);
        }
        catch (Exception e) when (e is Win32Exception or TimeoutException)
        {
            lock (ServerLock) _server = null;   // the run fails on its own, and the next one may find what this one couldn't
        }
    });

    /// <summary>
    /// The next EnsureServerAsync call starts the server anew.
    /// </summary>
    internal static void ForgetServer()
    {
        lock (ServerLock) _server = null;
    }

    /// <summary>Runs a command on the device's shell and reads what it wrote.</summary>
    public static async Task<string?> ShellAsync(string adb, string serial, IEnumerable<string> command,
                                                 CancellationToken cancellationToken, TimeSpan? timeout = null)
    {
        await EnsureServerAsync(adb, cancellationToken);
        var (code, output) = await AndroidSdk.CaptureAsync(adb, ["-s", serial, "shell", ..command],
                                                           timeout: timeout ?? TimeSpan.FromSeconds(30), cancellationToken: cancellationToken);
        // Null means the command failed, so callers can't tell an empty reply from a failure by
        // output alone.
        return code == 0 ? output.Trim() : null;
    }

    /// <summary>Installs the apk, starts its launcher activity, and waits for its process.</summary>
    public static async Task<DeviceRun> RunApkAsync(AndroidSdk sdk, string serial, DeviceRunRequest request,
                                                    IOutputPane output, CancellationToken cancellationToken)
    {
        var adb = sdk.Adb ?? throw new InvalidOperationException("adb wasn't found. Install the Android SDK's platform-tools (Tools › Android › Install Android SDK Packages).");
        if (!File.Exists(request.ProgramPath))
            throw new FileNotFoundException($"{request.ProgramPath} doesn't exist.", request.ProgramPath);

        // The badging is how the apk names itself: its package, and — when it declares one —
        // the activity the manifest's LAUNCHER filter points at.
        var aapt = sdk.Aapt2 ?? throw new InvalidOperationException("aapt2 wasn't found, which reads the app's package and activity. Install the SDK's build-tools (Tools › Android › Install Android SDK Packages).");
        var (badged, details) = await AndroidSdk.CaptureAsync(aapt, ["dump", "badging", request.ProgramPath], cancellationToken: cancellationToken);
        if (badged != 0 || ParseBadging(details) is not { } apk)
            throw new InvalidDataException($"{Path.GetFileName(request.ProgramPath)} couldn't be read as an APK: {details.Trim()}");

        output.WriteLine($"Installing {Path.GetFileName(request.ProgramPath)} ({apk.Package}) on {serial}");
        var (installed, installOutput) = await AndroidSdk.CaptureAsync(
            adb, ["-s", serial, "install", "-r", "-t", request.ProgramPath],
            timeout: TimeSpan.FromMinutes(5), cancellationToken: cancellationToken);
        output.WriteLine(installOutput.Trim());
        if (installed != 0)
        {
            // A signature mismatch names its own fix; every other failure (incompatible
            // architecture, storage full, …) is reported as it came.
            if (installOutput.Contains("INSTALL_FAILED_UPDATE_INCOMPATIBLE", StringComparison.Ordinal))
                throw new ApkSignatureMismatchException(apk.Package, serial);
            throw new InvalidOperationException($"{apk.Package} couldn't be installed; see adb's output above.");
        }

        var activity = apk.LaunchActivity
            ?? (await ShellAsync(adb, serial, ["cmd", "package", "resolve-activity", "--brief", "-c", "android.intent.category.LAUNCHER", apk.Package], cancellationToken))
               ?.Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.Contains('/'))?.Split('/')[1]
            ?? throw new InvalidOperationException($"{apk.Package} has no activity the launcher starts, so there's nothing to open.");
        var component = $"{apk.Package}/{activity}";

        // An instance that's already running is stopped first, so the start below launches it fresh.
        var mono = request.Debug && request.Settings.GetValueOrDefault(DebuggerSetting) == MonoDebugger;
        await ShellAsync(adb, serial, ["am", "force-stop", apk.Package], cancellationToken);

        // The port the debugger will connect to is forwarded before the app starts, because mono
        // reads its connection settings once, when the runtime starts. `timeout` makes the app
        // give up after two minutes rather than waiting on a debugger that never arrived.
        int? debugPort = null;
        // The mono path is taken only when debugging and the debugger setting is exactly "mono".
        // Any other value uses the Java path.
        if (mono)
        {
            var hostPort = Adb.FreePort();
            // The host and device ends use the same port number because `debug.mono.connect`
            // carries only one port. The host number is free on the host, but the device end is
            // not checked.
            var (ok, fault) = await AndroidSdk.CaptureAsync(adb, ["-s", serial, "forward", $"tcp:{hostPort}", $"tcp:{hostPort}"], cancellationToken: cancellationToken);
            if (ok != 0) throw new InvalidOperationException($"adb couldn't forward a port for the debugger: {fault.Trim()}");

            // The device's own clock, which the timeout is measured against; the host's when it
            // can't be read.
            var deviceTime = long.TryParse(await ShellAsync(adb, serial, ["date", "+%s"], cancellationToken), out var seconds)
                ? seconds
                : DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            // The debugger settings are read as the application is being created, so they must be
            // in place before the package is started.
            foreach (var command in MonoDebugCommands(apk.Package, hostPort, deviceTime))
                await ShellAsync(adb, serial, command, cancellationToken);
            debugPort = hostPort;
        }

        // A sleeping or locked device would start the app behind its lock screen, so it's woken
        // and its keyguard dismissed first.
        await ShellAsync(adb, serial, ["input", "keyevent", "KEYCODE_WAKEUP"], cancellationToken);
        await ShellAsync(adb, serial, ["wm", "dismiss-keyguard"], cancellationToken);

        var start = new List<string> { "am", "start", "-n", component };
        // -D makes the app wait for a Java debugger; with mono's agent there's nothing to add.
        if (request.Debug && !mono) start.Insert(2, "-D");
        output.WriteLine($"Starting {component}{(request.Debug ? ", waiting for the debugger" : "")}");
        var started = await ShellAsync(adb, serial, start, cancellationToken);
        // `am start` can report an error in its text while still exiting normally, so the text is
        // checked as well as the exit code.
        if (started is null || started.Contains("Error", StringComparison.Ordinal))
            throw new InvalidOperationException($"{component} couldn't be started: {started}");

        var pid = await Adb.WaitForProcessAsync(adb, serial, apk.Package, cancellationToken)
            ?? throw new InvalidOperationException($"{apk.Package} started but its process didn't appear.");

        // For a Java debugger the app's JDWP socket is forwarded to a host port, which the run
        // names for the debugger to attach to. A build that isn't debuggable never offers one.
        if (request.Debug && !mono)
        {
            debugPort = await Adb.ForwardJdwpAsync(adb, serial, pid, cancellationToken)
                ?? throw new InvalidOperationException($"{apk.Package} isn't waiting for a debugger. Debugging needs a debuggable build (android:debuggable, as Debug builds are).");
        }

        // The app's log goes to the output pane for as long as its process runs.
        var log = Adb.StartLog(adb, serial, pid, output);
        // Monitoring uses CancellationToken.None, so cancelling the run never skips the cleanup at
        // the end. Only the process vanishing ends the loop.
        var completion = Task.Run(async () =>
        {
            // The process is polled for; a restarted app gets a new pid, which the log follows.
            // Three misses in a row end the run.
            var missing = 0;
            while (missing < 3)
            {
                await Task.Delay(1000);
                var pids = await Adb.ShellAsync(adb, serial, ["pidof", apk.Package], CancellationToken.None, TimeSpan.FromSeconds(10))
                           is { Length: > 0 } current
                    ? current.Split(' ', StringSplitOptions.RemoveEmptyEntries) : [];
                // A failed `pidof` (null from ShellAsync) also counts as a miss. With the 1 s
                // delay, the run ends about three seconds after the process is gone, plus shell
                // time.
                if (pids.Length == 0) missing++;
                else
                {
                    missing = 0;
                    // Pids are compared as strings. While the original pid is still listed, the
                    // log keeps following it even if other processes share the package.
                    if (!pids.Contains(pid))
                    {
                        pid = pids[0];
                        Adb.StopLog(log);
                        log = Adb.StartLog(adb, serial, pid, output);
                    }
                }
            }
            Adb.StopLog(log);
            if (debugPort is { } hostPort)
                await AndroidSdk.CaptureAsync(adb, ["-s", serial, "forward", "--remove", $"tcp:{hostPort}"]);
            // These undo `debug.mono.connect` and `set-debug-app`, so a later start without a
            // debugger doesn't try to connect.
            if (mono)
            {
                await Adb.ShellAsync(adb, serial, ["setprop", "debug.mono.connect", "''"], CancellationToken.None);
                await Adb.ShellAsync(adb, serial, ["am", "clear-debug-app"], CancellationToken.None);
            }
            output.WriteLine(apk.Package + " has ended.");
        });
        return new DeviceRun
        {
            Completion = completion,
            StopAsync = async () =>
            {
                // Completion only finishes after three missed polls and its cleanup. Stopping
                // therefore waits a few seconds, but returns with the forward removed and the log
                // stopped.
                await Adb.ShellAsync(adb, serial, ["am", "force-stop", apk.Package], CancellationToken.None);
                await completion;
            },
            DebugPort = debugPort,
        };
    }

    /// <summary>
    /// The shell commands that make a mono app connect to its debugger on the given port.
    /// </summary>
    internal static IReadOnlyList<string[]> MonoDebugCommands(string package, int port, long deviceTime) =>
    [
        // Clears extra mono options a previous session may have left.
        ["setprop", "debug.mono.extra", "''"],
        // Where the debugger waits, and until when the app waits for it.
        ["setprop", "debug.mono.connect", $"port={port},timeout={deviceTime + 120}"],
        ["am", "set-debug-app", package],
    ];

    /// <summary>
    /// Uninstalls a package, for the run that needs a clean install rather than an upgrade.
    /// </summary>
    public static async Task<bool> UninstallAsync(string adb, string serial, string package, IOutputPane output, CancellationToken cancellationToken) =>
        await ProcessRunner.RunAsync(adb, ["-s", serial, "uninstall", package], output: output, cancellationToken: cancellationToken) == 0;

    // `adb shell pidof` finds the app's process however it was started. Polled for rather than
    // read once, because launching an activity and its process appearing are not the same moment.
    private static async Task<string?> WaitForProcessAsync(string adb, string serial, string package, CancellationToken cancellationToken)
    {
        // 40 attempts 250 ms apart wait about ten seconds, plus the time each shell call takes,
        // before giving up with null.
        for (var attempt = 0; attempt < 40; attempt++)
        {
            var pid = await ShellAsync(adb, serial, ["pidof", package], cancellationToken);
            // `pidof` may print several space-separated pids, and the first is taken.
            if (pid is { Length: > 0 }) return pid.Split(' ')[0];
            await Task.Delay(250, cancellationToken);
        }
        return null;
    }

    // After `am start -D` the app waits for a debugger, and appears in `adb jdwp`'s pid list
    // once its JDWP socket is open. That socket is then forwarded to a free host port.
    // Returns the host port the debugger attaches to, or null if none could be forwarded.
    private static async Task<int?> ForwardJdwpAsync(
        string adb, string serial, string pid, CancellationToken cancellationToken)
    {
        for (var attempt = 0; attempt < 40; attempt++)
        {
            var (_, everyPid) = await AndroidSdk.CaptureAsync(adb, ["-s", serial, "jdwp"],
                timeout: TimeSpan.FromSeconds(1), cancellationToken: cancellationToken);
            // Only the listed pids are used, not the exit code. The 1-second timeout bounds each
            // listing, and 40 attempts at 250 ms give about ten seconds plus call time.
            if (everyPid.Split('\n').Select(l => l.Trim()).Contains(pid))
            {
                var port = Adb.FreePort();
                var (code, _) = await AndroidSdk.CaptureAsync(
                    adb, ["-s", serial, "forward", $"tcp:{port}", $"jdwp:{pid}"], cancellationToken: cancellationToken);
                // If the forward fails, the next attempt picks a new port.
                if (code == 0) return port;
            }
            await Task.Delay(250, cancellationToken);
        }
        return null;
    }

    private static Process? StartLog(string adb, string serial, string pid, IOutputPane output)
    {
        var startInfo = new ProcessStartInfo(adb)
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
        };
        // ArgumentList quotes each argument separately. `--pid` limits the log to that process,
        // and `-v time` prefixes each line with its time.
        foreach (var argument in new[] { "-s", serial, "logcat", "--pid=" + pid, "-v", "time" })
            startInfo.ArgumentList.Add(argument);
        var log = new Process { StartInfo = startInfo };
        log.OutputDataReceived += (_, e) => { if (e.Data is not null) output.WriteLine(e.Data); };
        // An adb that can't be started yields no log, and StopLog accepts the null.
        try { log.Start(); log.BeginOutputReadLine(); return log; }
        catch (Win32Exception) { log.Dispose(); return null; }
    }

    private static void StopLog(Process? log)
    {
        if (log is null) return;
        // Kill throws InvalidOperationException when the process has already exited, which is
        // expected here.
        try { log.Kill(); } catch (InvalidOperationException) { }
        log.Dispose();
    }

    // Port 0 lets the OS choose an unused one, and the listener is released at once; its number
    // is handed to the `adb forward` that takes it over.
    internal static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>
    /// Multiline lets ^ match the start of every line of aapt2's output, not only the first.
    /// </summary>
    [GeneratedRegex("^package: name='([^']+)'", RegexOptions.Multiline)]
    private static partial Regex PackageName();

    [GeneratedRegex("^launchable-activity: name='([^']+)'", RegexOptions.Multiline)]
    private static partial Regex LaunchableActivity();
}
