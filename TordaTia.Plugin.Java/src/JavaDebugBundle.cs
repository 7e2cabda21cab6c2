/*
 * Installs the debugger jar on demand. Find reports whether the jar exists at the managed path,
 * and EnsureInstalledAsync returns true at once when it does. Otherwise it asks the user,
 * downloads the jar, checks its SHA-256 against the pinned value, writes it to a staging file
 * beside the target, moves it into place and restarts the language servers. Version feeds both the
 * download URL and the install path, so each version installs into its own folder.
 */
using System.Security.Cryptography;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Java;

/// <summary>
/// The java-debug jar, downloaded rather than shipped.
///
/// Downloaded from Maven Central when Debug starts a Java program without it, into the user's
/// local data folder. The download is checked against a pinned checksum before it's installed,
/// and the Java language server is restarted to load it.
/// </summary>
internal sealed class JavaDebugBundle(IPluginContext context)
{
    public const string Version = "0.53.1";

    private const string Jar = $"com.microsoft.java.debug.plugin-{Version}.jar";
    private const string JarSha256 = "4f4778d452a6a0665536f43ce4e32403a24be6593336b80dc85a322912859e24";
    private static readonly Uri DownloadUri = new(
        $"https://repo1.maven.org/maven2/com/microsoft/java/com.microsoft.java.debug.plugin/{Version}/{Jar}");

    /// <summary>
    /// Because Version is part of this path, changing Version makes Find miss any jar installed for
    /// an earlier version, which triggers a fresh install.
    /// </summary>
    public static string ManagedJar => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TordaTia", "Studio", "java-debug", Version, Jar);

    public static string? Find() => File.Exists(ManagedJar) ? ManagedJar : null;

    public async Task<bool> EnsureInstalledAsync(IOutputPane output, CancellationToken cancellationToken)
    {
        if (Find() is not null) return true;
        // Any answer other than "Install" counts as declining, and nothing is downloaded.
        if (await context.Shell.ShowMessageAsync("Java Debugger",
                $"Debugging Java programs needs java-debug {Version}, Microsoft's Java debugger, which runs inside the Java language server (about 3 MB).\n\nDownload and install it now? It is installed for TordaTia Studio only, in your user data folder, and the Java language server restarts to load it.",
                "_Install", "Cancel") is not "Install")
        {
            output.WriteLine($"Debugging Java needs java-debug: start debugging again to install it.");
            return false;
        }

        // Written next to the jar first and moved into place once complete.
        var staging = ManagedJar + ".partial";
        try
        {
            output.WriteLine($"Downloading {DownloadUri}");
            Directory.CreateDirectory(Path.GetDirectoryName(ManagedJar)!);

            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            var bytes = await http.GetByteArrayAsync(DownloadUri, cancellationToken);

            // Lower-cased because the pinned constant is lower-case and the comparison below is
            // ordinal.
            var actual = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
            if (actual != JarSha256)
                throw new InvalidDataException($"Checksum mismatch: expected {JarSha256}, got {actual}. The download was discarded.");

            await File.WriteAllBytesAsync(staging, bytes, cancellationToken);
            // The jar appears at ManagedJar only once its bytes are complete and verified, so Find
            // never reports a partial file.
            File.Move(staging, ManagedJar, overwrite: true);

            output.WriteLine($"Installed java-debug {Version}. Restarting the Java language server to load it…");
            await context.Commands.ExecuteAsync("tools.restartLanguageServers");
            return true;
        }
        catch (Exception e) when (e is HttpRequestException or IOException or InvalidDataException or UnauthorizedAccessException or TaskCanceledException)
        {
            output.WriteLine($"Could not install java-debug: {e.Message}");
            return false;
        }
        finally
        {
            // Removes a staging file that was left behind when the write or the move failed. After
            // a successful move, the file is no longer there.
            if (File.Exists(staging)) File.Delete(staging);
        }
    }
}
