/*
 * Tests SplitArguments: blanks separate words, and single or double quotes group them and are
 * removed. Escaped double quotes stay literal, other backslashes are kept, "" gives an empty
 * argument and an unclosed quote runs to the end.
 */
using TordaTia.Sdk;
using Xunit;

namespace TordaTia.Sdk.Tests;

public class RunSettingsTests
{
    [Theory]
    [InlineData("a  b", new[] { "a", "b" })]
    [InlineData("\"two words\" 'single quoted'", new[] { "two words", "single quoted" })]
    [InlineData("a\"b c\"d", new[] { "ab cd" })]
    [InlineData("say \\\"hi\\\" \"in \\\"quotes\\\"\"", new[] { "say", "\"hi\"", "in \"quotes\"" })]
    [InlineData(@"C:\Games\Mods", new[] { @"C:\Games\Mods" })]
    [InlineData("\"\" x", new[] { "", "x" })]
    [InlineData("\"unclosed rest", new[] { "unclosed rest" })]
    [InlineData("   ", new string[0])]
    public void SplitArguments_splits_on_blanks_and_keeps_quoted_groups(string line, string[] expected) =>
        Assert.Equal(expected, RunSettings.SplitArguments(line));
}
