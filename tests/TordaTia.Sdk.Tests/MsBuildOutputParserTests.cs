/*
 * Tests that MsBuildOutputParser turns a single MSBuild output line into at most one problem.
 * Relative file paths are resolved against the folder the parser was given, and summary lines
 * yield nothing.
 */
using TordaTia.Sdk;
using Xunit;

namespace TordaTia.Sdk.Tests;

public class MsBuildOutputParserTests
{
    /// <summary>
    /// Made a full path so it compares equal with the paths the parser builds under it.
    /// </summary>
    private static readonly string Work = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "work"));
    private readonly MsBuildOutputParser _parser = new(Work);

    [Fact]
    public void An_error_with_a_place_gets_file_line_column_and_code()
    {
        var problem = Assert.Single(_parser.ParseLine(
            @"src\Program.cs(12,5): error CS0103: The name 'foo' does not exist in the current context [/w/App.csproj]"));

        Assert.Equal(Path.Combine(Work, "src", "Program.cs"), problem.Path);
        Assert.Equal((12, 5), (problem.Line, problem.Column));
        Assert.Equal(BuildProblemSeverity.Error, problem.Severity);
        Assert.Equal("CS0103", problem.Code);
        Assert.Equal("The name 'foo' does not exist in the current context", problem.Message);
    }

    [Fact]
    public void A_warning_from_a_tool_is_listed_against_the_project_with_no_place()
    {
        var problem = Assert.Single(_parser.ParseLine(
            "CSC : warning CS2008: No source files specified. [/w/App.csproj]"));

        Assert.Equal("/w/App.csproj", problem.Path);
        Assert.Equal((0, 0), (problem.Line, problem.Column));
        Assert.Equal(BuildProblemSeverity.Warning, problem.Severity);
    }

    [Theory]
    [InlineData("    3 Warning(s)")]
    [InlineData("Build succeeded.")]
    public void Lines_that_are_not_diagnostics_give_nothing(string line) =>
        Assert.Empty(_parser.ParseLine(line));
}
