/*
 * Models one located build diagnostic and a parser fed output line by line, whose Complete yields
 * nothing by default.
 */
namespace TordaTia.Sdk;

public sealed record BuildProblem(string Path, int Line, int Column, BuildProblemSeverity Severity, string Message)
{
    public string? Code { get; init; }
}

public interface IBuildOutputParser
{
    IEnumerable<BuildProblem> ParseLine(string line);

    IEnumerable<BuildProblem> Complete() => [];
}
