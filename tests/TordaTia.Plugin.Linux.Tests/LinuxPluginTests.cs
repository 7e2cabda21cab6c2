/*
 * Activates the Linux plug-in against a recording context and checks its parts with real tools:
 * what it registers, phone creation with SSH keys, the cloud-init seed disk, the qcow2 overlay,
 * QEMU's command line, a live QEMU machine driven through its monitor, and the session script.
 * Each test gets its own temporary root and context, and Dispose deletes the root. Tests that call
 * an external program skip unless that program is found under /usr/bin.
 */
using TordaTia.Plugin.Linux;
using TordaTia.Sdk;
using TordaTia.Tests;

namespace TordaTia.Plugin.Linux.Tests;

/// <summary>
/// The plug-in as the shell activates it, with Debian's qemu-utils, qemu-system-x86, genisoimage and
/// openssh-client (.ci/run installs them). The phone image itself is a download that can't be had here.
/// </summary>
public sealed class LinuxPluginTests : IDisposable
{
    readonly string _root = Directory.CreateTempSubdirectory("linux").FullName;
    readonly RecordingPluginContext _context;

    public LinuxPluginTests()
    {
        _context = new RecordingPluginContext("tordatia.linux", _root);
        // Activation registers the options page and the command that the first test checks.
        new LinuxPlugin().Activate(_context);
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Only /usr/bin is checked, so a tool installed anywhere else still skips the test.
    /// </summary>
    static void Needs(string tool) => Assert.SkipUnless(File.Exists("/usr/bin/" + tool), $"needs {tool}");

    /// <summary>
    /// Runs the tool and returns only its output text.
    /// </summary>
    static async Task<string> Capture(string tool, params string[] arguments) => (await Ssh.CaptureAsync(tool, arguments, CancellationToken.None)).Output;

    [Fact]
    public async Task ANewPhoneHasItsKeysAndIsListedStopped()
    {
        Needs("ssh-keygen");
        // The plug-in registers exactly one options page, whose only option is qemuPath, and
        // exactly one command.
        Assert.Equal(["qemuPath"], _context.All<OptionsPage>().Single().Options.Select(o => o.Key));
        Assert.Equal("linux.newDevice", _context.All<CommandDefinition>().Single().Id);
        var provider = new LinuxDeviceProvider(_context.Shell, _context.Output, new Qemu(() => ""), new LinuxImages(_context.Shell, new Qemu(() => ""), _root), _root);

        // A 360×720 amd64 phone; its files go in a folder named by its id under the root.
        var phone = await provider.CreateAsync("My Phone", LinuxArchitecture.Amd64, 360, 720, CancellationToken.None);
        var folder = Path.Combine(_root, phone.Id);
        var keys = DeviceKeys.In(folder, phone.Id);
        Assert.True(keys.Exist);
        Assert.StartsWith("ssh-ed25519 ", keys.UserPublicKey);
        // known_hosts pairs the alias ixsavia-<id> with the first two fields of the host public
        // key, its type and key, dropping any comment after them.
        Assert.Equal($"ixsavia-{phone.Id} {string.Join(' ', keys.HostPublicKey.Split(' ')[..2])}\n", File.ReadAllText(Path.Combine(folder, "known_hosts")));

        var listed = Assert.Single(await provider.FindDevicesAsync(CancellationToken.None));
        Assert.Equal((phone.Id, "My Phone", DeviceState.Stopped, "linux"), (listed.Id, listed.Name, listed.State, listed.Platform));
        // The detail ends with the screen size given at creation.
        Assert.EndsWith("· 360×720", listed.Detail);
    }

    [Fact]
    public async Task TheSeedIsACidataDiskWithTheUserAndTheHostKey()
    {
        Needs("genisoimage");
        Needs("ssh-keygen");
        var keys = await DeviceKeys.MakeAsync(_root, "phone", CancellationToken.None);
        var seed = Path.Combine(_root, "seed.iso");
        // HostName("My Phone!") gives my-phone: lower case, the space becomes a hyphen and the !
        // is dropped.
        CloudInit.WriteSeed(seed, CloudInit.MetaData("ixsavia-phone", LinuxDeviceProvider.HostName("My Phone!")),
            CloudInit.DeviceUserData(keys.UserPublicKey, keys.HostPrivateKey, keys.HostPublicKey, 360, 720));

        // Cloud-init's NoCloud source looks for a volume labelled cidata.
        Assert.Contains("Volume id: cidata", await Capture("isoinfo", "-d", "-i", seed));
        Assert.Equal("instance-id: ixsavia-phone\nlocal-hostname: my-phone\n", await Capture("isoinfo", "-R", "-i", seed, "-x", "/meta-data"));
        var user = await Capture("isoinfo", "-R", "-i", seed, "-x", "/user-data");
        Assert.StartsWith("#cloud-config\n", user);
        Assert.Contains("- name: user", user);
        Assert.Contains("plain_text_passwd: '1234'", user);
        Assert.Contains("  - " + keys.UserPublicKey, user);
        // The second line of the host private key appears in user-data, indented by four spaces.
        Assert.Contains("    " + keys.HostPrivateKey.Split('\n')[1], user);
        Assert.Contains("mode = 360x720", user);
        // BaseUserData lists phosh-core among its packages.
        Assert.Contains("- phosh-core", CloudInit.BaseUserData(keys.UserPublicKey, keys.HostPrivateKey, keys.HostPublicKey));
    }

    [Fact]
    public async Task TheDiskIsAnOverlayOfTheBaseImage()
    {
        Needs("qemu-img");
        var baseImage = Path.Combine(_root, "base.qcow2");
        await Capture("qemu-img", "create", "-f", "qcow2", baseImage, "64M");
        var disk = Path.Combine(_root, "disk.qcow2");
        // A 1G overlay on a 64M base: the overlay names the base as its backing file and has its
        // own virtual size.
        await QemuMachine.CreateOverlayAsync("qemu-img", baseImage, disk, "1G", CancellationToken.None);
        var info = await Capture("qemu-img", "info", disk);
        Assert.Contains("backing file: " + baseImage, info);
        Assert.Contains("virtual size: 1 GiB", info);
        // A base image that doesn't exist makes CreateOverlayAsync throw
        // InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => QemuMachine.CreateOverlayAsync("qemu-img", Path.Combine(_root, "none.qcow2"), disk + "2", "1G", CancellationToken.None));
    }

    [Fact]
    public void TheCommandLineFitsEachArchitecture()
    {
        var options = new QemuMachineOptions(LinuxArchitecture.Amd64, "d.qcow2", "s.iso", _root, "Phone") { Width = 360, Height = 720 };
        // Arguments passed: the options, the kvm accelerator, SSH host port 2222, monitor port
        // 4444 and the serial log file.
        var amd64 = string.Join(' ', QemuMachine.Arguments(options, "kvm", 2222, 4444, "c.log"));
        Assert.Contains("-machine q35 -accel kvm -cpu host", amd64);
        // SSH is reached through host port 2222, bound to loopback only and forwarded to the
        // guest's port 22.
        Assert.Contains("hostfwd=tcp:127.0.0.1:2222-:22", amd64);
        Assert.Contains("-monitor tcp:127.0.0.1:4444,server=on,wait=off -serial file:c.log", amd64);
        Assert.Contains("virtio-gpu-pci,xres=360,yres=720", amd64);

        // With a null accelerator, tcg is used. arm64 uses the virt machine with read-only
        // firmware code and writable firmware variables, and Headless means no display and no GPU
        // device.
        var arm64 = string.Join(' ', QemuMachine.Arguments(options with { Architecture = LinuxArchitecture.Arm64, Headless = true, Firmware = "code.fd", FirmwareVariables = "vars.fd" }, null, 2222, 4444, "c.log"));
        Assert.Contains("-machine virt -accel tcg -cpu max", arm64);
        Assert.Contains("if=pflash,format=raw,readonly=on,file=code.fd", arm64);
        Assert.Contains("if=pflash,format=raw,file=vars.fd", arm64);
        Assert.Contains("-display none", arm64);
        Assert.DoesNotContain("virtio-gpu", arm64);
    }

    [Fact]
    public async Task AMachineStartsForwardsAPortAndQuitsThroughItsMonitor()
    {
        Needs("qemu-system-x86_64");
        Needs("qemu-img");
        var disk = Path.Combine(_root, "disk.qcow2");
        await Capture("qemu-img", "create", "-f", "qcow2", disk, "64M");
        File.WriteAllText(Path.Combine(_root, "seed.iso"), "");
        // Headless, with 128 MB of memory; the seed ISO is only an empty file.
        var machine = QemuMachine.Start(new Qemu(() => ""), new QemuMachineOptions(LinuxArchitecture.Amd64, disk, Path.Combine(_root, "seed.iso"), _root, "Test") { Headless = true, Memory = 128 }, new RecordingPane());
        try
        {
            // The monitor listens once QEMU has set itself up.
            int? forwarded = null;
            // Up to 100 tries 100 ms apart, about ten seconds, stopping early once a port comes
            // back or QEMU exits. A SocketException means the monitor is not listening yet.
            for (var i = 0; i < 100 && forwarded is null && !machine.HasExited; i++)
            {
                try { forwarded = await machine.ForwardAsync(8080, CancellationToken.None); }
                catch (System.Net.Sockets.SocketException) { await Task.Delay(100); }
            }
            // Some virtual machines offer a /dev/kvm that QEMU can't run a processor on.
            Assert.SkipWhen(forwarded is null && machine.Accelerator == "kvm" && machine.Errors.Contains("kvm"), "this computer's KVM can't run QEMU: " + machine.Errors);
            Assert.True(forwarded.HasValue, machine.Errors);
            var port = forwarded.Value;
            // The forwarded host port is a new one, not the SSH port.
            Assert.NotEqual(machine.SshPort, port);
            await machine.UnforwardAsync(port, CancellationToken.None);
            await machine.QuitAsync(CancellationToken.None);
            // Quit goes through the monitor, and the process must then exit within 20 seconds.
            Assert.True(await machine.WaitForExitAsync(TimeSpan.FromSeconds(20)), machine.Errors);
            Assert.True(machine.HasExited);
        }
        finally
        {
            // Runs even when an assertion fails, so no QEMU process outlives the test.
            machine.Kill();
        }
    }

    [Fact]
    public async Task TheSessionScriptRunsTheProgramWithTheSessionsEnvironmentWhenThereIsOne()
    {
        var script = Path.Combine(_root, SessionScript.FileName);
        // sh runs the script, and the program and its arguments follow the script's path.
        File.WriteAllText(script, SessionScript.Text);
        // No phosh here: the program runs with the environment it was given.
        Assert.Equal("hello there\n", await Capture("sh", script, "echo", "hello", "there"));
        // A name with nothing usable in it falls back to linux-phone. "  A  b " is trimmed and
        // lowercased, and its inner run of spaces becomes one hyphen.
        Assert.Equal("linux-phone", LinuxDeviceProvider.HostName("!!!"));
        Assert.Equal("a-b", LinuxDeviceProvider.HostName("  A  b "));
    }
}
