/*
 * Tests ProcessRunner.RunAsync through sh. The tool's exit code comes back, and lines from
 * standard output and standard error both reach the pane. Extra variables are added to the
 * inherited environment and the working folder is applied. The call returns once the tool exits,
 * even if a background child still holds its output. Cancelling throws, and a tool that cannot
 * start gives -1.
 */
using TordaTia.Sdk;
using Xunit;

namespace TordaTia.Sdk.Tests;

public class ProcessRunnerTests
{
    /// <summary>
    /// The list is locked because the two output streams may be written from different threads.
    /// </summary>
    private sealed class CollectingPane : IOutputPane
    {
        public List<string> Lines { get; } = [];
        public string Name => "test";
        public void Write(string text) { lock (Lines) Lines.Add(text); }
        public void WriteLine(string text = "") { lock (Lines) Lines.Add(text); }
        public void Clear() { lock (Lines) Lines.Clear(); }
        public void Activate() { }
    }

    [Fact]
    public async Task RunAsync_returns_the_exit_code_and_writes_both_streams()
    {
        Assert.SkipUnless(File.Exists("/bin/sh"), "needs a POSIX shell");
        var pane = new CollectingPane();

        var exit = await ProcessRunner.RunAsync("sh", ["-c", "echo hi; echo oops >&2; exit 3"], null, pane,
            TestContext.Current.CancellationToken);

        Assert.Equal(3, exit);
        // The lines are sorted because the order between the two streams is not fixed.
        Assert.Equal(["hi", "oops"], pane.Lines.Order());
    }

    [Fact]
    public async Task RunAsync_adds_the_environment_to_the_inherited_one_and_runs_in_the_folder()
    {
        Assert.SkipUnless(File.Exists("/bin/sh"), "needs a POSIX shell");
        var pane = new CollectingPane();
        var folder = Path.GetTempPath();

        var exit = await ProcessRunner.RunAsync("sh", ["-c", "echo \"$TORDATIA_TEST\"; pwd"], folder,
            new Dictionary<string, string> { ["TORDATIA_TEST"] = "set" },
            output: pane, cancellationToken: TestContext.Current.CancellationToken);

        // sh itself is found through the inherited PATH.
        Assert.Equal(0, exit);
        Assert.Equal("set", pane.Lines[0]);
        // Trailing slashes are trimmed because the temp path ends with a separator and pwd prints
        // none.
        Assert.Equal(Path.GetFullPath(folder).TrimEnd('/'), Path.GetFullPath(pane.Lines[1]).TrimEnd('/'));
    }

    [Fact]
    public async Task RunAsync_ends_when_the_tool_ends_though_a_child_it_left_holds_the_output()
    {
        Assert.SkipUnless(File.Exists("/bin/sh"), "needs a POSIX shell");
        var pane = new CollectingPane();
        var started = DateTime.UtcNow;

        // "sleep 30 &" leaves a child holding the output; the ten-second bound shows RunAsync did
        // not wait the 30 seconds for it.
        var exit = await ProcessRunner.RunAsync("sh", ["-c", "sleep 30 & echo done"], null, pane,
            TestContext.Current.CancellationToken);

        Assert.Equal(0, exit);
        Assert.Equal(["done"], pane.Lines);
        Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task Cancelling_stops_the_tool()
    {
        Assert.SkipUnless(File.Exists("/bin/sh"), "needs a POSIX shell");
        // The token cancels after 300 ms, long before "sleep 30" would end.
        using var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));
        var started = DateTime.UtcNow;

        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => ProcessRunner.RunAsync("sh", ["-c", "sleep 30"], null, output: null, cancellationToken: cancel.Token));

        Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task A_missing_tool_gives_minus_one() =>
        Assert.Equal(-1, await ProcessRunner.RunAsync("tordatia-no-such-tool", []));
}
