using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Linux;

/// <summary>
/// Debian's cloud images, one per processor, and the phone image built from each: Debian 13 set up with
/// Phosh through cloud-init; every device is started from its architecture's image, so the Debian work is
/// done once.
/// </summary>
internal sealed class LinuxImages
{
    /// <summary>The two images a device can be, with Debian's published checksums (SHA-512), pinned: a
    /// changed image is changed programs running in Debian's name.</summary>
    public static readonly IReadOnlyList<LinuxImage> Pinned =
    [
        new(LinuxArchitecture.Amd64, new System.Uri(
            "https://cloud.debian.org/images/cloud/trixie/20261021-2638/debian-13-generic-amd64-20261021-2638.qcow2"),
            "70ef6adc1c16155f8d575731b37d0f976d1c60b6144ac3f57914a3f4b30b202b69584d5d143aa39da0f0fe81df9e5b698909c0d94c7d91c6f6c4bb6581ead5f0",
            438566912L),
        new(LinuxArchitecture.Arm64, new System.Uri(
            "https://cloud.debian.org/images/cloud/trixie/20261021-2638/debian-13-generic-arm64-20261021-2638.qcow2"),
            "0720988fd560dfa1d2975c4a1e4c39e3903ffd0f68e75be9e171f889cdbb53b7763dc9c54e951afc34055c6110b3b415196778e468a50bf26d294730a7f8eabe",
            431357952L),
    ];

    private const string Build = "20261021-2638";
    public const string SystemName = "Debian 13 with Phosh";
    private const string DiskSize = "16G";

    private IShell shell;
    private Qemu qemu;
    private string folder;
    /// <summary>
    /// One preparation per architecture, shared by parallel callers; reads and writes happen under
    /// the lock on this dictionary.
    /// </summary>
    private readonly Dictionary<LinuxArchitecture, Task<string?>> _preparing = [];

    public LinuxImages(IShell shell, Qemu qemu, string folder)
    {
        this.shell = shell;
        this.qemu = qemu;
        this.folder = folder;
    }

    /// <summary>The pinned image of the architecture.</summary>
    public static LinuxImage For(LinuxArchitecture architecture)
        => Pinned.First(i => i.Architecture == architecture);

    /// <summary>
    /// Named after the pinned image's build, so pinning a new image gives a new phone image name
    /// and an older one is never taken for it.
    /// </summary>
    public string BasePath(LinuxArchitecture architecture)
        => Path.Combine(folder, $"base-{LinuxImages.For(architecture).Build}-v2.qcow2");

    /// <summary>Whether the phone image already exists (nothing is downloaded or built to answer it).</summary>
    public bool IsPrepared(LinuxArchitecture architecture) => File.Exists(BasePath(architecture));

    /// <summary>Downloads Debian's image and builds the phone image from it, the first time; afterwards the
    /// stored image. The download is checked against the pinned checksum before it becomes a device's
    /// starting point, and the build says what went wrong in the Output pane. Parallel calls for the same
    /// architecture wait for one preparation.</summary>
    public Task<string?> EnsureBaseAsync(LinuxArchitecture architecture, IOutputPane output, CancellationToken cancellationToken)
    {
        // Checked without the lock: the phone image only takes this name once setup has finished
        // (the move in PrepareBaseAsync), so an existing file means it's done.
        if (IsPrepared(architecture)) return Task.FromResult<string?>(BasePath(architecture));

        lock (this._preparing)
        {
            // A running preparation is joined; a finished one, whether it gave a path or null, is
            // replaced, so a refused or failed preparation can be retried.
            if (!this._preparing.TryGetValue(architecture, out Task<string?>? task) || task.IsCompleted)
                this._preparing[architecture] = task = PrepareAsync(architecture, output, cancellationToken);
            return task;
        }
    }

    /// <summary>
    /// Returns the phone image's path, or null after saying why in the Output pane or the status
    /// bar.
    /// </summary>
    private async Task<string?> PrepareAsync(LinuxArchitecture architecture, IOutputPane output, CancellationToken cancellationToken)
    {
        LinuxImage image = LinuxImages.For(architecture);
        string download = Path.Combine(folder, image.FileName);
        // A download only gets this name after its checksum matched, so an existing one is used
        // without hashing it again or asking.
        if (!File.Exists(download))
        {
            // Size in decimal megabytes, e.g. 438566912 / 1_000_000 = 438 MB.
            string choice = await shell.ShowMessageAsync("Linux Device",
                $"The first {architecture.DisplayName()} Linux device needs Debian 13's cloud image (Debian's "
                + $"free software, about {image.Size / 1_000_000} MB), which TordaTia Studio downloads into "
                + "your user data folder and checks against a pinned checksum. It then sets it up as a phone, "
                + "installing Phosh and what programs need from Debian (about 1 GB more, 10 to 20 minutes); "
                + "later devices start from that in a minute.\n\nDownload and set it up now?",
                 "_Download", "Cancel");
            // Any other answer declines, and nothing is downloaded.
            if (choice != "Download")
            {
                output.WriteLine("The Debian image wasn't downloaded, so the device can't start.");
                return null;
            }
            if (!await DownloadAsync(image, download, output, cancellationToken)) return null;
        }
        // Also reached when the download already existed, e.g. after a setup that failed.
        return await PrepareBaseAsync(architecture, download, output, cancellationToken) ? BasePath(architecture) : null;
    }

    /// <summary>Downloads and checks the image; true when it's in place.</summary>
    private async Task<bool> DownloadAsync(LinuxImage image, string target, IOutputPane output, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(folder);
        // The download is written here and only moved to its real name after the checksum matched,
        // so an interrupted or bad download never looks finished.
        string part = target + ".partial";
        try
        {
            output.WriteLine($"Downloading {image.Uri}");
            using HttpClient http = new() { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
            using HttpResponseMessage response = await http.GetAsync(image.Uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            // A failed status throws HttpRequestException, reported below like other download
            // failures.
            response.EnsureSuccessStatusCode();

            string checksum;
            await using (Stream source = await response.Content.ReadAsStreamAsync(cancellationToken))
            await using (FileStream file = File.Create(part))
            {
                using IncrementalHash sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA512);
                byte[] buffer = new byte[1 << 20];
                // done counts bytes received; shown is done at the last status update.
                long done = 0, shown = 0;
                for (int read = await source.ReadAsync(buffer, cancellationToken); read > 0; read = await source.ReadAsync(buffer, cancellationToken))
                {
                    // Hashed and written from the same buffer, so the checksum covers exactly the
                    // bytes on disk.
                    sha.AppendData(buffer, 0, read);
                    await file.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    done += read;
                    // Status roughly every 50 MB, e.g. 8 updates for 438566912 bytes.
                    if (done - shown >= 50_000_000)
                    {
                        shown = done;
                        // Percent of the pinned size, in integer division: 100000000 bytes give
                        // 10000000000 / 438566912 = 22%.
                        shell.SetStatus($"Downloading Debian's image: {(done * 100) / image.Size}%");
                    }
                }
                // ToHexString gives upper-case hex; the pinned checksums are lower-case, and the
                // comparison is ordinal.
                checksum = Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant();
                // Thrown inside the using, so the file is closed before the finally deletes it.
                if (checksum != image.Sha512)
                    throw new InvalidDataException($"Checksum mismatch for {image.Uri}: expected {image.Sha512}, got {checksum}. The download was discarded.");
            }
            // After the move the partial file no longer exists, and the finally's File.Delete
            // doesn't throw for a missing file.
            File.Move(part, target, overwrite: true);
            output.WriteLine("Downloaded and checked " + image.FileName + ".");
            return true;
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or InvalidDataException
            or UnauthorizedAccessException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            // When the caller has cancelled, nothing is caught here; the cancellation propagates
            // once the partial file is deleted.
            output.WriteLine("Couldn't download Debian's image: " + exception.Message);
            shell.SetStatus("The Debian image wasn't downloaded; see Output › Linux Devices");
            return false;
        }
        finally { File.Delete(part); }
    }

    /// <summary>Builds the phone image: boots an overlay of Debian's image with a cloud-init seed that sets
    /// it up as a phone, shows the console's cloud-init lines in the Output pane, waits for cloud-init over
    /// SSH, cleans the machine identity (which each device re-makes), and keeps the finished disk. The
    /// working folder is removed afterwards.</summary>
    private async Task<bool> PrepareBaseAsync(LinuxArchitecture architecture, string cloudImage, IOutputPane output, CancellationToken cancellationToken)
    {
        // One working folder per architecture, e.g. preparing-arm64, so the two architectures can
        // be prepared at once.
        string work = Path.Combine(folder, "preparing-" + architecture.DebianName());
        string target = BasePath(architecture);
        string disk = Path.Combine(work, "base.qcow2");
        QemuMachine? machine = null;
        try
        {
            // Leftovers of an interrupted run, or of one whose cleanup failed, would be in the way
            // of a fresh start.
            if (Directory.Exists(work)) Directory.Delete(work, recursive: true);
            Directory.CreateDirectory(work);
            string image = qemu.Image ?? throw new InvalidOperationException("QEMU wasn't found. " + Qemu.InstallHint);
            await QemuMachine.CreateOverlayAsync(image, cloudImage, disk, DiskSize, cancellationToken);
            DeviceKeys keys = await DeviceKeys.MakeAsync(work, "base", cancellationToken);
            string seed = Path.Combine(work, "seed.iso");
            CloudInit.WriteSeed(seed,
                CloudInit.MetaData("ixsavia-base-" + LinuxImages.For(architecture).Build, "ixsavia-phone"),
                CloudInit.BaseUserData(keys.UserPublicKey, keys.HostPrivateKey, keys.HostPublicKey));

            output.WriteLine("Setting up Debian 13 as a phone (" + architecture.DisplayName()
                + "): installing Phosh and the rest from Debian. This takes 10 to 20 minutes, once.");
            shell.SetStatus("Setting up the Linux phone image (10 to 20 minutes, once)…");
            machine = QemuMachine.Start(qemu, new QemuMachineOptions(architecture, disk, seed, work, "Ixsavia Linux setup")
            {
                Headless = true,
                Memory = 3072,
            }, output);
            using CancellationTokenRegistration stop = cancellationToken.Register(machine.Kill);
            Ssh ssh = keys.Ssh(machine.SshPort);
            using IDisposable progress = machine.FollowConsole(line => line.Contains("cloud-init") ? "setup: " + line : null, output);
            // The wait also ends when QEMU exits, so a crashed machine reports its errors instead
            // of waiting out 20 minutes.
            if (!await ssh.WaitAsync(TimeSpan.FromMinutes(20), () => machine.HasExited, cancellationToken))
                throw new InvalidOperationException(machine.HasExited ? "QEMU stopped during setup: " + machine.Errors
                    : "The image didn't answer over SSH within 20 minutes.");
            (int status, string state) = await ssh.RunAsync("cloud-init status --wait --long", cancellationToken);
            // Any other status throws, with cloud-init's long status text as the reason.
            switch (status)
            {
                case 0:
                case 2: // Degraded done
                    // The machine's identity must not be baked into the image, or every device inherits it.
                    await ssh.RunAsync("sudo cloud-init clean --logs --machine-id && sudo systemctl poweroff", cancellationToken);
                    // The machine is shut down before its disk is moved; one still running after 2
                    // minutes is killed, so the move doesn't wait indefinitely.
                    if (!await machine.WaitForExitAsync(TimeSpan.FromMinutes(2))) machine.Kill();
                    // Moved out of the working folder, which the finally deletes; only now does
                    // IsPrepared answer true.
                    File.Move(disk, target, overwrite: true);
                    output.WriteLine("The " + architecture.DisplayName() + " phone image is ready.");
                    shell.SetStatus("Linux phone image ready");
                    return true;
                default:
                    throw new InvalidOperationException("Setting up didn't finish: " + state.Trim());
            }
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            // Only these three kinds are reported here; other exceptions propagate, after the
            // working folder is removed.
            output.WriteLine("Couldn't set up the phone image: " + exception.Message);
            shell.SetStatus("The Linux phone image wasn't set up; see Output › Linux Devices");
            return false;
        }
        finally
        {
            // A setup machine still running after a failure is stopped before its folder is removed.
            if (machine is { HasExited: false }) machine.Kill();
            // A failed delete mustn't replace the result already returned or thrown.
            try { if (Directory.Exists(work)) Directory.Delete(work, recursive: true); }
            catch (IOException) { /* the next preparation removes it */ }
        }
    }
}
