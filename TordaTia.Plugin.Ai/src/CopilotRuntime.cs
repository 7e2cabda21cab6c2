/*
 * Downloads GitHub's Copilot runtime for the current OS and CPU, checks it, and installs it under
 * a per-version, per-platform folder. InstallAsync fetches the release's SHA256SUMS.txt first,
 * then streams the archive to a temporary ".download" file and compares its SHA-256 with the
 * listed value. It then unpacks the archive into a ".partial" staging folder, lifts the platform's
 * prebuilt files to that folder's root, and moves it into place. A completion marker is written
 * last, and IsInstalled depends on that marker. Other version folders are removed only after a
 * successful install.
 */
using System.IO.Compression;
using System.Formats.Tar;
using System.Reflection;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.Threading;
using GitHub.Copilot;
using Avalonia.Platform;
using System.Text.RegularExpressions;
namespace TordaTia.Plugin.Ai;

/// <summary>Copilot's own software, downloaded once from GitHub's own release, instead of from a npm packet of unknown key.</summary>
sealed partial class CopilotRuntime(string folder, string version, string platform, HttpClient? http = null)
{
	/// <summary>
	/// Root for everything Copilot-related, under the user's local application data folder.
	/// </summary>
	public static string BaseFolder { get; } = Path.Combine(Environment.GetFolderPath(
		Environment.SpecialFolder.LocalApplicationData), "TordaTia", "copilot");
	/// <summary>
	/// Read from the assembly's "CopilotCliVersion" metadata attribute; falls back to an empty
	/// string when the attribute is absent.
	/// </summary>
	public static string SdkRuntimeVersion { get; } = typeof(CopilotRuntime).Assembly
		.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(
			a => a.Key == "CopilotCliVersion")?.Value ?? "";
	/// <summary>
	/// The current process's platform may map to null, which leaves Default unable to install.
	/// </summary>
	public static CopilotRuntime Default { get; } = new(
		Path.Combine(BaseFolder, "runtime"), SdkRuntimeVersion,
		PlatformOf(RuntimeInformation.RuntimeIdentifier, RuntimeInformation.OSArchitecture));
	static readonly HttpClient Shared = new() { Timeout = TimeSpan.FromMinutes(20) };

	/// <summary>The release folder of GitHub's download page.</summary>
	public const string ReleaseBaseUrl = "https://github.com/github/copilot-cli/releases/download";

	/// <summary>
	/// Written only after the staged folder has been moved into place, so an interrupted install
	/// never shows as installed.
	/// </summary>
	const string CompleteMarker = ".pinhoti-complete";

	public string Version { get; } = version;
	public string? Platform { get; } = platform;
	/// <summary>
	/// The "unsupported" segment only keeps the path well formed when no platform is known; nothing
	/// is installed there.
	/// </summary>
	public string Directory { get; } = Path.Combine(folder, version, platform ?? "unsupported");
	/// <summary>
	/// Only win32 platforms get the ".exe" suffix.
	/// </summary>
	public string Executable => Path.Combine(Directory,
		Platform?.StartsWith("win32", StringComparison.Ordinal) == true ? "copilot-runtime.exe" : "copilot-runtime");
	public string LicenseFile { get; } = Path.Combine(
		Path.Combine(folder, version, platform ?? "unsupported"), "LICENSE.md");
	/// <summary>
	/// An executable without the marker, such as one left by a run that stopped after the move,
	/// counts as not installed.
	/// </summary>
	public bool IsInstalled => Platform is not null
		&& File.Exists(Path.Combine(Directory, CompleteMarker)) && File.Exists(Executable);

	/// <summary>
	/// Maps a .NET runtime identifier and CPU to the release's platform names; for example
	/// "linux-musl-x64" with X64 gives "linuxmusl-x64". CPUs other than x64 and arm64, and unknown
	/// OS prefixes, give null.
	/// </summary>
	internal static string? PlatformOf(string runtimeIdentifier, Architecture architecture)
	{
		var cpu = architecture switch { Architecture.X64 => "x64", Architecture.Arm64 => "arm64", _ => null };
		if (cpu is null) return null;
		if (runtimeIdentifier.StartsWith("win", StringComparison.Ordinal)) return "win32-" + cpu;
		if (runtimeIdentifier.StartsWith("osx", StringComparison.Ordinal)
			|| runtimeIdentifier.StartsWith("maccatalyst", StringComparison.Ordinal)) return "darwin-" + cpu;
		// This test must come before the plain "linux" test, since "linux-musl" also starts with
		// "linux".
		if (runtimeIdentifier.StartsWith("linux-musl", StringComparison.Ordinal)) return "linuxmusl-" + cpu;
		return runtimeIdentifier.StartsWith("linux", StringComparison.Ordinal) ? "linux-" + cpu : null;
	}
	/// <summary>
	/// For example, version 1.2.3 on linux-x64 gives "github-copilot-1.2.3-linux-x64.tgz", fetched
	/// from the "v1.2.3" release tag.
	/// </summary>
	string AssetName => $"github-copilot-{Version}-{Platform}.tgz";
	string ReleaseUrl => ReleaseBaseUrl + "/v" + Version;

	/// <summary>GitHub publishes a SHA256SUMS.txt with each release, so a damaged or altered download isn't used.</summary>
	public async Task InstallAsync(IProgress<(long Done, long? Total)> progress, CancellationToken cancellationToken)
	{
		// An installed runtime needs no network access at all.
		if (IsInstalled) return;
		if (Platform is null) throw new PlatformNotSupportedException(
			"GitHub doesn't publish Copilot's runtime for this platform.");
		var client = http ?? Shared;
		// The checksum list comes first, so a release that doesn't list this asset fails before
		// the large download.
		var checksums = await client.GetStringAsync(ReleaseUrl + "/SHA256SUMS.txt", cancellationToken);
		var expected = ExpectedChecksum(checksums, AssetName)
			?? throw new InvalidDataException(
				$"GitHub's checksums for Copilot {Version} don't list {AssetName}.");
		// The temporary download file lives directly in the folder, so the folder must exist
		// first.
		System.IO.Directory.CreateDirectory(folder);
		var download = Path.Combine(folder, AssetName + ".download");
		try
		{
			await DownloadAsync(client, ReleaseUrl + "/" + AssetName, download, progress, cancellationToken);
			// Convert.ToHexString gives upper-case hex while the list may use lower case, hence
			// the case-insensitive comparison.
			await using (var file = File.OpenRead(download))
				if (!Convert.ToHexString(await SHA256.HashDataAsync(file, cancellationToken))
					.Equals(expected, StringComparison.OrdinalIgnoreCase))
					throw new InvalidDataException(
						"The downloaded " + AssetName + " doesn't match GitHub's checksum, so it isn't used. Try again.");
			// Leftovers from an earlier interrupted run are removed so the extraction starts from
			// an empty folder.
			var staging = Directory + ".partial";
			if (System.IO.Directory.Exists(staging)) System.IO.Directory.Delete(staging, recursive: true);
			await ExtractAsync(download, staging, cancellationToken);
			Flatten(staging, Platform);
			// Directory.Move needs an absent destination, so an earlier unmarked install is
			// deleted first.
			if (System.IO.Directory.Exists(Directory)) System.IO.Directory.Delete(Directory, recursive: true);
			System.IO.Directory.CreateDirectory(Path.GetDirectoryName(Directory)!);
			System.IO.Directory.Move(staging, Directory);
			await File.WriteAllTextAsync(Path.Combine(Directory, CompleteMarker), Version, cancellationToken);
		}
		finally { File.Delete(download); }
		RemoveOtherVersions();
	}

	/// <summary>
	/// ResponseHeadersRead streams the body to disk instead of buffering it in memory. Progress is
	/// reported after each chunk as cumulative bytes, with a null total when the server sends no
	/// Content-Length.
	/// </summary>
	static async Task DownloadAsync(HttpClient client, string url, string path,
		IProgress<(long Done, long? Total)>? progress, CancellationToken cancellationToken)
	{
		using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
		response.EnsureSuccessStatusCode();
		var total = response.Content.Headers.ContentLength;
		await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
		await using var target = File.Create(path);
		var buffer = new byte[81920];
		long done = 0;
		for (int read; (read = await source.ReadAsync(buffer, cancellationToken)) > 0;)
		{
			await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
			done += read;
			progress?.Report((done, total));
		}
	}

	/// <summary>Each line of SHA256SUMS.txt holds a 64-character hex checksum, then whitespace and the file's name; the name must be listed exactly once.</summary>
	internal static string? ExpectedChecksum(string checksums, string assetName)
	{
		// Trimming each line also removes the "\r" of CRLF line endings. Zero matches, or more
		// than one, give null, so an ambiguous list is rejected.
		var matches = checksums.Split('\n').Select(line => ChecksumLine().Match(line.Trim()))
			.Where(m => m.Success && m.Groups[2].Value == assetName).ToList();
		return matches.Count == 1 ? matches[0].Groups[1].Value : null;
	}
	/// <summary>
	/// Captures 64 hex digits and a name without whitespace; the optional "*" is sha256sum's
	/// binary-mode marker and isn't part of the name.
	/// </summary>
	[GeneratedRegex(@"^([0-9a-fA-F]{64})[\t ]+\*?(\S+)$")]
	private static partial Regex ChecksumLine();

	/// <summary>
	/// Drops the first path component of every entry, so the archive's top folder's contents land
	/// directly in destination. Only regular files and directories are written, and any other entry
	/// type is skipped.
	/// </summary>
	internal static async Task ExtractAsync(string archive, string destination, CancellationToken cancellationToken)
	{
		// A full path is needed so the containment check below compares normalized paths.
		var root = Path.GetFullPath(destination);
		System.IO.Directory.CreateDirectory(root);
		await using var file = File.OpenRead(archive);
		await using var gzip = new GZipStream(file, CompressionMode.Decompress);
		await using var tar = new TarReader(gzip, leaveOpen: false);
		while (await tar.GetNextEntryAsync(copyData: false, cancellationToken) is { } entry)
		{
			var parts = entry.Name.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
			// Entries with a single component are the top folder itself (or a file beside it) and
			// are skipped.
			if (parts.Length < 2) continue;
			var target = Path.GetFullPath(Path.Combine(root, Path.Combine(parts[1..])));
			// An entry whose path resolves outside root, for example through "..", stops the whole
			// extraction.
			if (!target.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal))
				throw new InvalidDataException("The archive has an entry outside its folder (" + entry.Name + "), so it isn't used.");
			switch (entry.EntryType)
			{
				case TarEntryType.V7RegularFile or TarEntryType.RegularFile:
					System.IO.Directory.CreateDirectory(Path.GetDirectoryName(target)!);
					await entry.ExtractToFileAsync(target, overwrite: true, cancellationToken);
					break;
				case TarEntryType.Directory:
					System.IO.Directory.CreateDirectory(target);
					break;
			}
		}
	}

	/// <summary>
	/// Moves every file under prebuilds/&lt;platform&gt; up to the folder's root, keeping relative
	/// paths and overwriting same-named files. It then deletes the entire prebuilds tree, including
	/// the other platforms.
	/// </summary>
	internal static void Flatten(string directory, string platform)
	{
		var runtime = Path.Combine(directory, "prebuilds", platform);
		if (!System.IO.Directory.Exists(runtime)) throw new InvalidDataException("The archive has no runtime for " + platform + ".");
		foreach (var file in System.IO.Directory.EnumerateFiles(runtime, "*", SearchOption.AllDirectories))
		{
			var destination = Path.Combine(directory, Path.GetRelativePath(runtime, file));
			System.IO.Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
			System.IO.File.Move(file, destination, overwrite: true);
		}
		System.IO.Directory.Delete(Path.Combine(directory, "prebuilds"), recursive: true);
	}

	/// <summary>
	/// Deletes every subfolder of the install folder except the current version's. The first IO or
	/// access error silently ends the loop, leaving the remaining folders in place.
	/// </summary>
	void RemoveOtherVersions()
	{
		try
		{
			foreach (var old in System.IO.Directory.EnumerateDirectories(folder).Where(d => Path.GetFileName(d) != Version))
				System.IO.Directory.Delete(old, recursive: true);
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
	}
}
