using System.Text;
using System.Text.Json;
using TordaTia.Sdk;

namespace TordaTia.Plugin.PowerShell;

/// PowerShell IntelliSense is provided by PowerShell Editor Services — the
/// same language server Visual Studio Code uses (see README.md §4). The
/// Studio plugin does not reimplement it: it launches the PSES child process
/// over stdio and forwards `textDocument/*` traffic to it unchanged.
///
/// If the bundle has not been downloaded yet, `CreateLaunch` offers to
/// download, verify and unpack it into the user's data folder, then
/// restarts the server.
internal sealed class EditorServices
{
    public const string Version = "4.7.0";
    private static readonly Uri DownloadUri =
        new($"https://github.com/PowerShell/PowerShellEditorServices/releases/download/v{Version}/PowerShellEditorServices.zip");
    /// <summary>
    /// Tied to Version. Changing Version needs the new archive's hash here.
    /// </summary>
    private const string ArchiveSha256 = "5084f0326cc88539e9d880b08f6c52ce5be4672bb8ecee8921e35f8895a6b9d7";

    private readonly IPluginContext _context;
    private Task<bool>? _installing;
    private bool _offeredInstall;
    public EditorServices(IPluginContext context) => _context = context;

    public static string DataDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TordaTia", "Studio", "pses");
    /// <summary>
    /// The folder is per version, so a new Version installs beside an older one rather than over
    /// it.
    /// </summary>
    public static string ManagedInstallDirectory => Path.Combine(DataDirectory, Version);

    /// <summary>
    /// Only a non-blank custom path wins. A whitespace-only setting falls back to the managed
    /// folder.
    /// </summary>
    private string InstallDirectory =>
        _context.Settings.GetString("editorServicesPath").Trim() is { Length: > 0 } custom
            ? custom
            : ManagedInstallDirectory;

    public static string? FindStartScript(string bundle)
    {
        var path = Path.Combine(bundle, "PowerShellEditorServices", "Start-EditorServices.ps1");
        return File.Exists(path) ? path : null;
    }

    public LanguageServerLaunch? CreateLaunch()
    {
        // With the language server turned off, nothing launches and no install is offered.
        if (!_context.Settings.GetBool("languageServer"))
        {
            return null;
        }

        var bundle = InstallDirectory;
        var script = FindStartScript(bundle);
        if (script is null)
        {
            OfferInstall();
            return null;
        }

        var powershell = PowerShellHost.Find(
            _context.Settings.GetString("powershellPath"), PowerShellHost.IsOnPath)!;
        return new LanguageServerLaunch(
            powershell,
            Arguments(script, bundle, DataDirectory))
        {
            // The inline watchdog watches Studio's PID and exits the server
            // when Studio is gone.
            Environment = WatchdogEnvironment(null),
            Settings = Settings(
                _context.Settings.GetBool("scriptAnalysis"),
                _context.Settings.GetString("formattingStyle")),
            PushSettings = true
        };
    }

    /// The `powershell.*` workspace/configuration sections PSES reads —
    /// formatting style and script analysis.
    public static Dictionary<string, object?> Settings(bool scriptAnalysis, string formattingStyle) => new()
    {
        ["powershell.scriptAnalysis.enable"] = scriptAnalysis,
        ["powershell.codeFormatting.preset"] =
            Array.Exists(FormattingStyles, s => s == formattingStyle) ? formattingStyle : "Custom",
        // Custom preset: brace style pinned explicitly, so switching back
        // from a preset never loses the user's choice.
        ["powershell.codeFormatting.openBraceOnSameLine"] = true,
        ["powershell.codeFormatting.newLineAfterOpenBrace"] = true,
        ["powershell.codeFormatting.newLineAfterCloseBrace"] = true,
        ["powershell.codeFormatting.pipelineIndentationStyle"] = "NoIndentation",
        ["powershell.codeFormatting.whitespaceBeforeOpenBrace"] = true,
        ["powershell.codeFormatting.whitespaceBeforeOpenParen"] = true,
        ["powershell.codeFormatting.whitespaceAroundOperator"] = true,
        ["powershell.codeFormatting.whitespaceAfterSeparator"] = true,
        ["powershell.codeFormatting.whitespaceInsideBrace"] = true,
        ["powershell.codeFormatting.addWhitespaceAroundPipe"] = true,
        ["powershell.codeFormatting.ignoreOneLineBlock"] = true,
        ["powershell.codeFormatting.alignPropertyValuePairs"] = true
    };

    /// The arguments for `pwsh -Command ...`: PSES takes a host to identify
    /// itself to clients and the paths Studio decides. The `-Stdio` transport
    /// is what `LanguageServerLaunch` talks to.
    public static string[] Arguments(string script, string bundle, string dataDirectory) =>
        Start(script, bundle, dataDirectory, "-LanguageServiceOnly", "session.json");

    /// The Debug Adapter Protocol service, launched over stdio by
    /// PowerShell Debugger: breakpoints, stepping, the stack
    /// and the call output. Start-EditorServices rejects
    /// `-LanguageServiceOnly` and `-DebugServiceOnly` together, so the
    /// debug adapter gets its own launch.
    public static string[] DebugArguments(string script, string bundle, string dataDirectory) =>
        Start(script, bundle, dataDirectory, "-DebugServiceOnly", "debug-session.json");

    private static string[] Start(
        string script, string bundle, string dataDirectory, string service, string sessionFile)
    {
        Func<string, string> q = PowerShellDebugProvider.Quote;
        var startScript = string.Join(' ',
            "&",
            q(script),
            "-HostName", "'TordaTia Studio'",
            "-HostProfileId", "'TordaTia Studio'",
            "-HostVersion", q(SdkInfo.Version.ToString()),
            "-BundledModulesPath", q(bundle),
            "-LogPath", q(Path.Combine(dataDirectory, "logs")),
            "-SessionDetailsPath", q(Path.Combine(dataDirectory, sessionFile)),
            "-LogLevel", "'Warning'",
            service,
            "-Stdio");
        // The watchdog goes first in the same -Command, on its own line, so it is armed before the
        // start script runs. The execution-policy override is passed only on Windows.
        return
        [
            .. PowerShellHost.CommonArguments,
            .. OperatingSystem.IsWindows() ? new[] { "-ExecutionPolicy", "Bypass" } : [],
            "-Command",
            Watchdog + '\n' + startScript
        ];
    }

    /// The environment variable that carries Studio's pid to the server's
    /// watchdog.
    internal const string ParentVariable = "TORDATIA_PROCESS_ID";

    /// The watchdog as inline PowerShell, prepended to the launch command:
    /// a separate `[powershell]::Create()` runspace waits for Studio's
    /// process and exits the server once it is gone.
    /// `BeginInvoke` (not `Invoke`) returns immediately: blocking here
    /// would wedge the `-Command` before PSES boots.
    internal const string Watchdog =
        $"if ($env:{ParentVariable}) {{\r\n" +
        $"    $__tordaTiaWatchdog = [powershell]::Create().AddScript('param($id) Wait-Process -Id $id -ErrorAction SilentlyContinue; [Environment]::Exit(0)').AddArgument([int]$env:{ParentVariable})\r\n" +
        $"    $null = $__tordaTiaWatchdog.BeginInvoke()\r\n}}";

    /// The child's environment with Studio's pid added. Kept explicit
    /// (rather than repeated inline) so the pid keeps being forwarded if the
    /// `Environment` default ever stops inheriting.
    public static Dictionary<string, string> WatchdogEnvironment(
        IReadOnlyDictionary<string, string>? environment) =>
        new(environment ?? new Dictionary<string, string>()) { [ParentVariable] = Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture) };

    /// Styles offered in Settings › Formatting.
    public static readonly string[] FormattingStyles = ["Custom", "OTBS", "Stroustrup", "Allman"];

    /// The PowerShell Editor Services bundle, downloaded and verified on
    /// demand, for callers that need it without the language server — the
    /// PowerShell Debugger plugin. Null when declined.
    public async Task<string?> EnsureInstalledAsync()
    {
        var bundle = InstallDirectory;
        if (FindStartScript(bundle) is not null)
        {
            return bundle;
        }
        // A custom install path that is missing or broken is the user's to
        // fix; only the managed install is ours to offer.
        if (bundle != ManagedInstallDirectory)
        {
            return null;
        }
        var consent = await _context.Shell.ShowMessageAsync(
            "PowerShell Debugger",
            $"Debugging PowerShell needs PowerShell Editor Services {Version} (about 20 MB).{"\n\n"}" +
            "Download and install it now? It is installed for TordaTia Studio only, in your user data folder.",
            ["_Install", "Cancel"]);
        // InstallAsync runs only when the user picked Install, because && short-circuits.
        var installed = consent == "Install" && await InstallAsync();
        return installed ? bundle : null;
    }

    /// <summary>
    /// Concurrent callers share the one pending install instead of starting a second download into
    /// the same temp file and staging folder. The continuation runs on the caller's synchronization
    /// context.
    /// </summary>
    public Task<bool> InstallAsync() =>
        _installing ??= InstallCoreAsync().ContinueWith(
            t =>
            {
                // Cleared once the install finishes, so a failed install can be retried later. A
                // retry after success returns early because the start script is then found.
                _installing = null;
                return t.Result;
            }, TaskScheduler.FromCurrentSynchronizationContext());

    private void OfferInstall()
    {
        // The offer appears at most once per instance, and never for a custom path.
        if (_offeredInstall || InstallDirectory != ManagedInstallDirectory)
        {
            return;
        }
        _offeredInstall = true;
        // Not awaited: CreateLaunch returns null at once. A completed install restarts the
        // language servers, which calls CreateLaunch again.
        OfferInstallAsync();
    }

    private async Task OfferInstallAsync()
    {
        var consent = await _context.Shell.ShowMessageAsync(
            "PowerShell IntelliSense",
            $"PowerShell errors, completion and Go to Definition need PowerShell Editor Services {Version} (about 20 MB, with PSScriptAnalyzer).{"\n\n"}" +
            "Download and install it now? It is installed for TordaTia Studio only, in your user data folder.",
            ["_Install", "Not Now"]);
        if (consent == "Install")
        {
            await InstallAsync();
        }
    }

    private async Task<bool> InstallCoreAsync()
    {
        var output = _context.Output.GetPane("PowerShell");
        output.Activate();
        var target = ManagedInstallDirectory;
        // Already installed: returns true without downloading.
        if (FindStartScript(target) is not null)
        {
            return true;
        }
        var download = Path.Combine(Path.GetTempPath(), $"tordatia-PowerShellEditorServices-{Version}.zip");
        var staging = target + ".partial";
        try
        {
            output.WriteLine($"Downloading {DownloadUri}");
            await DownloadAndVerifyAsync(download);
            output.WriteLine($"Checksum verified. Extracting to {target}");
            _context.Shell.SetStatus("Installing PowerShell Editor Services…");
            // A staging folder left over from an interrupted run is removed first, so the archive
            // never extracts on top of stale files.
            if (Directory.Exists(staging))
            {
                Directory.Delete(staging, recursive: true);
            }
            await Task.Run(() => System.IO.Compression.ZipFile.ExtractToDirectory(download, staging));
            // Checked in staging so that an archive without the script never becomes the managed
            // install.
            if (FindStartScript(staging) is null)
            {
                throw new InvalidDataException("The archive does not contain Start-EditorServices.ps1.");
            }
            // The bundle reaches its final folder only by this one move, after extraction and the
            // start-script check. A present start script therefore means a complete extraction.
            Directory.Move(staging, target);
            output.WriteLine($"Installed PowerShell Editor Services {Version}.");
            _context.Shell.SetStatus("PowerShell Editor Services installed");
            await _context.Commands.ExecuteAsync("tools.restartLanguageServers");
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException
                                       or UnauthorizedAccessException or TaskCanceledException)
        {
            output.WriteLine($"Could not install PowerShell Editor Services: {ex.Message}");
            _context.Shell.SetStatus("PowerShell Editor Services installation failed; see Output › PowerShell");
            return false;
        }
        finally
        {
            // Runs on success and failure alike. After a successful move, staging no longer
            // exists, so only the temp zip is deleted.
            if (File.Exists(download))
            {
                File.Delete(download);
            }
            if (Directory.Exists(staging))
            {
                Directory.Delete(staging, recursive: true);
            }
        }
    }

    private async Task DownloadAndVerifyAsync(string destination)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(15) };
        // Streams the body instead of buffering the whole archive in memory.
        using var response = await http.GetAsync(DownloadUri, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        var total = response.Content.Headers.ContentLength;

        using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(
            System.Security.Cryptography.HashAlgorithmName.SHA256);
        await using (var source = await response.Content.ReadAsStreamAsync())
        await using (var file = File.Create(destination))
        {
            var buffer = new byte[81920];
            var received = 0L;
            var lastPercent = -1;
            int read;
            while ((read = await source.ReadAsync(buffer)) > 0)
            {
                await file.WriteAsync(buffer.AsMemory(0, read));
                // Hashes the same bytes that are written, so the file is never read back to verify
                // it.
                hash.AppendData(buffer, 0, read);
                received += read;
                // Skipped when Content-Length is missing or zero, which also avoids dividing by
                // zero.
                if (total is > 0)
                {
                    // For example, 5,000,000 of 20,000,000 bytes gives 25. The status changes only
                    // when the whole percent changes, not on every 80 KB chunk.
                    var percent = (int)(received * 100 / total.Value);
                    if (percent != lastPercent)
                    {
                        lastPercent = percent;
                        _context.Shell.SetStatus($"Downloading PowerShell Editor Services… {percent}%");
                    }
                }
            }
        }

        // Lower-cased so the ordinal comparison matches the lower-case constant.
        var actual = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
        // Any mismatch throws before extraction starts. The finally block in InstallCoreAsync then
        // deletes the download.
        if (actual != ArchiveSha256)
        {
            throw new InvalidDataException(
                $"Checksum mismatch: expected {ArchiveSha256}, got {actual}. The download was discarded.");
        }
    }
}
