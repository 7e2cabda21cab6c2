/*
 * Installs a tool from a pinned archive URL, and finds Visual Studio installs and the tools inside
 * them. The archive is streamed to a temp file and hashed with SHA-256 as it arrives; it is
 * extracted only if the hash matches. It is then extracted into a staging folder, checked for the
 * executable and moved into place. Overlapping install requests share one pending task. Visual
 * Studio installs are found by running vswhere, and tool paths are built under the install folder.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Cpp;

internal sealed class PinnedDownload
{
    private readonly IPluginContext _context;
    private readonly string _toolName;
    private readonly Uri _uri;
    private readonly string _sha256;
    private readonly string _target;
    /// <summary>
    /// Takes a directory and returns the executable inside it, or null; used both to detect an
    /// existing install and to check the extracted staging folder.
    /// </summary>
    private readonly Func<string, string?> _findExecutable;
    /// <summary>
    /// Holds the running install so overlapping calls share it; cleared once that install finishes.
    /// </summary>
    private Task<bool>? _installing;

    public PinnedDownload(IPluginContext context, string toolName, Uri uri, string sha256, string target, Func<string, string?> findExecutable)
    {
        _context = context; _toolName = toolName; _uri = uri; _sha256 = sha256; _target = target; _findExecutable = findExecutable;
    }

    /// <summary>
    /// While an install runs, later calls get the same task and their restartLanguageServers value
    /// is ignored. The clearing continuation uses the caller's synchronization context, so this
    /// must be called where one is current.
    /// </summary>
    public Task<bool> InstallAsync(bool restartLanguageServers)
        => _installing ??= InstallCoreAsync(restartLanguageServers).ContinueWith(t => { _installing = null; return t.Result; },
            TaskScheduler.FromCurrentSynchronizationContext());

    private async Task<bool> InstallCoreAsync(bool restartLanguageServers)
    {
        var output = _context.Output.GetPane("C++");
        output.Activate();
        // Already installed: return success without downloading.
        if (_findExecutable(_target) is not null) return true;
        // Temp name keeps the URL's last segment, so ".../clangd.zip" becomes
        // "tordatia-clangd.zip".
        var download = Path.Combine(Path.GetTempPath(), "tordatia-" + Path.GetFileName(_uri.LocalPath));
        var staging = _target + ".partial";
        try
        {
            output.WriteLine($"Downloading {_uri}");
            await DownloadAndVerifyAsync(download);
            output.WriteLine("Checksum verified. Extracting to " + _target);
            _context.Shell.SetStatus("Installing " + _toolName + "…");
            // A leftover staging folder from an interrupted run would make extraction fail on
            // existing files.
            if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true);
            // Extraction runs on the thread pool so it does not block the calling context.
            await Task.Run(() => ZipFile.ExtractToDirectory(download, staging));
            var executable = _findExecutable(staging) ?? throw new InvalidDataException("The archive does not contain " + _toolName + ".");
            // Zip extraction need not keep Unix permission bits, so execute is added for user,
            // group and others.
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(executable, File.GetUnixFileMode(executable)
                    | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
            // Directory.Move needs the target's parent folder to exist.
            Directory.CreateDirectory(Path.GetDirectoryName(_target)!);
            Directory.Move(staging, _target);
            output.WriteLine("Installed " + _toolName + '.');
            _context.Shell.SetStatus(_toolName + " installed");
            if (restartLanguageServers) await _context.Commands.ExecuteAsync("tools.restartLanguageServers");
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException or UnauthorizedAccessException or TaskCanceledException)
        {
            output.WriteLine("Could not install " + _toolName + ": " + ex.Message);
            _context.Shell.SetStatus(_toolName + " installation failed; see Output › C++");
            return false;
        }
        finally
        {
            // Runs on success and failure alike; after a successful move the staging folder is
            // already gone.
            if (File.Exists(download)) File.Delete(download);
            if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true);
        }
    }

    private async Task DownloadAndVerifyAsync(string destination)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(15) };
        // ResponseHeadersRead lets the body be streamed in chunks instead of buffered whole.
        using var response = await http.GetAsync(_uri, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        var total = response.Content.Headers.ContentLength;
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        await using var source = await response.Content.ReadAsStreamAsync();
        await using var file = File.Create(destination);
        var buffer = new byte[81920]; long received = 0; var lastPercent = -1;
        int read;
        while ((read = await source.ReadAsync(buffer)) > 0)
        {
            await file.WriteAsync(buffer.AsMemory(0, read));
            hash.AppendData(buffer, 0, read);
            received += read;
            // Content-Length may be absent; progress is then not shown.
            if (total is > 0)
            {
                // 40,960 of 81,920,000 bytes gives 0; the status only changes when the whole
                // percent changes.
                var percent = (int)(received * 100 / total.Value);
                if (percent != lastPercent) { lastPercent = percent; _context.Shell.SetStatus($"Downloading {_toolName}… {percent}%"); }
            }
        }
        // Lower-case hex is compared exactly, so the pinned hash must be lower-case hex too.
        var actual = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
        if (actual != _sha256) throw new InvalidDataException($"Checksum mismatch: expected {_sha256}, got {actual}. The download was discarded.");
    }
}

internal static class VisualStudio
{
    public const string CppTools = "Microsoft.VisualStudio.Component.VC.Tools.x86.x64";
    public const string ClangTools = "Microsoft.VisualStudio.Component.VC.Llvm.Clang";

    /// <summary>Asks vswhere for the newest Visual Studio instance carrying the component.</summary>
    public static string? Find(string component)
    {
        // vswhere only exists on Windows.
        if (!OperatingSystem.IsWindows()) return null;
        var vswhere = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            "Microsoft Visual Studio", "Installer", "vswhere.exe");
        if (!File.Exists(vswhere)) return null;
        try
        {
            // Asks for the newest instance of any product that has the component, printing only
            // its install path.
            using var process = Process.Start(new System.Diagnostics.ProcessStartInfo(vswhere)
            {
                ArgumentList = { "-latest", "-products", "*", "-requires", component, "-property", "installationPath" },
                RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true,
            })!;
            // Output is read to the end before waiting, so a full pipe cannot stall the child.
            var output = process.StandardOutput.ReadToEnd().Trim();
            process.WaitForExit(10_000);
            // Empty output means no matching instance.
            return output.Length > 0 ? output : null;
        }
        catch (System.ComponentModel.Win32Exception) { return null; }
    }

    /// <summary>
    /// Any architecture other than Arm64 maps to "x64".
    /// </summary>
    public static string HostArchitecture => System.Runtime.InteropServices.RuntimeInformation.OSArchitecture
        is System.Runtime.InteropServices.Architecture.Arm64 ? "arm64" : "x64";

    public static string? Tool(string installation, params string[] relative)
    {
        // Joins the install folder with each segment, e.g. ("C:\VS", "VC", "bin") gives
        // "C:\VS\VC\bin".
        var path = Path.Combine([installation, .. relative]);
        return File.Exists(path) ? path : null;
    }
}
