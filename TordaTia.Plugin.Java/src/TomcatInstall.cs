using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.CompilerServices;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Java;

/// <summary>
/// The Tomcat a web project is run on: the one Options › Java › Tomcat names, or else one this plugin
/// downloads into the IDE's data directory the first time one is needed.
///
/// <para>
/// The download comes from the Apache download site, or from its archive when the release has been replaced
/// there, is verified against the release's published checksum, and is kept for the next run.
/// </para>
/// </summary>
internal sealed class TomcatInstall(IPluginContext context)
{
	/// <summary>The Tomcat downloaded when there isn't one.</summary>
	public const string Version = "11.0.27";

	/// <summary>The oldest Java Tomcat can run on.</summary>
	public const int MinimumJava = 17;

	/// <summary>The release's file name on the download site.</summary>
	private const string Archive = "apache-tomcat-" + Version + ".zip";
	/// <summary>Where it unpacks, and where it is kept for the next run.</summary>
	private string Folder => Path.Combine(context.DataDirectory, "tomcat", "apache-tomcat-" + Version);
	/// <summary>
	/// Lowercase hex of the archive's SHA-512, compared as a string against
	/// Convert.ToHexStringLower, so it must stay lowercase and must change with Version.
	/// </summary>
	internal const string Sha512 = "0410cf4e15f525b5dc1330e2dbc8a14f4f2a447251d4bee17ae8baa135d5e01ed0b152e79c0e9ea534a14321c3883b9634d35a78a472c024394ca6aeb704ebff";

	/// <summary>The download site first, the archive when the release has been replaced on it.</summary>
	internal static readonly Uri[] Downloads =
	[
		new Uri("https://dlcdn.apache.org/tomcat/tomcat-11/v" + Version + "/bin/" + Archive),
		new Uri("https://archive.apache.org/dist/tomcat/tomcat-11/v" + Version + "/bin/" + Archive),
	];

	/// <summary>
	/// The download in progress, shared by every caller until it finishes, then cleared so a later
	/// call, after a failure, starts a fresh one.
	/// </summary>
	private Task<string>? _installing;

	/// <summary>A folder that holds a Tomcat: its bootstrap and the Tomcat a server is made of.</summary>
	internal static bool IsTomcat(string? home) =>
		home is { Length: > 0 }
		&& File.Exists(Path.Combine(home, "bin", "bootstrap.jar"))
		&& File.Exists(Path.Combine(home, "lib", "catalina.jar"));

	/// <summary>
	/// The Tomcat in use: the one Options › Java › Tomcat names, when it names one that holds a Tomcat, or
	/// else the one this has downloaded.  Null when there is none.
	/// </summary>
	public string? Home
	{
		get
		{
			// A named folder that isn't a Tomcat gives null rather than falling back to the
			// download, so a wrong setting gets reported instead of quietly ignored.
			var override_ = context.Settings.GetString("tomcatHome").Trim();
			return override_.Length > 0 ? IsTomcat(override_) ? override_ : null
				: (IsTomcat(Folder) ? Folder : null);
		}
	}

	/// <summary>Whether Options › Java › Tomcat names one.</summary>
	public bool IsConfigured => context.Settings.GetString("tomcatHome").Trim().Length > 0;

	/// <summary>
	/// The Tomcat in use, downloading it first if there isn't one.  A Tomcat that something has named already
	/// wins over one yet to be downloaded, and a download is shared by every run that needs one while it
	/// is going, so Run and Debug don't race two of them over the one folder.
	/// </summary>
	public Task<string?> EnsureAsync(IOutputPane output)
	{
		// Order matters: a usable Tomcat wins, a bad setting is reported, and only with nothing
		// named is anything downloaded.
		if (Home is { } available)
		{
			return Task.FromResult<string?>(available);
		}

		if (IsConfigured)
		{
			output.WriteLine($"Options › Java › Tomcat ({context.Settings.GetString("tomcatHome")}) isn't a Tomcat installation: it has no bin/bootstrap.jar and lib/catalina.jar.");
			return Task.FromResult<string?>(null);
		}

		// The continuation clears the shared task and passes its result through, so the next call
		// after this one finishes checks Home again.
		return _installing ??= InstallAsync(output).ContinueWith(t => { _installing = null; return t.Result; }, TaskScheduler.Default);
	}

	/// <summary>
	/// The version a Tomcat says it is, from the release notes it ships: its bin/version.sh can't be run on
	/// Windows without something giving it bash to run in.  Null when there isn't one to read.
	/// </summary>
	internal static string? VersionOf(string home)
	{
		try
		{
			const string line = "Apache Tomcat Version ";
			var notes = Path.Combine(home, "RELEASE-NOTES");
			var versionLine = File.Exists(notes)
				? File.ReadLines(notes).FirstOrDefault(l => l.Contains(line, StringComparison.Ordinal))
				: null;
			// "Apache Tomcat Version 11.0.27" gives "11.0.27": the text after the prefix, trimmed.
			return versionLine is null ? null : versionLine[(versionLine.IndexOf(line, StringComparison.Ordinal) + line.Length)..].Trim();
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			return null;
		}
	}

	/// <summary>
	/// Downloads from one of <see cref="Downloads"/>, verifies the published checksum, unpacks into <see cref="Folder"/>, and keeps the copy so
	/// the next run doesn't download it again.
	/// </summary>
	private async Task<string?> InstallAsync(IOutputPane output)
	{
		output.WriteLine($"Apache Tomcat {Version} hasn't been downloaded yet, so one is, once, of about 15 MB.");

		// The five minutes apply to each URL in turn, and a timeout surfaces as
		// TaskCanceledException, caught below with the HTTP failures so the next URL is tried.
		using var downloader = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
		byte[]? archive = null;
		string? failure = null;
		foreach (var url in Downloads)
		{
			try
			{
				archive = await downloader.GetByteArrayAsync(url);
				break;
			}
			catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
			{
				// Only the last failure's message reaches the summary; each one is still written
				// as it happens.
				failure = ex.Message;
				output.WriteLine($"Couldn't download {url}: {ex.Message}");
			}
		}

		if (archive is null)
		{
			output.WriteLine($"Tomcat {Version} couldn't be downloaded{(failure is null ? "" : $": {failure}")}.  If you have one, name it in Options › Java › Tomcat, a project then runs it.");
			return null;
		}

		// The whole archive is held in memory and hashed before anything is written to disk.
		if (!Equals(Convert.ToHexStringLower(System.Security.Cryptography.SHA512.HashData(archive)), Sha512))
		{
			output.WriteLine($"The downloaded {Archive} didn't match the checksum Apache publishes for it, so it wasn't used.");
			return null;
		}

		try
		{
			// Extracted into the parent folder, so the zip's own top folder has to be
			// apache-tomcat-Version for IsTomcat(Folder) to find it.
			ZipFile.ExtractToDirectory(new MemoryStream(archive), Path.Combine(context.DataDirectory, "tomcat"));

			output.WriteLine($"Tomcat {Version} is in {Folder}, ready to run a project from now on.");
			return IsTomcat(Folder) ? Folder : null;
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or InvalidOperationException)
		{
			output.WriteLine($"Tomcat {Version} was downloaded, but it couldn't be unpacked: {ex.Message}  Name your own in Options › Java › Tomcat, and a project will run it.");
			return null;
		}
	}
}
