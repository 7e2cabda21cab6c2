using System.Formats.Tar;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Node;

/// <summary>
/// The execution engine of the JavaScript and TypeScript debugger: microsoft/vscode-js-debug's
/// open-source "DAP" build, the debugger VS Code itself uses, which this plugin finds where it is
/// configured or installed, and otherwise downloads and installs.
/// </summary>
internal sealed class JsDebug(IPluginContext context)
{
    /// <summary>The js-debug version this plugin installs, when no path is configured.</summary>
    public const string Version = "1.140.0";

    private const string Archive = $"js-debug-dap-v{Version}.tar.gz";
    private const string Sha256 = "27dab92937ec1ab35821ae955aac867544fe06a1b6307229049f2d789af10968";

    private Task<string?>? _installing;

    /// <summary>Where the plugin installs js-debug: under the user's data folder, not the Studio's own.</summary>
    public static string ManagedInstallDirectory => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TordaTia", "Studio", "js-debug", Version);

    /// <summary>
    /// The server file (<c>dapDebugServer.js</c>) of an installed js-debug, or the configured path as
    /// given: from the configured path, the plugin's own installation, or none.
    /// </summary>
    public string? Find()
    {
        string configured = context.Settings.GetString("debuggerPath").Trim();
        if (configured.Length > 0)
            return Directory.Exists(configured) ? FindIn(configured) ?? configured : configured;
        return FindIn(ManagedInstallDirectory);
    }

    private static string? FindIn(string directory) => new[]
    {
        Path.Combine(directory, "js-debug", "src", "dapDebugServer.js"),
        Path.Combine(directory, "src", "dapDebugServer.js"),
        Path.Combine(directory, "dapDebugServer.js"),
    }.FirstOrDefault(File.Exists);

    /// <summary>
    /// The js-debug server file, installing the pinned build into the plugin's data folder first,
    /// once the user agrees, when none is installed or configured; null when the install does not happen.
    /// </summary>
    public async Task<string?> FindOrInstallAsync(IOutputPane output, CancellationToken cancellationToken)
    {
        if (Find() is { } installed)
            return installed;
        string answer = await context.Shell.ShowMessageAsync("JavaScript Debugger",
            $"Debugging JavaScript and TypeScript needs js-debug {Version}, the open-source debugger VS Code uses (about 1 MB).\n\nDownload and install it now? It is installed for TordaTia Studio only, in your user data folder.",
            "_Install", "Cancel");
        if (answer != "Install")
        {
            output.WriteLine("Debugging needs js-debug: start debugging again to install it, or set its path in Tools › Options › Node.js.");
            return null;
        }
        return await (_installing ?? (_installing = InstallAsync(output, cancellationToken)));
    }

    /// <summary>Downloads the pinned archive, checks its checksum, and extracts it to a fresh staging directory, then moves it into place.</summary>
    private async Task<string?> InstallAsync(IOutputPane output, CancellationToken cancellationToken)
    {
        Uri uri = new($"https://github.com/microsoft/vscode-js-debug/releases/download/v{Version}/{Archive}");
        string target = ManagedInstallDirectory;
        string download = Path.Combine(Path.GetTempPath(), $"tordatia-js-debug-dap-v{Version}.tar.gz");
        string staging = target + ".partial";
        try
        {
            output.WriteLine($"Downloading {uri}");
            await DownloadAndVerifyAsync(uri, download, cancellationToken);
            output.WriteLine($"Checksum verified. Extracting to {target}");
            if (Directory.Exists(staging))
                Directory.Delete(staging, recursive: true);
            Directory.CreateDirectory(staging);
            await using (FileStream file = File.OpenRead(download))
            await using (GZipStream gzip = new(file, CompressionMode.Decompress))
                await TarFile.ExtractToDirectoryAsync(gzip, staging, overwriteFiles: true, cancellationToken);
            if (FindIn(staging) == null)
                throw new InvalidDataException("The archive does not contain dapDebugServer.js.");
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            Directory.Move(staging, target);
            output.WriteLine($"Installed js-debug {Version}.");
            output.WriteLine("");
            return FindIn(target);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException or UnauthorizedAccessException or TaskCanceledException)
        {
            output.WriteLine($"Could not install js-debug: {ex.Message}");
            return null;
        }
        finally
        {
            _installing = null;
            if (File.Exists(download))
                File.Delete(download);
            if (Directory.Exists(staging))
                Directory.Delete(staging, recursive: true);
        }
    }

    /// <summary>Downloads to the destination, showing progress, and throws when the checksum does not match.</summary>
    private async Task DownloadAndVerifyAsync(Uri uri, string destination, CancellationToken cancellationToken)
    {
        using HttpClient http = new() { Timeout = TimeSpan.FromMinutes(10) };
        using HttpResponseMessage response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        long? total = response.Content.Headers.ContentLength;
        using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        await using (Stream source = await response.Content.ReadAsStreamAsync(cancellationToken))
        await using (FileStream file = File.Create(destination))
        {
            byte[] buffer = new byte[81920];
            long received = 0;
            int lastPercent = -1;
            while (await source.ReadAsync(buffer, cancellationToken) is > 0 and var read)
            {
                await file.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                hash.AppendData(buffer, 0, read);
                received += read;
                if (total is > 0)
                {
                    int percent = (int)(received * 100 / total.Value);
                    if (percent != lastPercent)
                    {
                        lastPercent = percent;
                        context.Shell.SetStatus($"Downloading js-debug… {percent}%");
                    }
                }
            }
        }
        string actual = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
        if (actual != Sha256)
            throw new InvalidDataException($"Checksum mismatch: expected {Sha256}, got {actual}. The download was discarded.");
    }
}
