using System.Text.RegularExpressions;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Node;

/// <summary>Recognises TypeScript diagnostics in tsc's command-line and watch output.</summary>
internal sealed partial class TypeScriptOutputParser(string? directory, string? workspaceRoot) : IBuildOutputParser
{
    public IEnumerable<BuildProblem> ParseLine(string line)
    {
        // Colour codes go first, since they would break the anchored patterns below.
        line = Ansi().Replace(line, "");
        // A line prefixed with a package folder and a script name, e.g. "packages/web build: ", is
        // cut back to the compiler text. The folder is kept to locate the file.
        var package = PnpmPrefix().Match(line);
        var pnpmPackage = package.Success ? package.Groups["package"].Value : null;
        if (package.Success) line = line[package.Length..];

        // The parenthesised form is tried before the colon-separated one.
        var matched = Plain().Match(line) is { Success: true } plain ? plain : Pretty().Match(line);
        if (matched.Success)
            return [new BuildProblem(
                Resolve(matched.Groups["file"].Value.Trim(), pnpmPackage),
                int.Parse(matched.Groups["line"].Value),
                int.Parse(matched.Groups["column"].Value),
                Severity(matched.Groups["severity"].Value),
                matched.Groups["message"].Value.Trim())
            { Code = matched.Groups["code"].Value }];

        // tsc reports some diagnostics — about options and configuration, say — without a location.
        // They are still diagnostics, and a build that failed cannot show none.
        if (Bare().Match(line) is { Success: true } bare)
            return [new BuildProblem(null, 0, 0, Severity(bare.Groups["severity"].Value),
                bare.Groups["message"].Value.Trim()) { Code = bare.Groups["code"].Value }];

        return [];
    }

    /// <summary>
    /// Anything but "warning" counts as an error.
    /// </summary>
    private static BuildProblemSeverity Severity(string text) =>
        text == "warning" ? BuildProblemSeverity.Warning : BuildProblemSeverity.Error;

    /// <summary>tsc reports paths relative to the directory it ran in — and under pnpm that is the package, not the workspace.</summary>
    private string Resolve(string file, string? package)
    {
        if (Path.IsPathRooted(file)) return Path.GetFullPath(file);
        var candidates = new[]
        {
            package is not null && workspaceRoot is not null ? Path.Combine(workspaceRoot, package, file) : null,
            directory is not null ? Path.Combine(directory, file) : null,
            workspaceRoot is not null ? Path.Combine(workspaceRoot, file) : null,
        }.OfType<string>().Select(Path.GetFullPath).ToList();
        // The first existing candidate wins, in the order package folder, run directory, workspace
        // root. If none exists the first is kept, and with no folders known the text stands as
        // given.
        return candidates.FirstOrDefault(File.Exists) ?? candidates.FirstOrDefault() ?? file;
    }

    // One line of compiler output, e.g. `src/app.ts(3,7): error TS2322: Type 'string' is not assignable to type 'number'.`
    [GeneratedRegex(@"^(?<file>[^\s(][^(]*)\((?<line>\d+),(?<column>\d+)\): (?<severity>error|warning) (?<code>TS\d+): (?<message>.*)$")]
    private static partial Regex Plain();

    /// <summary>
    /// The optional ":\" or ":/" lets a drive letter into the file name, as in "C:\src\a.ts:3:7 -
    /// error TS2322: ...".
    /// </summary>
    [GeneratedRegex(@"^(?<file>[^\s:][^:]*(?::[\\/][^:]*)?):(?<line>\d+):(?<column>\d+) - (?<severity>error|warning) (?<code>TS\d+): (?<message>.*)$")]
    private static partial Regex Pretty();

    [GeneratedRegex(@"^(?<severity>error|warning) (?<code>TS\d+): (?<message>.*)$")]
    private static partial Regex Bare();

    [GeneratedRegex(@"^(?<package>[\w@.-]*/[\w@./-]+) [\w:.-]+: ")]
    private static partial Regex PnpmPrefix();

    [GeneratedRegex(@"\x1B\[[0-9;]*m")]
    private static partial Regex Ansi();
}
