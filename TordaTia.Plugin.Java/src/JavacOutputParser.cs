using System.Text.RegularExpressions;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Java;

/// <summary>
/// Parses <c>javac</c> output line by line as it's printed.
///
/// The format is <c>file:line: error: message</c> followed by the source line and a caret. The
/// problem is held back until that second line goes by: when it is a caret, its position gives
/// the column; otherwise the problem is reported without one.
/// </summary>
internal sealed partial class JavacOutputParser(string? workingDirectory, int reprintIndent = 0) : IBuildOutputParser
{
    /// <remarks>
    /// <c>\.java</c> rather than any extension, so that other lines that merely look like a
    /// diagnostic aren't reported.
    /// </remarks>
    [GeneratedRegex(@"^(?<file>.+?\.java):(?<line>\d+): (?<severity>error|warning): (?<message>.*)$")]
    private static partial Regex Problem();
    [GeneratedRegex(@"^\s*\^+\s*$")]
    private static partial Regex Caret();

    private BuildProblem? _pending;
    private int _linesSincePending;

    public IEnumerable<BuildProblem> ParseLine(string line)
    {
        var match = Problem().Match(line);
        if (match.Success)
        {
            // A new problem arriving before the caret releases the held one without a column.
            foreach (var problem in Flush()) yield return problem;
            _pending = new(ToPath(match.Groups["file"].Value), int.Parse(match.Groups["line"].Value), 0,
                match.Groups["severity"].Value == "warning" ? BuildProblemSeverity.Warning : BuildProblemSeverity.Error,
                match.Groups["message"].Value.Trim());
            _linesSincePending = 0;
            yield break;
        }
        // Lines with nothing held back are ignored.
        if (_pending is null) yield break;
        _linesSincePending++;
        // The caret is expected on the second line after the problem, since the first is the
        // reprinted source line. Example: caret at index 6 with reprintIndent 2 gives column 5;
        // the column never drops below 1.
        if (_linesSincePending == 2 && Caret().IsMatch(line))
        {
            yield return _pending with { Column = Math.Max(1, line.IndexOf('^') + 1 - reprintIndent) };
            _pending = null;
        }
        else if (_linesSincePending >= 2)
        {
            foreach (var problem in Flush()) yield return problem;
        }
    }

    /// <summary>
    /// Releases a problem still held when output ends before its caret.
    /// </summary>
    public IEnumerable<BuildProblem> Complete() => Flush();

    private IEnumerable<BuildProblem> Flush()
    {
        if (_pending is { } problem) { _pending = null; yield return problem; }
    }

    private string? ToPath(string file)
    {
        try
        {
            // Relative paths resolve against the working directory; with none, the problem has no
            // file.
            return Path.IsPathFullyQualified(file) ? Path.GetFullPath(file)
                 : workingDirectory is not null ? Path.GetFullPath(Path.Combine(workingDirectory, file))
                 : null;
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
    }
}
