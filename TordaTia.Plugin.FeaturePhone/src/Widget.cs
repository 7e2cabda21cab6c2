using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TordaTia.Plugin.FeaturePhone;

/// <summary>A Cloud Phone widget as its cloudphone.json describes it: name, URL, icon and build output.
///
/// <para>A widget with a package.json is built with npm and served from its output; a plain one has
/// nothing to build and is served from its own folder.</para></summary>
internal sealed record Widget(string Folder, string Name, string Url, string Icon, string Output)
{
	public const string FileName = "cloudphone.json";

	/// <summary>Comments and trailing commas are allowed in the file.</summary>
	private static readonly JsonDocumentOptions Lenient = new()
	{
		CommentHandling = JsonCommentHandling.Skip,
		AllowTrailingCommas = true,
	};

	public string File => Path.Combine(Folder, FileName);

	/// <summary>Whether the widget has a package.json, and so is built with npm.</summary>
	public bool HasPackage => System.IO.File.Exists(Path.Combine(Folder, "package.json"));

	/// <summary>The folder that is served: the build output when there is a package, else the widget's own
	/// folder.</summary>
	public string ServedFolder =>
		HasPackage ? Path.GetFullPath(Path.Combine(Folder, Output)) : Folder;

	public string IconPath => Path.GetFullPath(Path.Combine(Folder, Icon));

	/// <summary>The widget in <paramref name="folder"/>, or null when there is no cloudphone.json to be read —
	/// which is not an error: a folder anywhere can be a workspace root without being a widget.</summary>
	public static Widget Read(string folder)
	{
		string file = Path.Combine(folder, FileName);
		if (!System.IO.File.Exists(file))
		{
			return null;
		}

		JsonObject json = null;
		try
		{
			// A top level that is not an object also gives null here, like a parse failure, so
			// every field falls back to its default.
			json = JsonNode.Parse(System.IO.File.ReadAllText(file), documentOptions: Lenient) as JsonObject;
		}
		catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
		{
			// A file we cannot read is a file we offer defaults: the folder is a widget, its name tells us
			// what.
		}

		// Only url has no default and stays null when missing or blank; the name falls back to the
		// folder's own name.
		return new(
			folder,
			Field(json, "name") ?? Path.GetFileName(folder),
			Field(json, "url"),
			Field(json, "icon") ?? "icon.png",
			Field(json, "output") ?? "dist");
	}

	/// <summary>The widget owning <paramref name="start"/> — the folder itself, or the nearest ancestor with
	/// its cloudphone.json — stopping at the workspace <paramref name="root"/> so a file outside our
	/// workspace never answers here.</summary>
	public static Widget Above(string start, string root)
	{
		// The root is checked before the walk stops, so its own cloudphone.json still counts; with
		// a null root the walk goes on to the file system root.
		if (root != null && !Within(start, root))
		{
			return null;
		}

		for (string folder = start; folder != null; folder = Path.GetDirectoryName(folder))
		{
			if (Read(folder) is { } widget)
			{
				return widget;
			}

			// Case and a trailing separator are ignored, so "C:\Ws\" stops at a root given as
			// "c:\ws".
			if (root != null && string.Equals(
				Path.TrimEndingDirectorySeparator(folder),
				Path.TrimEndingDirectorySeparator(root),
				StringComparison.OrdinalIgnoreCase))
			{
				break;
			}
		}

		return null;
	}

	/// <summary>The cloudphone.json text for a new widget, indented and with LF line endings: a null url is
	/// written empty, and with no output there is no line for one at all.</summary>
	public static string Json(string name, string url, string output)
	{
		JsonObject json = new()
		{
			["name"] = name,
			["url"] = url ?? string.Empty,
			["icon"] = "icon.png",
		};

		if (output != null)
		{
			json["output"] = output;
		}

		// Indented output uses the platform line ending, so CRLF becomes LF and one final LF is
		// added.
		return json.ToJsonString(new() { WriteIndented = true }).Replace("\r\n", "\n") + "\n";
	}

	/// <summary>Whether <paramref name="folder"/> is <paramref name="root"/> or lies under it, ignoring
	/// case and a trailing separator like the walk's stop test.</summary>
	private static bool Within(string folder, string root)
	{
		string top = Path.TrimEndingDirectorySeparator(root);
		string path = Path.TrimEndingDirectorySeparator(folder);
		return string.Equals(path, top, StringComparison.OrdinalIgnoreCase)
			|| path.StartsWith(
				Path.EndsInDirectorySeparator(top) ? top : top + Path.DirectorySeparatorChar,
				StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Only non-blank strings count, trimmed: "  dist " gives "dist", while a number or object
	/// gives null.
	/// </summary>
	private static string Field(JsonObject json, string key) =>
		(json?[key] as JsonValue) is { } value
		&& value.TryGetValue(out string text)
		&& text.Trim().Length > 0
			? text.Trim()
			: null;
}
