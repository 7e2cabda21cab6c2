using System.Text.RegularExpressions;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Java;

/// <summary>
/// Turns Gradle build output into problem-list entries. Gradle runs <c>javac</c> and
/// <c>kotlinc</c> itself and prints their diagnostics wrapped in its task chrome, so
/// this reuses the javac parser for <c>path:line: error: message</c> and reads the
/// Kotlin compiler's own <c>e:</c>/<c>w:</c> form directly.
/// </summary>
internal sealed partial class GradleOutputParser(string? root) : IBuildOutputParser
{
    private readonly JavacOutputParser _javac = new(root, reprintIndent: 0);

    public IEnumerable<BuildProblem> ParseLine(string line)
    {
        // Only lines that aren't Kotlin diagnostics reach the javac parser, which may hold a
        // problem back until a later line.
        Match kotlin = Kotlin().Match(line);
        if (!kotlin.Success)
        {
            return _javac.ParseLine(line);
        }

        // Kotlin may print /D:/... paths on Windows; drop the leading slash
        // so the problem list can navigate to them.
        string file = kotlin.Groups["file"].Value;
        // The length check guarantees index 2 exists, so "/D:/src/A.kt" becomes "D:/src/A.kt".
        if (OperatingSystem.IsWindows() && file.Length > 3 && file[0] == '/' && file[2] == ':')
        {
            file = file[1..];
        }

        // Flushing the buffered javac problem first keeps the problem list in output order.
        var result = new List<BuildProblem>();
        result.AddRange(_javac.Complete());
        // Relative paths resolve against the build root, and with no root the problem has no file.
        // A missing column is reported as 0.
        result.Add(new BuildProblem(
            Path.IsPathFullyQualified(file)
                ? Path.GetFullPath(file)
                : root is null ? null : Path.GetFullPath(Path.Combine(root, file)),
            int.Parse(kotlin.Groups["line"].Value),
            kotlin.Groups["column"].Success ? int.Parse(kotlin.Groups["column"].Value) : 0,
            kotlin.Groups["severity"].Value == "w" ? BuildProblemSeverity.Warning : BuildProblemSeverity.Error,
            kotlin.Groups["message"].Value.Trim()));
        return result;
    }

    public IEnumerable<BuildProblem> Complete() => _javac.Complete();

    // e: file:///path/Main.kt:2:9 Message, w: /path/Main.kt:2:10 Message
    [GeneratedRegex(@"^(?<severity>[ew]):\s+(?:file://)?(?<file>.+?\.kts?):(?<line>\d+)(?::(?<column>\d+))?\s+(?<message>.*)$")]
    private static partial Regex Kotlin();
}
