/*
 * Builds the command line and initialization options that start the Java language server as a Java
 * subprocess, and installs a managed copy when none is found. CreateLaunch reads plugin settings
 * and looks for the launcher jar in either a user-configured folder or the managed folder under
 * local application data. When the jar is missing it offers an install and returns null. The
 * install downloads the archive to a temp file while hashing it, compares the hash with the pinned
 * value, extracts into a staging folder and moves that folder into place. It then asks the host to
 * restart language servers; the _installing field lets concurrent requests share one install.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Java;

/// <summary>Starts the Eclipse JDT language server as a subprocess. The installation
/// is pinned and checksummed, and is downloaded on first use.</summary>
internal sealed class JdtLanguageServer
{
    // Pinned release and its published archive checksum.
    public const string Version = "1.62.0";
    private const string Archive = "jdt-language-server-1.62.0-202610131109.tar.gz";
    private const string ArchiveSha256 = "f587dafd8410633c2c2bf005e853a2bbb03cddee88933d49bfe6d9cb1cf09342";

    private static readonly Uri DownloadUri = new("https://download.eclipse.org/jdtls/milestones/1.62.0/"
        + Archive);

    public JdtLanguageServer(IPluginContext context)
    {
        Context = context;
    }

    private static string DataDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TordaTia", "Studio", "jdtls");

    public static string ManagedInstallDirectory => Path.Combine(DataDirectory, Version);

    /// <summary>
    /// A non-blank jdtlsPath setting wins after trimming; a blank or whitespace-only value falls
    /// back to the managed folder.
    /// </summary>
    private string InstallDirectory => Context.Settings.GetString("jdtlsPath").Trim() is { Length: > 0 } custom
        ? custom : ManagedInstallDirectory;

    public AndroidJavaSupport? Android { get; set; }

    public LanguageServerLaunch? CreateLaunch(string? workspaceRoot)
    {
        if (!Context.Settings.GetBool("languageServer"))
            return null;

        // Empty when there is no Android support or it returns null, which also decides
        // androidSupport below.
        var importArguments = Android?.ImportArguments(workspaceRoot) ?? Array.Empty<string>();
        var installDirectory = InstallDirectory;
        var launcher = FindLauncher(installDirectory);
        // With no launcher the server cannot start, so the caller gets null and the user may be
        // offered an install.
        if (launcher is null) { OfferInstall(); return null; }
        var launch = new LanguageServerLaunch(JavaExecutable(), new[]
        {
            "-Declipse.application=org.eclipse.jdt.ls.core.id1",
            "-Dosgi.bundles.defaultStartLevel=4",
            "-Declipse.product=org.eclipse.jdt.ls.core.product",
            "-Dosgi.checkConfiguration=true",
            "-Dosgi.sharedConfiguration.area=" + Path.Combine(installDirectory, ConfigurationFolder()),
            "-Dosgi.sharedConfiguration.area.readOnly=true",
            "-Dosgi.configuration.cascaded=true",
            "-Dlog.level=WARNING",
            "-Djava.import.generatesMetadataFilesAtProjectRoot=false",
            "-Xms256m",
            "--add-modules=ALL-SYSTEM",
            "--add-opens", "java.base/java.util=ALL-UNNAMED",
            "--add-opens", "java.base/java.lang=ALL-UNNAMED",
            "-jar", launcher,
            "-configuration", Path.Combine(DataDirectory, "configuration"),
            "-data", WorkspaceDataDirectory(workspaceRoot)
        });
        // The debug bundle is passed as an extra bundle only when one is found; otherwise the
        // bundles array is empty.
        var debugBundle = JavaDebugBundle.Find();
        launch.InitializationOptions = new
        {
            bundles = debugBundle is { } ? new[] { debugBundle } : Array.Empty<string>(),
            extendedClientCapabilities = new { classFileContentsSupport = true },
            settings = new
            {
                java = new
                {
                    import = new
                    {
                        generatesMetadataFilesAtProjectRoot = false,
                        gradle = new { arguments = importArguments }
                    },
                    configuration = new { runtimes = Runtimes() },
                    jdt = new
                    {
                        ls = new
                        {
                            androidSupport = new { enabled = importArguments.Length != 0 ? "off" : "auto" }
                        }
                    }
                }
            }
        };
        return launch;
    }

    /// <summary>Runtimes given to jdt.ls as java.configuration.runtimes.</summary>
    private object[] Runtimes()
    {
        // A value like " C:\jdk17 ; ;C:\jdk21" yields two trimmed roots, because empty entries are
        // dropped.
        var roots = Context.Settings.GetString("runtimes").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var runtimes = JavaRuntimes.Find(Context.Settings.GetBool("detectRuntimes"), roots);
        Context.Output.GetPane("Java").WriteLine(runtimes.Count == 0 ? "Java runtimes: none found. Add JDK folders in Tools › Options › Java."
            : "Java runtimes: " + string.Join(", ", runtimes.Select(r => r.Name + " (" + r.Path + ")")));
        // Each runtime is flagged default when it equals the last entry in the list, so at most
        // the final one is marked if entries are distinct; an empty list gives an empty array.
        return runtimes.Select(r => (object)new
        {
            name = r.Name,
            path = r.Path,
            // The last runtime also becomes the default.
            @default = r == runtimes[^1]
        }).ToArray();
    }

    private Task<bool>? _installing;
    private bool _offeredInstall;

    /// <summary>
    /// A second call while an install runs gets the same task. The continuation clears the field so
    /// a later call can retry. It is scheduled on the current synchronization context, so the call
    /// must be made where one exists.
    /// </summary>
    public Task<bool> InstallAsync() => _installing ??= InstallCoreAsync()
        .ContinueWith(t => { _installing = null; return t.Result; }, TaskScheduler.FromCurrentSynchronizationContext());

    public static string WorkspaceDataDirectory(string workspaceRoot)
    {
        var raw = Path.GetFullPath(workspaceRoot);
        // Trailing separators are removed so "C:\src\app\" and "C:\src\app" map to one folder and
        // GetFileName returns "app" rather than an empty name.
        var trimmed = raw.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // macOS and Windows paths are compared without regard to case; on Linux
        // two folders differing only by case are two different workspaces.
        var comparable = OperatingSystem.IsLinux() ? trimmed : trimmed.ToUpperInvariant();
        // Twelve hex characters are the first six bytes of the digest, enough to separate folders
        // that share a last segment.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(comparable)))[..12].ToLowerInvariant();
        // For "/home/u/My App" the name becomes "My_App", giving a folder like "My_App-" followed
        // by the twelve-character hash.
        var safeName = new string(Path.GetFileName(trimmed).Select(character =>
            char.IsLetterOrDigit(character) || character is '-' or '.' or '_' ? character : '_').ToArray());
        return Path.Combine(DataDirectory, "workspaces", safeName + "-" + hash);
    }

    /// <summary>The launcher jar under an installation's plugins folder, the last by
    /// name if there are several.</summary>
    public static string? FindLauncher(string installDirectory)
    {
        var plugins = Path.Combine(installDirectory, "plugins");
        if (!Directory.Exists(plugins))
            return null;
        // Files are sorted by name and the last kept; with none matching the result is null, as
        // when plugins is absent.
        return Directory.EnumerateFiles(plugins, "org.eclipse.equinox.launcher_*.jar")
            .Order().LastOrDefault();
    }

    private string JavaExecutable()
    {
        var custom = Context.Settings.GetString("javaPath").Trim();
        if (custom.Length > 0)
            return custom;
        // Resolution order is the javaPath setting, then JAVA_HOME/bin when that file exists, then
        // plain "java" left to the system path.
        var exe = OperatingSystem.IsWindows() ? "java.exe" : "java";
        var javaHome = Environment.GetEnvironmentVariable("JAVA_HOME");
        if (!string.IsNullOrEmpty(javaHome) && File.Exists(Path.Combine(javaHome, "bin", exe)))
            return Path.Combine(javaHome, "bin", exe);
        return "java";
    }

    private static string ConfigurationFolder()
    {
        // Windows uses one configuration folder for every architecture; macOS and Linux pick an
        // Arm64 variant.
        var arm = RuntimeInformation.OSArchitecture == Architecture.Arm64;
        if (OperatingSystem.IsWindows())
            return "config_win";
        if (OperatingSystem.IsMacOS())
            return arm ? "config_mac_arm" : "config_mac";
        return arm ? "config_linux_arm" : "config_linux";
    }

    private void OfferInstall()
    {
        // A custom install folder is never offered a download, and the prompt appears at most once
        // per instance.
        if (_offeredInstall || InstallDirectory != ManagedInstallDirectory) return;
        _offeredInstall = true;
        _ = OfferInstallAsync();
    }

    private async Task OfferInstallAsync()
    {
        // The install starts only when the returned answer equals "Install"; any other answer ends
        // the prompt.
        if (await Context.Shell.ShowMessageAsync("Java IntelliSense",
            $"Java errors, completion and Go to Definition need the Eclipse JDT Language Server {Version} (about 50 MB).\n\nDownload and install it now? It is installed for TordaTia Studio only, in your user data folder.",
            "_Install", "Not Now") == "Install")
            await InstallAsync();
    }

    /// <summary>Download the full cross-platform release, check it against the
    /// pinned SHA-256, and only then move it into place. A partial or tampered
    /// download never replaces a working installation.</summary>
    private async Task<bool> InstallCoreAsync()
    {
        var output = Context.Output.GetPane("Java");
        output.Activate();
        var target = ManagedInstallDirectory;
        // An existing launcher means the managed copy is already installed, so nothing is
        // downloaded.
        if (FindLauncher(target) is not null)
            return true;

        var download = Path.Combine(Path.GetTempPath(), "tordatia-" + Archive);
        var staging = target + ".partial";
        try
        {
            output.WriteLine($"Downloading {DownloadUri}");
            await DownloadAndVerifyAsync(download);
            output.WriteLine($"Checksum verified. Extracting to {target}");
            Context.Shell.SetStatus("Installing the Java language server…");
            // A staging folder left by an interrupted earlier attempt is removed so extraction
            // starts empty.
            if (Directory.Exists(staging))
                Directory.Delete(staging, recursive: true);
            Directory.CreateDirectory(staging);
            await using (var archive = File.OpenRead(download))
            await using (var gzip = new GZipStream(archive, CompressionMode.Decompress))
                await TarFile.ExtractToDirectoryAsync(gzip, staging, overwriteFiles: true);
            // The launcher is checked in staging before the move, so an archive without it never
            // becomes the target.
            if (FindLauncher(staging) is null)
                throw new InvalidDataException("The archive does not contain the JDT LS launcher.");
            Directory.Move(staging, target);
            output.WriteLine($"Installed the Eclipse JDT Language Server {Version}.");
            Context.Shell.SetStatus("Java language server installed");
            await Context.Commands.ExecuteAsync("tools.restartLanguageServers");
            return true;
        }
        catch (Exception error) when (error is HttpRequestException or IOException or
            InvalidDataException or UnauthorizedAccessException or TaskCanceledException)
        {
            output.WriteLine($"Could not install the Java language server: {error.Message}");
            Context.Shell.SetStatus("Java language server installation failed; see Output › Java");
            return false;
        }
        finally
        {
            // Runs on success and failure alike; after a successful move the staging folder no
            // longer exists, so only the temp archive is removed.
            if (File.Exists(download))
                File.Delete(download);
            if (Directory.Exists(staging))
                Directory.Delete(staging, recursive: true);
        }
    }

    private async Task DownloadAndVerifyAsync(string destination)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(15) };
        // Reading headers first lets the body stream to disk in chunks; the fifteen-minute timeout
        // bounds the request.
        using var response = await http.GetAsync(DownloadUri, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        var total = response.Content.Headers.ContentLength;
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[81920];
        long received = 0;
        int lastPercent = -1;
        await using (var source = await response.Content.ReadAsStreamAsync())
        await using (var file = File.Create(destination))
        {
            int read;
            while ((read = await source.ReadAsync(buffer)) > 0)
            {
                await file.WriteAsync(buffer.AsMemory(0, read));
                hash.AppendData(buffer, 0, read);
                received += read;
                // Progress is shown only when the server sends a positive length, and only when
                // the whole percent changes: 40960 of 81920 bytes gives 50.
                if (total is > 0)
                {
                    var percent = (int)(received * 100 / total.Value);
                    if (percent != lastPercent)
                    {
                        lastPercent = percent;
                        Context.Shell.SetStatus($"Downloading the Java language server… {percent}%");
                    }
                }
            }
        }
        // The digest covers every byte written to the file, so the lowercase hex comparison checks
        // exactly what will be extracted.
        var actual = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
        if (actual != ArchiveSha256)
            throw new InvalidDataException(
                $"Checksum mismatch: expected {ArchiveSha256}, got {actual}. The download was discarded.");
    }

    private IPluginContext Context { get; }
}
