/*
 * Downloads a fixed Gradle distribution on demand, only after the user agrees, checks its SHA-256
 * against a stored hash, and unpacks it into a per-user folder. Installed reports the launcher if
 * the unpacked tree already exists. OfferAsync returns that launcher, or starts or joins a single
 * install task. InstallAsync streams the zip to a partial file, hashes it, extracts it into a
 * staging folder, then moves the versioned directory into place. The partial zip and the staging
 * folder are removed on every exit.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Java;

/// <summary>
/// An on-demand download of Gradle's own distribution (Apache 2.0, from gradle.org)
/// into the per-user data folder: the studio goes looking for one only when neither a
/// wrapper, a distribution the wrapper has already cached, an unpacked <c>GRADLE_HOME</c>
/// nor one on the <c>PATH</c> gave a usable build, and only after asking. The checksum
/// is Gradle's published one (<c>gradle-9.8.2-bin.zip.sha256</c>).
/// </summary>
internal sealed class GradleInstall(IShell shell, string folder)
{
    public const string Version = "9.8.2";

    // From gradle.org/distributions (the published .sha256 files).
    internal const string Sha256 = "21bd5da2de49b642904077f38c0efdc7778e92b3ed0889392dca61b97e389607";
    internal static readonly Uri Download = new(
        $"https://services.gradle.org/distributions/gradle-{Version}-bin.zip");

    private readonly IShell _shell = shell;
    private readonly string _folder = folder;

    public string? Installed
    {
        get
        {
            // This layout matches the directory that InstallAsync moves into place: the folder,
            // then gradle-{Version}, then bin and the launcher.
            string gradle = Path.Combine(_folder, "gradle-" + Version, "bin",
                OperatingSystem.IsWindows() ? "gradle.bat" : "gradle");
            return File.Exists(gradle) ? gradle : null;
        }
    }

    /// <summary>
    /// Holds the one install in progress, so callers running at the same time share one prompt and
    /// one download; it is read and written only under the lock in OfferAsync.
    /// </summary>
    private Task<string?>? _installing;

    public Task<string?> OfferAsync(IOutputPane output, CancellationToken cancellationToken)
    {
        string? installed = Installed;
        if (installed is not null)
        {
            return Task.FromResult<string?>(installed);
        }

        lock (this)
        {
            // A finished task (installed, declined or failed) is replaced, so a later call asks
            // again; a running one is returned as is.
            return _installing is null || _installing.IsCompleted
                ? _installing = InstallAsync(output, cancellationToken)
                : _installing;
        }
    }

    private async Task<string?> InstallAsync(IOutputPane output, CancellationToken cancellationToken)
    {
        // Any answer other than the Download button, including Cancel, ends the install with null.
        if (await _shell.ShowMessageAsync("Gradle",
                "This needs Gradle, which isn't installed (no Gradle wrapper, Gradle on the PATH or in Tools › Options › Java). TordaTia Studio can download Gradle 9.8.2 (Apache 2.0, about 150 MB) from gradle.org into your user data folder, and check it against Gradle's published checksum.\n\nDownload it now?",
            ["_Download", "Cancel"]) != "Download")
        {
            output.WriteLine("Gradle wasn't downloaded. Install Gradle (https://gradle.org), or set its path in Tools › Options › Java.");
            return null;
        }

        Directory.CreateDirectory(_folder);
        // Writing under a .partial name means an interrupted download never sits at a
        // final-looking path.
        string zip = Path.Combine(_folder, "gradle-" + Version + "-bin.zip.partial");
        string staging = Path.Combine(_folder, "unpacking");
        try
        {
            output.WriteLine($"Downloading {Download}");
            _shell.SetStatus($"Downloading Gradle {Version}…");

            // The infinite timeout replaces HttpClient's default of 100 seconds, which a large
            // download can exceed; the cancellation token bounds the wait instead.
            using (var http = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan })
            using (HttpResponseMessage response = await http
                .GetAsync(Download, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
            {
                response.EnsureSuccessStatusCode();
                await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
                // The file is closed when this block ends, before it is reopened below for
                // hashing.
                await using var file = File.Create(zip);
                await source.CopyToAsync(file, cancellationToken);
            }

            await using (var file = File.OpenRead(zip))
            {
                // Lowercased so the hex digits compare with the stored constant, which is
                // lowercase.
                string actual = Convert.ToHexString(await SHA256.HashDataAsync(file, cancellationToken))
                    .ToLowerInvariant();
                if (actual != Sha256)
                {
                    throw new InvalidDataException(
                        $"Checksum mismatch for {Download}: expected {Sha256}, got {actual}. The download was discarded.");
                }
            }

            // Leftovers from an interrupted run would make ExtractToDirectory fail on files that
            // already exist.
            if (Directory.Exists(staging))
            {
                Directory.Delete(staging, recursive: true);
            }

            ZipFile.ExtractToDirectory(zip, staging);
            string destination = Path.Combine(_folder, "gradle-" + Version);
            if (Directory.Exists(destination))
            {
                Directory.Delete(destination, recursive: true);
            }

            // The move comes only after extraction has finished, so Installed never finds a
            // half-unpacked tree.
            Directory.Move(Path.Combine(staging, "gradle-" + Version), destination);

            output.WriteLine($"Gradle {Version} is installed in {destination}.");
            _shell.SetStatus($"Gradle {Version} installed");
            // Rechecks the path, so the result is null if the launcher isn't where it is expected.
            return Installed;
        }
        catch (Exception ex) when ((ex is HttpRequestException or IOException or InvalidDataException
            or UnauthorizedAccessException or TaskCanceledException)
            && !cancellationToken.IsCancellationRequested)
        {
            // Only the listed exception types are caught, and only when no cancellation was
            // requested; cancellation and other errors reach the caller.
            output.WriteLine("Gradle couldn't be downloaded: " + ex.Message);
            _shell.SetStatus("Gradle wasn't installed");
            return null;
        }
        finally
        {
            // Runs on success as well, so only the unpacked tree stays in the folder.
            File.Delete(zip);
            if (Directory.Exists(staging))
            {
                Directory.Delete(staging, recursive: true);
            }
        }
    }
}
