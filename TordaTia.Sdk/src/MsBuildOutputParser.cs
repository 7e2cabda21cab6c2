using System.Text.RegularExpressions;

namespace TordaTia.Sdk;

/// <summary>
/// Takes MsBuild's diagnostic lines and gets them into the BuildProblem I publish.
/// </summary>
public sealed partial class MsBuildOutputParser(string? workingDirectory) : IBuildOutputParser
{
    /// <summary>
    /// The shape of a diagnostic: the file (or project, when MsBuild doesn't know which file),
    /// optionally the place, then "error CS0103: The name 'foo' does not exist ... [project.csproj]"
    /// or "warning MSB...". Summary lines ("3 Warning(s)") and anything that isn't a diagnostic
    /// don't match.
    /// </summary>
    [GeneratedRegex(
        @"^\s*(?<origin>.*?)
(?:\((?<line>\d+)(?:-\d+)?(?:,(?<column>\d+)(?:-\d+)?)?(?:,\d+,\d+)?\))?
\s*:\s*(?:[^:\s][^:]*\s)?(?<severity>error|warning)
(?:\s+(?<code>[A-Za-z]+\d+))?\s*:
(?<message>.*?)
(?:\s+\[(?<project>[^\[\]]+)\])?\s*$",
        RegexOptions.IgnorePatternWhitespace | RegexOptions.IgnoreCase)]
    private static partial Regex Canonical();

    /// <summary>
    /// Yields at most one problem; a line that doesn't match yields nothing.
    /// </summary>
    public IEnumerable<BuildProblem> ParseLine(string line)
    {
        var match = Canonical().Match(line);
        if (match == null || !match.Success) yield break;
        var origin = match.Groups["origin"].Value.Trim();
        // The bracketed project at the end of the line, as in "[app.csproj]".
        var project = match.Groups["project"].Success ? match.Groups["project"].Value.Trim() : null;
        // A real file gets its line and column; otherwise the problem is listed against the
        // project file, with no place.
        var file = ToPath(origin) ?? (project != null ? ToPath(project) : null);
        // A place is given only when the origin itself is a path. When only the project resolves,
        // line and column stay 0.
        var located = file != null && ToPath(origin) != null;
        yield return new BuildProblem(
            file,
            located && match.Groups["line"].Success ? int.Parse(match.Groups["line"].Value) : 0,
            located && match.Groups["column"].Success ? int.Parse(match.Groups["column"].Value) : 0,
            match.Groups["severity"].Value.Equals("warning", StringComparison.OrdinalIgnoreCase)
                ? BuildProblemSeverity.Warning : BuildProblemSeverity.Error,
            match.Groups["message"].Value.Trim())
        {
            Code = match.Groups["code"].Success ? match.Groups["code"].Value : null
        };
    }

    /// <summary>
    /// The full path for what MsBuild printed, relative ones taken from the working directory,
    /// or null where it doesn't look like a path.
    /// </summary>
    private string? ToPath(string origin)
    {
        // An empty origin comes from a line such as ": error X1: ...".
        if (origin.Length == 0) return null;
        try
        {
            if (Path.IsPathFullyQualified(origin)) return Path.GetFullPath(origin);
            // A relative origin counts as a path only with a separator or an extension, and only
            // with a working directory; a tool name like "CSC" doesn't. Backslashes are turned
            // into this platform's separator, so "src\A.cs" under "/w" gives "/w/src/A.cs".
            return (origin.Contains('/') || origin.Contains('\\') || Path.HasExtension(origin)) && workingDirectory != null
                ? Path.GetFullPath(Path.Combine(workingDirectory, origin.Replace('\\', Path.DirectorySeparatorChar)))
                : null;
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException) { return null; }
    }
}
