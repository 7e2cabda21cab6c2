using System.Text.RegularExpressions;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Java;

/// <summary>
/// Gradle keeps printing after a Java failure -- the failed task's source listing, each Java
/// candidate -- and only its closing summary names the task, so attribution comes from what
/// preceded the error. Android errors need no attribution: every resource problem names the
/// source set it was linting, and everything from the manifest merge comes from the merger.
/// </summary>
internal sealed partial class AndroidOutputParser(string root, IReadOnlyList<string> modules) : IBuildOutputParser
{
	private IReadOnlyList<string> _modules = modules;
	private readonly GradleOutputParser _gradle = new(root);
	private (string File, int Line, int Column)? _manifest;

	public IEnumerable<BuildProblem> ParseLine(string line)
	{
		// A line this parser claims is returned at once and never reaches the patterns below.
		if (AndroidKeypad.Parse(line) is { } keypad) return [keypad];
		// The manifest merger prints the location on one line and the message on the next. The
		// stored location is used by exactly one following line. If that line is blank, the
		// location is dropped and the line goes through the usual patterns.
		if (_manifest is var (at, row, column))
		{
			_manifest = null;
			var text = line.Trim();
			if (text.Length > 0) return [new BuildProblem(at, row, column, BuildProblemSeverity.Error, text)];
		}
		// When no module has the file under src/<set>/res, the line falls through to the other
		// patterns. For example, "app-debug-3:/values/strings.xml:12: error: …" resolves to
		// <module>/src/debug/res/values/strings.xml.
		if (SourceSetResource().Match(line) is { Success: true } set)
			if (Resource(set.Groups["set"].Value, set.Groups["path"].Value) is { } found)
				return [Problem(found, set.Groups["line"].Value, null, set.Groups["message"].Value)];
		if (PathResource().Match(line) is { Success: true } path)
			return [Problem(path.Groups["file"].Value, path.Groups["line"].Value, null, path.Groups["message"].Value)];
		// This line carries only a bare file name, so the file is looked up across the modules. If
		// nothing is found, the line falls through.
		if (FatalXml().Match(line) is { Success: true } xml && Named(xml.Groups["name"].Value) is { } xmlFile)
			return [Problem(xmlFile, xml.Groups["line"].Value, xml.Groups["column"].Value, xml.Groups["message"].Value)];
		if (ManifestMerger().Match(line) is { Success: true } merger)
		{
			// Nothing is reported yet; the message arrives on the next line.
			_manifest = (merger.Groups["file"].Value, int.Parse(merger.Groups["line"].Value), int.Parse(merger.Groups["column"].Value));
			return [];
		}
		return _gradle.ParseLine(line);
	}

	public IEnumerable<BuildProblem> Complete() => _gradle.Complete();

	/// <summary>
	/// Column 0 stands for a line that names no column.
	/// </summary>
	private static BuildProblem Problem(string file, string line, string? column, string message) => new(Path.GetFullPath(file),
		int.Parse(line), column is null ? 0 : int.Parse(column), BuildProblemSeverity.Error, message.Trim());

	private string? Resource(string sourceSet, string path) =>
		_modules.Select(m => Path.Combine(m, "src", sourceSet, "res", path.TrimStart('/').Replace('/', Path.DirectorySeparatorChar)))
			.FirstOrDefault(File.Exists);

	/// <summary>A name found under a module's own sources; when several are (variant flavours, copies), the latest write.</summary>
	private string? Named(string name) => _modules.Select(m => Path.Combine(m, "src")).Where(Directory.Exists)
		.SelectMany(src => Directory.EnumerateFiles(src, name, SearchOption.AllDirectories))
		.Where(f => f.Contains(Path.DirectorySeparatorChar + "res" + Path.DirectorySeparatorChar, StringComparison.Ordinal))
		.OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();

	[GeneratedRegex(@"^\s*[\w.]+-(?<set>\w+)-\d+:(?<path>/[^:]+):(?<line>\d+):\s*(?:AAPT:\s*)?error:\s*(?<message>.+)$")]
	private static partial Regex SourceSetResource();

	[GeneratedRegex(@"^\s*(?<file>(?:[A-Za-z]:[\\/]|/)[^:]+?\.xml):(?<line>\d+):\s*(?:AAPT:\s*)?error:\s*(?<message>.+)$")]
	private static partial Regex PathResource();

	[GeneratedRegex(@"^\[Fatal Error\]\s*(?<name>[^:\\/]+\.xml):(?<line>\d+):(?<column>\d+):\s*(?<message>.+)$")]
	private static partial Regex FatalXml();

	/// <summary>
	/// This also accepts a range after the column, such as ":14:5-20:9". The line must end at
	/// "Error:" with nothing after it.
	/// </summary>
	[GeneratedRegex(@"^\s*(?<file>.+?AndroidManifest\.xml):(?<line>\d+):(?<column>\d+)(?:-\d+(?::\d+)?)?\s+Error:\s*$")]
	private static partial Regex ManifestMerger();
}
