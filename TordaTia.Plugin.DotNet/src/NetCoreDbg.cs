using System.IO.Compression;
using System.Formats.Tar;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using TordaTia.Sdk;

namespace TordaTia.Plugin.DotNet;

/// <summary>
/// netcoredbg is Samsung's open-source .NET debugger. It is NOT bundled: it is
/// installed on first debug, from Samsung's own release, verified by SHA-256 and only
/// once the developer has agreed: an interactive debug session connects to nothing
/// until then, as the offer says.
/// </summary>
internal sealed class NetCoreDbg(IPluginContext context)
{
	public const string Version = "3.2.0-1092";

	/// <summary>The archive and checksum per platform, odd names and all (linux's is
	/// amd64).</summary>
	internal static readonly Dictionary<string, (string Archive, string Sha256)> Archives = new()
	{
		["win-x64"] = ("netcoredbg-win64.zip", "3c410a45fa502415203a94fcb88654af65bf8e3dac158a5527a722e7a6b9274a"),
		["linux-x64"] = ("netcoredbg-linux-amd64.tar.gz", "080eb3b2d2152465f599d3b33d1ee6e747794e11cc0a3773ec689f5e5f2c5afa"),
		["linux-arm64"] = ("netcoredbg-linux-arm64.tar.gz", "065ff49badec8a695dbea2de6ab6a330c774a191e426a217ab8cc05250627ccb"),
		["osx-arm64"] = ("netcoredbg-osx-arm64.zip", "f4fa33b3ff874910cc184b4bb3b9c56d0abdf5c6521cee0b144d7c6e4a6e59ea"),
	};

	/// <summary>Where Studio installs it, one folder per version, in the user's local
	/// data.</summary>
	public static string ManagedInstallDirectory => Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TordaTia", "Studio", "netcoredbg", Version);

	private static string ExecutableName => OperatingSystem.IsWindows() ? "netcoredbg.exe" : "netcoredbg";

	/// <summary>
	/// Windows on x64 gives "win-x64". An Intel Mac gives "osx-x64", which has no entry in Archives
	/// and gets the no-release message.
	/// </summary>
	private static string Platform =>
		(OperatingSystem.IsWindows() ? "win" : OperatingSystem.IsMacOS() ? "osx" : "linux") + "-" + RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();

	/// <summary>Where to find it, WITHOUT installing: the configured path, or the
	/// plugin's own folder. Null if nowhere, which is what the caller turns into an offer.</summary>
	public string? Find()
	{
		// Trimmed, so a value of only spaces counts as unset and the managed install is used.
		var configured = context.Settings.GetString("debuggerPath").Trim();
		if (configured.Length is not 0)
		{
			if (!Directory.Exists(configured))
				return configured; // a file, however that was meant: debuggerPath takes it
			// A configured directory always yields a path, even with no binary in it, so no
			// install is offered while a path is set.
			return FindIn(configured) ?? Path.Combine(configured, ExecutableName);
		}
		// Only the folder of the current Version is looked at: changing Version brings a new
		// install offer.
		return FindIn(ManagedInstallDirectory);
	}

	/// <summary>The binary inside <paramref name="directory"/>: in a netcoredbg/
	/// subfolder, or directly in it.</summary>
	private static string? FindIn(string directory) =>
		new[]
		{
			Path.Combine(directory, "netcoredbg", ExecutableName),
			Path.Combine(directory, ExecutableName)
		}.FirstOrDefault(File.Exists);

	/// <summary>Installs it, once, on the developer's say-so. Returns null if they
	/// decline or the install fails; the reason is on the output pane.</summary>
	public async Task<string?> FindOrInstallAsync(IOutputPane output, CancellationToken cancellationToken)
	{
		var existing = Find();
		if (existing is not null) return existing;
		if (!Archives.ContainsKey(Platform))
		{
			output.WriteLine("netcoredbg has no release for this platform (" + Platform + "). Build it from https://github.com/Samsung/netcoredbg and set its path in Tools › Options › .NET.");
			return null;
		}
		var decision = await context.Shell.ShowMessageAsync(".NET Debugger",
			"Debugging .NET programs needs netcoredbg " + Version + ", Samsung's open-source .NET debugger (about 4 MB).\n\nDownload and install it now? It is installed for TordaTia Studio only, in your user data folder.",
			"_Install", "Cancel");
		if (decision is not "Install")
		{
			output.WriteLine("Debugging needs netcoredbg: start debugging again to install it, or set its path in Tools › Options › .NET.");
			return null;
		}
		// Each caller is asked before this. Only the install is shared, and a caller that joins it
		// runs on the first caller's output pane and cancellation token.
		return await (_installing ??= InstallAsync(output, cancellationToken));
	}

	// ONE install for callers that may be starting at the same moment: the second
	// waits for the first instead of racing its own download into the same staging folder.
	private Task<string?>? _installing;

	private async Task<string?> InstallAsync(IOutputPane output, CancellationToken cancellationToken)
	{
		// Always completes asynchronously, so _installing is assigned before the finally clears it.
		await Task.Yield();
		var (archive, sha256) = Archives[Platform];
		var url = new Uri("https://github.com/Samsung/netcoredbg/releases/download/" + Version + "/" + archive);
		var target = ManagedInstallDirectory;
		// The version and archive name keep downloads of different releases apart in the temp
		// folder.
		var download = Path.Combine(Path.GetTempPath(), "tordatia-" + Version + "-" + archive);
		var staging = target + ".partial"; // never a half-extracted netcoredbg, on either exit
		try
		{
			output.WriteLine("Downloading " + url);
			await DownloadAndVerifyAsync(url, sha256, download, cancellationToken);
			output.WriteLine("Checksum verified. Extracting to " + target);
			// Clears what an interrupted earlier run left behind.
			if (Directory.Exists(staging)) Directory.Delete(staging, true);
			Directory.CreateDirectory(staging);
			if (archive.EndsWith(".zip", StringComparison.Ordinal))
				ZipFile.ExtractToDirectory(download, staging, overwriteFiles: true);
			else
				// Microsoft's layout, exactly as VS Code ships it: the binary and
				// its libraries in a netcoredbg/ folder.
				await using (var file = File.OpenRead(download))
				await using (var gzip = new GZipStream(file, CompressionMode.Decompress))
					await TarFile.ExtractToDirectoryAsync(gzip, staging, overwriteFiles: true, cancellationToken);
			// Checked before the move, so the target folder is never created without the binary.
			if (FindIn(staging) is null)
				throw new InvalidDataException("The archive does not contain " + ExecutableName + ".");
			// Directory.Move needs the parent to exist. It throws IOException if the target
			// already exists, and that is reported below.
			Directory.CreateDirectory(Path.GetDirectoryName(target)!);
			// A directory rename (and removing it on uninstall) is atomic and cannot
			// leave a half-deleted netcoredbg folder, unlike moving the subfolder out.
			Directory.Move(staging, target);
			// Cannot be null: staging held the binary just before the move.
			var binary = FindIn(target)!;
			if (!OperatingSystem.IsWindows())
				// Extraction rarely keeps the execute bit.
				File.SetUnixFileMode(binary, File.GetUnixFileMode(binary) | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
			output.WriteLine("Installed netcoredbg " + Version + ".");
			output.WriteLine(""); // the debuggee's console, past the debugger's own output
			return binary;
		}
		catch (Exception exception) when (exception is HttpRequestException or IOException or InvalidDataException or UnauthorizedAccessException or TaskCanceledException)
		{
			output.WriteLine("Could not install netcoredbg: " + exception.Message);
			return null;
		}
		finally
		{
			// Cleared on every exit, so a later call after a failure starts a fresh install.
			_installing = null;
			if (File.Exists(download)) File.Delete(download);
			// A failed or cancelled install must not leave half a binary there, which
			// Find would later trust as an installation.
			if (Directory.Exists(staging)) Directory.Delete(staging, true);
		}
	}

	internal async Task DownloadAndVerifyAsync(Uri uri, string sha256, string destination, CancellationToken cancellationToken)
	{
		using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
		// GitHub release assets are redirects; HttpClient follows them.
		using var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
		response.EnsureSuccessStatusCode();
		var total = response.Content.Headers.ContentLength;
		using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
		await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken))
		await using (var file = File.Create(destination))
		{
			var buffer = new byte[81920];
			long received = 0;
			int read, lastPercent = -1;
			while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
			{
				await file.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
				// The same bytes that go to disk are hashed, so the file is never read back.
				hash.AppendData(buffer, 0, read);
				received += read;
				if (total is > 0)
				{
					// Computed in long, so received * 100 cannot overflow. For example, 2,097,152
					// of 4,194,304 bytes gives 50. The status changes only when the percent does,
					// at most 101 times. An unknown or zero length shows no percentage.
					var percent = (int)(received * 100 / total.Value);
					if (percent != lastPercent)
					{
						lastPercent = percent;
						context.Shell.SetStatus("Downloading netcoredbg… " + percent + "%");
					}
				}
			}
		}
		// ToHexString gives upper case. Comparing the lowered hash ordinally means the checksums
		// in Archives must stay lower case.
		var actual = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
		if (actual != sha256)
			throw new InvalidDataException("Checksum mismatch: expected " + sha256 + ", got " + actual + ". The download was discarded.");
	}
}
