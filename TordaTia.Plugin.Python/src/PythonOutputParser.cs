/*
 * Turns Python's compile and traceback output into problems that point at a file and line. One
 * instance must see the lines in order, because a location line is remembered and attached to the
 * error line that follows it. Paths are resolved against the working directory given at
 * construction. Only syntax, indentation and tab errors become problems, all with severity Error
 * and column 0.
 */
using System.IO;
using System.Text.RegularExpressions;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Python;

/// <summary>
/// What Python said, as a place to go. A `File "…", line N` line gives the place of the
/// error line that follows it; an error without one may carry its place in parentheses
/// at the end of its message.
/// </summary>
internal sealed partial class PythonOutputParser : IBuildOutputParser
{
    private readonly string? _workingDirectory;
    /// <summary>
    /// Set by a File "…", line N line and cleared once the next error is reported, so a later error
    /// never reuses an older location. Lines that match neither pattern leave it as it is.
    /// </summary>
    private (string Path, int Line)? _location;

    public PythonOutputParser(string? workingDirectory)
    {
        _workingDirectory = workingDirectory;
    }

    public IEnumerable<BuildProblem> ParseLine(string line)
    {
        var location = Location().Match(line);
        if (location.Success)
        {
            _location = (ToPath(location.Groups["file"].Value), int.Parse(location.Groups["line"].Value));
            // A location line yields nothing by itself.
            yield break;
        }

        var error = Error().Match(line);
        if (!error.Success) { yield break; }

        var message = error.Groups["message"].Value.Trim();
        var (path, lineNumber) = _location ?? (null, 0);

        if (_location == null
            && InlineLocation().Match(message) is { Success: true } inline)
        {
            path = ToPath(inline.Groups["file"].Value);
            lineNumber = int.Parse(inline.Groups["line"].Value);
            message = message[..inline.Index].TrimEnd();
        }

        _location = null;
        yield return new BuildProblem(path, lineNumber, 0, BuildProblemSeverity.Error, message)
        {
            Code = error.Groups["type"].Value,
        };
    }

    /// <summary>
    /// Absolute paths are normalised; relative ones need a working directory, and give null without
    /// one or when the path is invalid.
    /// </summary>
    private string? ToPath(string file)
    {
        try
        {
            return Path.IsPathFullyQualified(file)
                ? Path.GetFullPath(file)
                : _workingDirectory is null
                    ? null
                    : Path.GetFullPath(Path.Combine(_workingDirectory, file));
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
    }

    [GeneratedRegex("^\\s*File \"(?<file>[^\"]+)\", line (?<line>\\d+)\\s*$")]
    private static partial Regex Location();

    /// <summary>
    /// The optional "Sorry: " prefix lets such lines match too; the error type becomes the
    /// problem's Code.
    /// </summary>
    [GeneratedRegex("^(?:Sorry: )?(?<type>SyntaxError|IndentationError|TabError): (?<message>.*)$")]
    private static partial Regex Error();

    [GeneratedRegex(@"\((?<file>[^(),]+), line (?<line>\d+)\)$")]
    private static partial Regex InlineLocation();
}
