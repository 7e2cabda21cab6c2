using System.Text.Json;
using System.Text.Json.Nodes;

namespace TordaTia.Plugin.FeaturePhone;

/// <summary>
/// A KaiOS app, as its folder describes it: a manifest names the file the
/// phone runs, and everything under the folder is the app. KaiOS 2.5 reads
/// <c>manifest.webapp</c>, JSON with a <c>launch_path</c>; KaiOS 3 reads a
/// <c>manifest.webmanifest</c> - the same W3C manifest every website has, with
/// a <c>b2g_features</c> object KaiOS alone reads.
/// </summary>
internal sealed record KaiOsApp(string Folder, string Name, string LaunchPath, bool ForKaiOs2, bool ForKaiOs3)
{
	/// <summary>The KaiOS 2.5 manifest: JSON, with the file the phone starts.</summary>
	public const string WebappFile = "manifest.webapp";
	/// <summary>
	/// The KaiOS 3 manifest, which counts only when it carries b2g_features.
	/// </summary>
	public const string WebmanifestFile = "manifest.webmanifest";

	/// <summary>The folder, under the app's own, that the build writes its package to.</summary>
	public const string OutputFolder = "bin";

	public const string PackageName = "application.zip";

	/// <summary>The app's id: the manifest's id, and without one, the name.</summary>
	public string Id { get; init; } = KaiOsTemplates.Id(Name);

	/// <summary>The manifest a KaiOS 2.5 boot reads.</summary>
	public string Webapp => Path.Combine(Folder, WebappFile);

	public string Webmanifest => Path.Combine(Folder, WebmanifestFile);

	/// <summary>The KaiOS 2.5 manifest when the app has one, and otherwise the KaiOS 3 one.</summary>
	public string MainManifest => ForKaiOs2 ? Webapp : Webmanifest;

	/// <summary>The package the build produces and the run installs.</summary>
	public string Package => Path.Combine(Folder, OutputFolder, PackageName);

	/// <summary>
	/// Example: both flags set gives "KaiOS 2.5 and 3"; only ForKaiOs3 set gives "KaiOS 3".
	/// </summary>
	public string Generations => ForKaiOs2 ? ForKaiOs3 ? "KaiOS 2.5 and 3" : "KaiOS 2.5" : "KaiOS 3";

	/// <summary>
	/// Manifests may contain comments and trailing commas and still parse.
	/// </summary>
	internal static readonly JsonDocumentOptions Lenient = new() { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };

	/// <summary>
	/// <para>
	/// "manifest.webmanifest" is the standard filename any website serves its
	/// manifest under, which only has a <c>b2g_features</c> if the project is
	/// actually a KaiOS app. <see cref="WebmanifestFile"/> alone can not tell
	/// the two apart.
	/// </para>
	/// </summary>
	private static bool IsKaiOsWebmanifest(string file)
	{
		if (!File.Exists(file))
			return false;

		try
		{
			// The key is matched anywhere in the raw text, nested or not. A file that doesn't
			// parse into a JSON object also counts; only a parsed one without the key is left out.
			return File.ReadAllText(file).Contains("\"b2g_features\"", StringComparison.Ordinal)
				|| Parse(file) == null;
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException)
		{
			return false;
		}
	}

	internal static JsonObject? Parse(string file)
	{
		try
		{
			// A top-level array or scalar gives null, the same as an unreadable file.
			return JsonNode.Parse(File.ReadAllText(file), documentOptions: Lenient) as JsonObject;
		}
		catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
		{
			return null;
		}
	}

	/// <summary>
	/// The manifests a project has, read into an app: its name, its launch
	/// path and its id.
	/// </summary>
	public static KaiOsApp? Read(string folder)
	{
		// A manifest.webapp only has to exist; its content isn't checked here.
		bool forKaiOs2 = File.Exists(Path.Combine(folder, WebappFile));
		bool forKaiOs3 = IsKaiOsWebmanifest(Path.Combine(folder, WebmanifestFile));
		if (!forKaiOs2 && !forKaiOs3)
			return null;

		JsonObject? webapp = forKaiOs2 ? Parse(Path.Combine(folder, WebappFile)) : null;
		JsonObject? webmanifest = forKaiOs3 ? Parse(Path.Combine(folder, WebmanifestFile)) : null;
		// Name order: the 2.5 manifest's name, the 3 manifest's name, its short_name, then the
		// folder's name.
		string name = Text(webapp, "name") ?? Text(webmanifest, "name") ?? Text(webmanifest, "short_name")
			?? Path.GetFileName(folder);
		string launchPath = Text(webapp, "launch_path") ?? Text(webmanifest, "start_url") ?? "/index.html";

		// Only the KaiOS 3 manifest supplies an id; otherwise it comes from the name.
		string id = Text(webmanifest, "id") is { } id_
			? KaiOsTemplates.Id(id_)
			: KaiOsTemplates.Id(name);

		return new KaiOsApp(folder, name, launchPath, forKaiOs2, forKaiOs3) { Id = id };
	}

	/// <summary>
	/// The app <paramref name="start"/> is in, looking up its folders. The walk
	/// stops at <paramref name="root"/>.
	/// </summary>
	public static KaiOsApp? Above(string start, string? root)
	{
		// The nearest app wins. With no root, or a root that isn't an ancestor, the walk goes up
		// to the top of the drive.
		for (string? folder = start; folder != null; folder = Path.GetDirectoryName(folder))
		{
			KaiOsApp? app = Read(folder);
			if (app != null)
				return app;

			// The root is read before this check, so an app at the root itself is found. The
			// comparison ignores case and trailing separators.
			if (root != null && string.Equals(Path.TrimEndingDirectorySeparator(folder),
				Path.TrimEndingDirectorySeparator(root), StringComparison.OrdinalIgnoreCase))
				return null;
		}
		return null;
	}

	internal static string? Text(JsonObject? json, string key)
	{
		// Non-strings and blank strings count as missing; a string found is returned trimmed.
		return json?[key] is JsonValue v && v.TryGetValue(out string? text) && text.Trim().Length > 0
			? text.Trim() : null;
	}

	/// <summary>
	/// A URL path under this app's folder, as a file on disk; the empty path
	/// means index.html.
	/// </summary>
	internal string? Resolve(string path)
	{
		// The query and fragment are dropped, and leading slashes too, so Path.Combine keeps
		// Folder. Example: "/js/app.js?v=2" gives Folder/js/app.js.
		string relative = path.Split('?', '#')[0].TrimStart('/');
		string full = Path.GetFullPath(Path.Combine(Folder,
			relative.Length == 0 ? "index.html" : relative.Replace('/', Path.DirectorySeparatorChar)));
		string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(Folder)) + Path.DirectorySeparatorChar;
		return full.StartsWith(root, StringComparison.Ordinal) ? full : null;
	}
}
