using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Linux;

/// <summary>
/// One running qemu-system: accelerated where <see cref="Qemu.Accelerator"/> allows, its ssh on a free port of
/// this computer, its monitor on another (for quitting and forwarding ports), and its serial console written to
/// console.log in the machine's folder.
/// </summary>
internal sealed class QemuMachine
{
    private const string Network = "net0";

    private readonly Process _process;
    private readonly int _monitorPort;
    private readonly string _console;
    private readonly StringBuilder _errors = new();

    private QemuMachine(Process process, int sshPort, int monitorPort, string console, string? accelerator)
    {
        _process = process;
        SshPort = sshPort;
        _monitorPort = monitorPort;
        _console = console;
        Accelerator = accelerator;
        Exited = process.WaitForExitAsync();
    }

    /// <summary>The port on 127.0.0.1 forwarded to the machine's ssh (22).</summary>
    public int SshPort { get; }

    /// <summary>kvm, hvf or whpx; null when the machine is emulated in software.</summary>
    public string? Accelerator { get; }

    public Task Exited { get; }

    public bool HasExited => _process.HasExited;

    /// <summary>What QEMU wrote to its error stream.</summary>
    public string Errors
    {
        get { lock (_errors) return _errors.ToString().Trim(); }
    }

    /// <summary>A copy-on-write disk over <paramref name="baseImage"/>, so the base stays as it is.</summary>
    public static async Task CreateOverlayAsync(string qemuImg, string baseImage, string overlay, string size, CancellationToken cancellationToken)
    {
        var (code, output) = await Ssh.CaptureAsync(qemuImg,
            ["create", "-f", "qcow2", "-F", "qcow2", "-b", Path.GetFullPath(baseImage), overlay, size], cancellationToken);
        if (code != 0)
            throw new InvalidOperationException("qemu-img couldn't make the disk: " + output.Trim());
    }

    /// <summary>Starts the machine. Its output goes to <paramref name="pane"/>, its errors to <see cref="Errors"/>.</summary>
    public static QemuMachine Start(Qemu qemu, QemuMachineOptions options, IOutputPane pane)
    {
        var system = qemu.System(options.Architecture)
            ?? throw new InvalidOperationException("QEMU for " + options.Architecture.DisplayName() + " wasn't found. " + Qemu.InstallHint);
        if (options.Architecture == LinuxArchitecture.Arm64)
            options = qemu.WithFirmware(options);
        var accelerator = Qemu.Accelerator(options.Architecture);
        var sshPort = Ssh.FreePort();
        var monitorPort = Ssh.FreePort();
        var console = Path.Combine(options.Folder, "console.log");
        File.Delete(console);

        var start = new ProcessStartInfo(system)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        foreach (var argument in Arguments(options, accelerator, sshPort, monitorPort, console))
            start.ArgumentList.Add(argument);
        var process = Process.Start(start) ?? throw new InvalidOperationException("QEMU didn't start.");
        var machine = new QemuMachine(process, sshPort, monitorPort, console, accelerator);
        process.OutputDataReceived += (_, e) => { if (e.Data is not null) pane.WriteLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data is not null) lock (machine._errors) machine._errors.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return machine;
    }

    /// <summary>qemu-system's command line for the options.</summary>
    internal static List<string> Arguments(QemuMachineOptions options, string? accelerator, int sshPort, int monitorPort, string console)
    {
        var arm = options.Architecture == LinuxArchitecture.Arm64;
        List<string> arguments =
        [
            "-name", options.Name,
            "-machine", arm ? "virt" : "q35",
            "-accel", accelerator ?? "tcg",
            // The host's own processor where accelerated; otherwise the fullest QEMU emulates.
            "-cpu", accelerator is null ? "max" : "host",
            "-smp", "2",
            "-m", options.Memory.ToString(System.Globalization.CultureInfo.InvariantCulture),
            "-drive", $"file={options.Disk},if=virtio,format=qcow2",
            // cloud-init's NoCloud finds its seed by the volume's label, cidata.
            "-drive", $"file={options.Seed},if=virtio,format=raw,readonly=on",
            "-netdev", $"user,id={Network},hostfwd=tcp:127.0.0.1:{sshPort}-:22",
            "-device", $"virtio-net-pci,netdev={Network}",
            "-monitor", $"tcp:127.0.0.1:{monitorPort},server=on,wait=off",
            "-serial", "file:" + console,
        ];
        if (arm)
            arguments.AddRange([
                "-drive", $"if=pflash,format=raw,readonly=on,file={options.Firmware}",
                "-drive", $"if=pflash,format=raw,file={options.FirmwareVariables}",
            ]);
        if (options.Headless)
            arguments.AddRange(["-display", "none"]);
        else
            arguments.AddRange([
                "-device", $"virtio-gpu-pci,xres={options.Width},yres={options.Height}",
                "-device", "virtio-keyboard-pci",
                "-device", "virtio-tablet-pci",
            ]);
        return arguments;
    }

    public void Kill()
    {
        try { _process.Kill(entireProcessTree: true); }
        catch (InvalidOperationException) { }
    }

    /// <summary>Whether the machine exited within <paramref name="timeout"/>.</summary>
    public async Task<bool> WaitForExitAsync(TimeSpan timeout) =>
        await Task.WhenAny(Exited, Task.Delay(timeout)) == Exited;

    /// <summary>Asks QEMU to quit, as pulling the plug would.</summary>
    public Task QuitAsync(CancellationToken cancellationToken) => MonitorAsync("quit", cancellationToken);

    /// <summary>Forwards a free port of this computer to <paramref name="guestPort"/>; returns that port.</summary>
    public async Task<int> ForwardAsync(int guestPort, CancellationToken cancellationToken)
    {
        var port = Ssh.FreePort();
        await MonitorAsync($"hostfwd_add {Network} tcp:127.0.0.1:{port}-:{guestPort}", cancellationToken);
        return port;
    }

    public Task UnforwardAsync(int port, CancellationToken cancellationToken) =>
        MonitorAsync($"hostfwd_remove {Network} tcp:127.0.0.1:{port}", cancellationToken);

    /// <summary>One command to QEMU's human monitor, waiting for the prompt that follows it.</summary>
    private async Task MonitorAsync(string command, CancellationToken cancellationToken)
    {
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, _monitorPort, cancellationToken);
        var stream = client.GetStream();
        await stream.WriteAsync(Encoding.ASCII.GetBytes(command + "\n"), cancellationToken);
        // The monitor answers with its banner, an echo and a new "(qemu)" prompt; quit just closes.
        var buffer = new byte[4096];
        var seen = new StringBuilder();
        while (await stream.ReadAsync(buffer, cancellationToken) is var read and > 0)
        {
            seen.Append(Encoding.ASCII.GetString(buffer, 0, read));
            if (seen.ToString().Split(command).Length > 1 && seen.ToString().TrimEnd().EndsWith("(qemu)", StringComparison.Ordinal))
                break;
        }
    }

    /// <summary>
    /// Follows the serial console: each new line that <paramref name="filter"/> turns into text goes to the pane.
    /// Disposing stops following.
    /// </summary>
    public IDisposable FollowConsole(Func<string, string?> filter, IOutputPane pane)
    {
        var stop = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            while (!File.Exists(_console) && !stop.IsCancellationRequested)
                await Task.Delay(500);
            if (stop.IsCancellationRequested) return;
            using var reader = new StreamReader(new FileStream(_console, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
            var line = new StringBuilder();
            while (!stop.IsCancellationRequested)
            {
                var next = reader.Read();
                if (next < 0) { await Task.Delay(500); continue; }
                if (next != '\n') { if (next != '\r') line.Append((char)next); continue; }
                if (filter(line.ToString()) is { } shown) pane.WriteLine(shown);
                line.Clear();
            }
        });
        return new Following(stop);
    }

    /// <summary>Disposing stops the following; cancelling is what the loop watches.</summary>
    private sealed class Following(CancellationTokenSource stop) : IDisposable
    {
        public void Dispose() => stop.Cancel();
    }
}
