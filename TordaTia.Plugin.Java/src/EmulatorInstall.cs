using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Java;

/// <summary>
/// One file of an install: where it's downloaded from, the SHA-256 of what's downloaded, the name
/// it's kept under, and, when the download is a zip, the entry in it that is the file.
/// </summary>
internal sealed record PinnedFile(Uri Uri, string Sha256, string FileName, string? ZipEntry = null);

/// <summary>
/// Files a Java ME tool needs, downloaded once into a folder of the studio's own, after asking,
/// each checked against its pinned checksum before it's kept.
/// </summary>
internal sealed class EmulatorInstall
{
    private readonly IPluginContext _context;
    private readonly string _name;
    private readonly string _licence;
    private readonly string _size;
    private readonly string _folder;
    private readonly IReadOnlyList<PinnedFile> _files;
    private readonly string _purpose;
    private Task<bool>? _installing;

    public EmulatorInstall(IPluginContext context, string name, string licence, string size, string folder,
        IEnumerable<PinnedFile> files, string purpose)
    {
        _context = context; _name = name; _licence = licence; _size = size; _folder = folder;
        _files = files.ToList(); _purpose = purpose;
    }

    /// <summary>Where one of the install's files is kept (there or not yet); null for a name that isn't one of them.</summary>
    public string? PathOf(string fileName) =>
        _files.Any(f => f.FileName == fileName) ? Path.Combine(_folder, fileName) : null;

    /// <summary>Whether every file is there.</summary>
    public bool IsInstalled => _files.All(f => File.Exists(Path.Combine(_folder, f.FileName)));

    /// <summary>
    /// True once every file is there, downloading the missing ones after asking. Concurrent
    /// callers share the one running install; a later call after a decline or failure asks again.
    /// </summary>
    public Task<bool> EnsureAsync(IOutputPane output)
    {
        if (IsInstalled)
        {
            return Task.FromResult(true);
        }
        lock (this)
        {
            return _installing is null || _installing.IsCompleted
                ? _installing = InstallAsync(output)
                : _installing;
        }
    }

    private async Task<bool> InstallAsync(IOutputPane output)
    {
        // Any answer other than Install, dismissing the prompt included, declines.
        if (await _context.Shell.ShowMessageAsync(_name,
                $"{_purpose} needs {_name} ({_licence}, about {_size}), which isn't installed.\n\nDownload and install it now? It is installed for TordaTia Studio only, in your user data folder.",
                "_Install", "Cancel") != "Install")
        {
            output.WriteLine($"{_name} wasn't installed. {_purpose} needs it: try again to install it.");
            return false;
        }

        Directory.CreateDirectory(_folder);
        foreach (var file in _files.Where(f => !File.Exists(Path.Combine(_folder, f.FileName))))
        {
            var download = Path.Combine(_folder, Path.GetFileName(file.Uri.LocalPath) + ".partial");
            try
            {
                output.WriteLine($"Downloading {file.Uri}");
                await DownloadAndVerifyAsync(file, download);
                var target = Path.Combine(_folder, file.FileName);
                if (file.ZipEntry is { } entryName)
                {
                    using var archive = ZipFile.OpenRead(download);
                    // The entry is matched by its full name, or else by its file name anywhere in
                    // the archive.
                    var entry = archive.GetEntry(entryName)
                        ?? archive.Entries.FirstOrDefault(e => e.Name == entryName)
                        ?? throw new InvalidDataException($"{Path.GetFileName(file.Uri.LocalPath)} has no {entryName}.");
                    entry.ExtractToFile(target + ".partial", overwrite: true);
                    File.Move(target + ".partial", target, overwrite: true);
                }
                else
                {
                    File.Move(download, target, overwrite: true);
                }
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException
                or UnauthorizedAccessException or TaskCanceledException)
            {
                output.WriteLine($"Could not install {_name}: {ex.Message}");
                _context.Shell.SetStatus(_name + " installation failed; see Output");
                return false;
            }
            finally
            {
                if (File.Exists(download)) File.Delete(download);
            }
        }
        output.WriteLine($"Installed {_name} in {_folder}.");
        _context.Shell.SetStatus(_name + " installed");
        return true;
    }

    private async Task DownloadAndVerifyAsync(PinnedFile file, string destination)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(15) };
        using var response = await http.GetAsync(file.Uri, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        var total = response.Content.Headers.ContentLength;
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        await using (var source = await response.Content.ReadAsStreamAsync())
        await using (var target = File.Create(destination))
        {
            var buffer = new byte[81920]; long received = 0; var lastPercent = -1;
            int read;
            while ((read = await source.ReadAsync(buffer)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read));
                hash.AppendData(buffer, 0, read);
                received += read;
                // The status changes only when the whole percent does, and only when the server
                // sends a length.
                if (total is > 0)
                {
                    var percent = (int)(received * 100 / total.Value);
                    if (percent != lastPercent) { lastPercent = percent; _context.Shell.SetStatus($"Downloading {_name}… {percent}%"); }
                }
            }
        }
        // The pinned checksum is lowercase hex.
        var actual = Convert.ToHexStringLower(hash.GetHashAndReset());
        if (actual != file.Sha256)
        {
            throw new InvalidDataException($"Checksum mismatch for {file.Uri}: expected {file.Sha256}, got {actual}. The download was discarded.");
        }
    }
}
