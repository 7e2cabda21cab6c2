/*
 * Keeps a set of QEMU phones, each a folder holding device.json, SSH keys, a disk overlay and a
 * cloud-init seed, and reports them as devices with a start state. Starting a phone is serialized
 * per id. It checks for QEMU and the base image, then builds the overlay, keys and seed and
 * launches the machine. It then waits for SSH, cloud-init and the Phosh unlock before marking it
 * ready. Running a program copies it over ssh, runs it inside the Phosh session with its output
 * streamed, and can forward a debug port. Stop, reset and delete shut the machine down before
 * touching its files.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Text.Json;

using TordaTia.Sdk;

namespace TordaTia.Plugin.Linux;

/// <summary>A Linux phone: a QEMU machine on Phosh, named and pointed at by a folder containing device.json.</summary>
internal sealed record LinuxDevice(string Id, string Name, LinuxArchitecture Architecture, int Width, int Height)
{
    /// <summary>
    /// Adds "(emulated, slow)" only when the phone's architecture differs from the host's, e.g. an
    /// Arm64 phone on an x64 host.
    /// </summary>
    public string Detail => $"Debian 13 with Phosh · {LinuxArchitectures.DisplayName(Architecture)}{(Architecture == LinuxArchitectures.Host ? "" : " (emulated, slow)")} · {Width}×{Height}";
}

/// <summary>Owns the Linux phones: creating, starting, stopping and deleting them, and running programs on them.</summary>
internal sealed class LinuxDeviceProvider : IDeviceProvider
{
    public const string Platform = "linux";
    private readonly IShell _shell;
    private readonly IOutputService _output;
    private readonly Qemu _qemu;
    private readonly LinuxImages _images;
    private readonly string _devicesFolder;
    /// Phosh starts with the screen locked; this waits up to a minute for the user's Phosh session and unlocks it.
    internal const string UnlockCommand = "for i in $(seq 60); do s=$(loginctl list-sessions --no-legend | awk '$3==\"user\" && $4==\"seat0\" {print $1; exit}'); if [ -n \"$s\" ] && pgrep -u user -x phosh >/dev/null; then sleep 2; loginctl unlock-session \"$s\"; sleep 3; loginctl unlock-session \"$s\"; exit 0; fi; sleep 1; done; exit 1";
    /// <summary>
    /// One entry per machine launched by this provider; it is removed only by the machine's exit
    /// handler, so it also covers machines still starting or stopping.
    /// </summary>
    private readonly ConcurrentDictionary<string, Running> _running = new();
    /// <summary>One gate per phone, so only one start of it runs at a time.</summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _starts = new();

    public LinuxDeviceProvider(IShell shell, IOutputService output, Qemu qemu, LinuxImages images, string devicesFolder)
    {
        _shell = shell;
        _output = output;
        _qemu = qemu;
        _images = images;
        _devicesFolder = devicesFolder;
    }

    public string Id => "linux-qemu";
    public string Name => "Linux phone emulator (QEMU)";
    public event EventHandler? DevicesChanged;

    private IOutputPane Output => _output.GetPane("Linux Devices");
    private string FolderOf(string id) => Path.Combine(_devicesFolder, id);

    /// <summary>
    /// Returns an empty list when the devices folder doesn't exist yet.
    /// </summary>
    public IReadOnlyList<LinuxDevice> Devices()
    {
        if (!Directory.Exists(_devicesFolder))
            return Array.Empty<LinuxDevice>();
        var devices = new List<LinuxDevice>();
        foreach (var folder in Directory.GetDirectories(_devicesFolder))
        {
            // Folders whose device.json can't be read or parsed come back null from Read and are
            // left out.
            var device = Read(Path.GetFileName(folder));
            if (device is not null)
                devices.Add(device);
        }
        // Sorted by name, ignoring case, using the current culture.
        return devices.OrderBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    private LinuxDevice? Read(string id)
    {
        try
        {
            // Any failure here returns null: a missing file or folder (IOException), bad JSON, a
            // missing property (KeyNotFoundException) or a value of the wrong JSON kind
            // (InvalidOperationException).
            using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(FolderOf(id), "device.json")));
            var root = document.RootElement;
            // A null name falls back to the folder's id.
            return new LinuxDevice(id, root.GetProperty("name").GetString() ?? id,
                LinuxArchitectures.Parse(root.GetProperty("architecture").GetString() ?? ""),
                root.GetProperty("width").GetInt32(), root.GetProperty("height").GetInt32());
        }
        catch (Exception ex) when (ex is IOException or JsonException or KeyNotFoundException or InvalidOperationException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public Task<IReadOnlyList<DeviceInfo>> FindDevicesAsync(CancellationToken cancellationToken)
    {
        var devices = new List<DeviceInfo>();
        devices.AddRange(Devices().Select(Info));
        return Task.FromResult<IReadOnlyList<DeviceInfo>>(devices);
    }

    /// <summary>
    /// Stopping takes precedence over Ready, and Ready over Starting; a phone with no entry in
    /// _running shows as Stopped.
    /// </summary>
    private DeviceInfo Info(LinuxDevice device) => new(device.Id, device.Name, DeviceKind.Emulator, Platform)
    {
        Detail = device.Detail,
        Architecture = device.Architecture == LinuxArchitecture.Arm64 ? System.Runtime.InteropServices.Architecture.Arm64 : System.Runtime.InteropServices.Architecture.X64,
        State = _running.TryGetValue(device.Id, out var running)
            ? (running.Stopping ? DeviceState.Stopping : running.Ready ? DeviceState.Ready : DeviceState.Starting)
            : DeviceState.Stopped
    };

    private void Changed() => DevicesChanged?.Invoke(this, EventArgs.Empty);

    // --- Creating and storing ------------------------------------------------

    public async Task<LinuxDevice> CreateAsync(string name, LinuxArchitecture architecture, int width, int height, CancellationToken cancellationToken)
    {
        // "N" formats the Guid as 32 hex digits, so after the six-character "linux-" prefix,
        // [..14] keeps eight of them, e.g. "linux-3f2a9c01".
        var id = $"linux-{Guid.NewGuid():N}"[..14];
        var folder = FolderOf(id);
        Directory.CreateDirectory(folder);
        await File.WriteAllTextAsync(Path.Combine(folder, "device.json"), JsonSerializer.Serialize(new
        {
            name,
            architecture = LinuxArchitectures.DebianName(architecture),
            width,
            height
        }, new JsonSerializerOptions { WriteIndented = true }), cancellationToken);
        // Keys are made when the phone is created; StartOnceAsync makes them again if they are
        // missing later.
        await DeviceKeys.MakeAsync(folder, id, cancellationToken);
        Changed();
        return new LinuxDevice(id, name, architecture, width, height);
    }

    // --- Starting and stopping -----------------------------------------------

    public Task StartAsync(DeviceInfo device, CancellationToken cancellationToken) => StartAsync(device.Id, cancellationToken);

    /// <summary>
    /// Every start of the same id goes through one semaphore, so a second caller waits and then
    /// finds the first caller's entry in _running.
    /// </summary>
    private async Task<Running> StartAsync(string id, CancellationToken cancellationToken)
    {
        var gate = _starts.GetOrAdd(id, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken);
        try
        {
            return await StartOnceAsync(id, cancellationToken);
        }
        finally
        {
            gate.Release();
        }
    }

    private async Task<Running> StartOnceAsync(string id, CancellationToken cancellationToken)
    {
        // A phone already in _running is not launched again. The caller waits for its readiness
        // task, which rethrows if startup failed, and receives the same Running.
        if (_running.TryGetValue(id, out var already))
        {
            if (already.Starting is not null)
                await already.Starting.WaitAsync(cancellationToken);
            return already;
        }
        var device = Read(id) ?? throw new InvalidOperationException("That Linux device no longer exists.");
        // Both the emulator for this architecture and _qemu.Image must be present; the image is
        // used below to create the overlay.
        var qemuImage = _qemu.System(device.Architecture) is null ? null : _qemu.Image;
        if (qemuImage is null)
            throw new InvalidOperationException("QEMU for " + LinuxArchitectures.DisplayName(device.Architecture) + " wasn't found. " + Qemu.InstallHint);
        var output = Output;
        output.Activate();
        var baseImage = await _images.EnsureBaseAsync(device.Architecture, output, cancellationToken)
            ?? throw new InvalidOperationException("The phone image isn't set up; see Output › Linux Devices.");
        var folder = FolderOf(id);
        var disk = Path.Combine(folder, "disk.qcow2");
        // The overlay is made only when missing, so the phone's contents persist between starts
        // until a reset deletes it.
        if (!File.Exists(disk))
            await QemuMachine.CreateOverlayAsync(qemuImage, baseImage, disk, "16G", cancellationToken);
        var keys = DeviceKeys.In(folder, id);
        if (!keys.Exist)
            keys = await DeviceKeys.MakeAsync(folder, id, cancellationToken);
        var seed = Path.Combine(folder, "seed.iso");
        // The seed is rewritten on every start, so it always carries the current name, screen size
        // and keys.
        CloudInit.WriteSeed(seed, CloudInit.MetaData("ixsavia-" + id, HostName(device.Name)),
            CloudInit.DeviceUserData(keys.UserPublicKey, keys.HostPrivateKey, keys.HostPublicKey, device.Width, device.Height));
        var options = new QemuMachineOptions(device.Architecture, disk, seed, folder, device.Name)
        {
            Width = device.Width,
            Height = device.Height
        };
        output.WriteLine($"Starting {device.Name} ({device.Detail}).");
        var machine = QemuMachine.Start(_qemu, options, output);
        var running = new Running(machine, keys.Ssh(machine.SshPort));
        // The entry is stored before the readiness wait, so the device shows as Starting while it
        // boots.
        _running[id] = running;
        machine.Exited.ContinueWith(_ =>
        {
            // Removes the entry only if it is still this Running instance, so a newer start under
            // the same id is not dropped. QEMU's errors are left out of the message when the stop
            // was requested.
            _running.TryRemove(new KeyValuePair<string, Running>(id, running));
            output.WriteLine(device.Name + " has stopped." + (running.Stopping || machine.Errors.Length == 0 ? "" : " QEMU said: " + machine.Errors));
            Changed();
        }, TaskScheduler.Default);
        Changed();
        // Stored in Starting so callers that find this entry can wait on the same task.
        running.Starting = WaitUntilReadyAsync(device, running, cancellationToken);
        await running.Starting;
        return running;
    }

    /// Waits until the phone answers over SSH, that cloud-init finished, and tries to unlock Phosh.
    private async Task WaitUntilReadyAsync(LinuxDevice device, Running running, CancellationToken cancellationToken)
    {
        // A machine without an accelerator gets 15 minutes to answer over SSH instead of 3.
        var timeout = running.Machine.Accelerator is null ? TimeSpan.FromMinutes(15) : TimeSpan.FromMinutes(3);
        try
        {
            // The exit check lets the wait end early when QEMU quits, which leads to an error
            // carrying QEMU's own messages.
            if (!await running.Ssh.WaitAsync(timeout, () => running.Machine.HasExited, cancellationToken))
                throw new InvalidOperationException(running.Machine.HasExited ? "QEMU stopped: " + running.Machine.Errors : $"{device.Name} didn't answer over SSH within {timeout.TotalMinutes:0} minutes.");
            // Its exit code is ignored; the call only delays the unlock until cloud-init has
            // finished.
            await running.Ssh.RunAsync("cloud-init status --wait", cancellationToken);
            // UnlockCommand looks for user's session on seat0 once a second, up to 60 times. When
            // phosh runs, it unlocks that session twice and exits 0; otherwise it exits 1. A
            // failed unlock still counts as ready and only changes the message.
            var (status, _) = await running.Ssh.RunAsync(UnlockCommand, cancellationToken);
            running.Ready = true;
            Output.WriteLine(status == 0 ? device.Name + " is ready. If the phone locks, its PIN is 1234." : device.Name + " is ready. Phosh starts locked: swipe up and enter the PIN 1234.");
            Changed();
        }
        catch
        {
            // On any failure or cancellation the machine is killed. Its exit handler then removes
            // the entry, so the next start launches a fresh machine.
            running.Machine.Kill();
            throw;
        }
    }

    /// The machine's own name: DNS-safe, since it's used as the network hostname.
    internal static string HostName(string name)
    {
        // Every character other than an ASCII letter or digit becomes '-', and runs of dashes
        // collapse. For example "My  Phone 2!" becomes "my--phone-2-", then "my--phone-2", then
        // "my-phone-2".
        var simple = new string(name.ToLowerInvariant().Select(c => char.IsAsciiLetterOrDigit(c) ? c : '-').ToArray()).Trim('-');
        while (simple.Contains("--"))
            simple = simple.Replace("--", "-");
        // A name with no letters or digits becomes "linux-phone". Longer names are cut to 63
        // characters and any dash left at the cut is trimmed.
        return simple.Length == 0 ? "linux-phone" : simple[..Math.Min(simple.Length, 63)].TrimEnd('-');
    }

    public Task StopAsync(DeviceInfo device, CancellationToken cancellationToken) => StopAsync(device.Id, cancellationToken);

    private async Task StopAsync(string id, CancellationToken cancellationToken)
    {
        // Does nothing for a phone that isn't running.
        if (!_running.TryGetValue(id, out var running))
            return;
        // Marking it Stopping first shows the new state at once and makes the exit message leave
        // out QEMU's errors.
        running.Stopping = true;
        Changed();
        var machine = running.Machine;
        // Only a ready phone is asked to power off over SSH; otherwise, or when it doesn't exit
        // within 30 seconds, QEMU is asked to quit.
        if (running.Ready)
        {
            await running.Ssh.RunAsync("sudo systemctl poweroff", cancellationToken);
            if (await machine.WaitForExitAsync(TimeSpan.FromSeconds(30)))
                return;
        }
        try
        {
            await machine.QuitAsync(cancellationToken);
        }
        catch (Exception ex) when (ex is IOException or System.Net.Sockets.SocketException) { }
        if (!await machine.WaitForExitAsync(TimeSpan.FromSeconds(5)))
            machine.Kill();
    }

    public async Task<int> ForwardPortAsync(DeviceInfo device, int guestPort, CancellationToken cancellationToken)
    {
        // A phone that isn't ready is started first, or waited for if a start is already under
        // way.
        var running = _running.TryGetValue(device.Id, out var r) && r.Ready ? r : await StartAsync(device.Id, cancellationToken);
        return await running.Machine.ForwardAsync(guestPort, cancellationToken);
    }

    // --- Running a program ---------------------------------------------------

    public async Task<DeviceRun> RunAsync(DeviceInfo device, DeviceRunRequest request, CancellationToken cancellationToken)
    {
        // Starts the phone if needed, copies the program to ~/ixsavia/<name>, and runs it through
        // the session script over a streaming ssh process. The returned run completes when that
        // ssh process ends.
        var running = _running.TryGetValue(device.Id, out var r) && r.Ready ? r : await StartAsync(device.Id, cancellationToken);
        var output = request.Output ?? Output;
        var program = Path.GetFullPath(request.ProgramPath);
        // A debug run fails early unless the "debugPort" setting parses as an integer.
        int? guestDebugPort = request.Debug
            ? (int.TryParse(request.Settings.GetValueOrDefault("debugPort"), out var parsedPort) ? parsedPort : throw new InvalidOperationException("A debug run on a Linux device needs the port its debugger listens on (the run's \"debugPort\" setting)."))
            : null;
        var isFolder = Directory.Exists(program);
        if (!isFolder && !File.Exists(program))
            throw new FileNotFoundException(program + " doesn't exist.");
        // Trailing separators are trimmed first so a folder path still yields its own name.
        var name = Path.GetFileName(program.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        // What to run once there: a folder's named file, or the copied file itself.
        var executable = isFolder ? (request.Settings.GetValueOrDefault("executable") ?? throw new InvalidOperationException("Which file in " + name + " to run wasn't said (the run's \"executable\" setting).")) : name;
        var remote = "ixsavia/" + name;
        // Quote wraps text in single quotes and turns each ' into '\'' so the shell reads it
        // literally, e.g. it's becomes 'it'\''s'. The old copy is deleted so files from a previous
        // run don't remain.
        await running.Ssh.RunAsync("rm -rf " + Quote(remote) + " && mkdir -p ixsavia", cancellationToken);
        await running.Ssh.CopyAsync(program, remote, cancellationToken);
        // The program runs with the environment of the phone's Phosh session, so it sees the Wayland display and the session bus.
        var script = Path.Combine(FolderOf(device.Id), SessionScript.FileName);
        // Line endings are forced to LF, since the guest's sh would read a CR as part of each
        // line.
        await File.WriteAllTextAsync(script, SessionScript.Text.ReplaceLineEndings("\n"), cancellationToken);
        await running.Ssh.CopyAsync(script, "ixsavia/" + SessionScript.FileName, cancellationToken);
        // A copied folder is run from inside itself; a single file is run from ixsavia.
        var directory = isFolder ? remote : "ixsavia";
        // The program's process id is noted in a file, so stopping it later can reach it.
        var pidFile = "ixsavia/" + name + ".pid";
        // The arguments are appended unquoted, so the guest shell splits and expands them.
        var arguments = request.Settings.GetValueOrDefault("arguments") is { Length: > 0 } given ? " " + given : "";
        // $$ is the remote shell's process id, and exec keeps that id for the session script, so
        // the pid file names the process that StopAsync signals.
        var command = $"cd {Quote(directory)} && chmod +x {Quote(executable)} && echo $$ > ~/{Quote(pidFile)} && exec sh ~/ixsavia/{SessionScript.FileName} ./{Quote(executable)}{arguments}";
        if (request.Output is null)
            output.WriteLine($"Running {name} on {device.Name}.");
        var process = StartStreaming(running.Ssh.CommandArguments(command), output);
        // The completion task finishes only after the end message has been written.
        var completion = process.WaitForExitAsync().ContinueWith(_ => output.WriteLine($"{name} has ended (exit code {process.ExitCode})."), TaskScheduler.Default);
        int? debugPort = null;
        if (guestDebugPort is { } port)
        {
            // Waits until something listens on the debug port; a machine without acceleration gets longer.
            var deadline = DateTime.UtcNow + (running.Machine.Accelerator is null ? TimeSpan.FromMinutes(5) : TimeSpan.FromMinutes(1));
            // ss -Hltn lists listening TCP sockets without a header; grep -q . exits 0 only when
            // at least one line matches the port. The check repeats every 500 ms.
            while ((await running.Ssh.RunAsync($"ss -Hltn 'sport = :{port}' | grep -q .", cancellationToken)).Item1 != 0)
            {
                // Gives up when the program has already ended or the deadline has passed, killing
                // ssh first; InvalidOperationException is ignored for a process that has already
                // exited.
                if (completion.IsCompleted || DateTime.UtcNow > deadline)
                {
                    try
                    {
                        process.Kill(entireProcessTree: true);
                    }
                    catch (InvalidOperationException) { }
                    throw new InvalidOperationException($"{name} didn't start listening for the debugger on port {port}.");
                }
                await Task.Delay(500, cancellationToken);
            }
            // The returned local port is what a debugger on the host connects to.
            var local = await running.Machine.ForwardAsync(port, cancellationToken);
            debugPort = local;
            // The machine outlives the run, so the forward is removed once the run ends.
            _ = completion.ContinueWith(_ => running.Machine.UnforwardAsync(local, CancellationToken.None), TaskScheduler.Default);
        }
        return new DeviceRun
        {
            Completion = completion,
            DebugPort = debugPort,
            Location = "/home/user/" + remote,
            StopAsync = async () =>
            {
                // Asks the program to end, then forces it; ssh is killed if the run hasn't ended within five seconds.
                await running.Ssh.RunAsync($"kill $(cat ~/{Quote(pidFile)}) 2>/dev/null; sleep 2; kill -9 $(cat ~/{Quote(pidFile)}) 2>/dev/null; true", CancellationToken.None);
                // The guest command always exits 0 because of the final "true", so the local ssh
                // process is what's checked; it is killed if the run hasn't ended after five
                // seconds.
                if (await Task.WhenAny(completion, Task.Delay(5000)) != completion)
                {
                    try
                    {
                        process.Kill(entireProcessTree: true);
                    }
                    catch (InvalidOperationException) { }
                }
                await completion;
            }
        };
    }

    /// Single-quotes text for the shell ssh runs.
    internal static string Quote(string text) => "'" + text.Replace("'", "'\\''", StringComparison.Ordinal) + "'";

    /// Runs ssh with its output going to the output pane as it comes.
    private static Process StartStreaming(IReadOnlyList<string> sshArguments, IOutputPane output)
    {
        // Standard input is closed right after starting so ssh has nothing to wait on. The null
        // line that marks the end of each stream is skipped, and both streams go to the same pane.
        var info = new ProcessStartInfo(Ssh.Tool("ssh"))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
        };
        foreach (var argument in sshArguments)
            info.ArgumentList.Add(argument);
        var process = Process.Start(info) ?? throw new InvalidOperationException("ssh didn't start.");
        process.StandardInput.Close();
        process.OutputDataReceived += (_, e) => { if (e.Data is not null) output.WriteLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data is not null) output.WriteLine(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    /// <summary>
    /// Both actions ask for confirmation before doing anything.
    /// </summary>
    public IReadOnlyList<DeviceAction> GetActions(DeviceInfo device) => new[]
    {
        new DeviceAction("Reset…", () => ResetAsync(device), "undo"),
        new DeviceAction("Delete…", () => DeleteAsync(device), "delete")
    };

    private async Task ResetAsync(DeviceInfo device)
    {
        // The access-key underscore is not part of the returned label, so the answer is compared
        // with "Reset".
        if (await _shell.ShowMessageAsync("Reset Linux Device", $"Reset {device.Name}? Everything on it (programs copied to it, files, settings) is lost; it starts again as a new phone.",
            ["_Reset", "Cancel"]) != "Reset")
            return;
        await StopAsync(device.Id, CancellationToken.None);
        // Keys, device.json and the seed stay. The next start creates a new overlay from the base
        // image, and cloud-init sets the phone up again.
        DeleteDisk(device.Id);
        Output.WriteLine(device.Name + " was reset; it sets itself up again when it next starts (a minute).");
        Changed();
    }

    private void DeleteDisk(string id)
    {
        // File.Delete does not throw when a file is already missing.
        File.Delete(Path.Combine(FolderOf(id), "disk.qcow2"));
        File.Delete(Path.Combine(FolderOf(id), "efivars.fd"));
    }

    private async Task DeleteAsync(DeviceInfo device)
    {
        if (await _shell.ShowMessageAsync("Delete Linux Device", "Delete " + device.Name + " and everything on it?", ["_Delete", "Cancel"]) != "Delete")
            return;
        await StopAsync(device.Id, CancellationToken.None);
        // Once the folder is gone, Devices no longer lists the phone.
        Directory.Delete(FolderOf(device.Id), recursive: true);
        Changed();
    }

    /// <summary>
    /// Stops are run one after another, each awaited for up to ten seconds, with their failures
    /// ignored; any machine still listed afterwards is killed.
    /// </summary>
    public void StopAll()
    {
        // ConcurrentDictionary.Keys returns a snapshot, so entries removed by exit handlers during
        // the loop don't disturb it.
        foreach (var id in _running.Keys)
        {
            try { StopAsync(id, CancellationToken.None).Wait(TimeSpan.FromSeconds(10)); }
            catch (AggregateException) { }
        }
        foreach (var running in _running.Values)
            running.Machine.Kill();
    }

    /// <summary>
    /// State shared between starting, stopping, running and the exit handler for one launched
    /// machine.
    /// </summary>
    private sealed class Running(QemuMachine machine, Ssh ssh)
    {
        public QemuMachine Machine { get; } = machine;
        public Ssh Ssh { get; } = ssh;
        /// <summary>
        /// Volatile because these flags are written by startup and stop tasks and read from other
        /// threads, e.g. by Info.
        /// </summary>
        public volatile bool Ready;
        public volatile bool Stopping;
        /// <summary>
        /// The readiness task from StartOnceAsync; it is null only briefly, between storing the
        /// entry and starting the wait.
        /// </summary>
        public Task? Starting;
    }
}
