/*
 * Runs the plug-in's ACP agent support end to end against the acp-agent.py script copied out of
 * the test output, and also parses advertised sign-in methods from JSON. The constructor points
 * XDG_DATA_HOME at a temporary folder, and each AgentStore is built on that folder too. Dispose
 * puts the earlier value back and deletes the folder. Agent() copies the script into that folder
 * without overwriting, so each test can call it only once.
 */
using TordaTia.Sdk;

namespace TordaTia.Plugin.Ai.Tests;

public sealed class AcpTests : IDisposable
{
    readonly TempFolder _home = new();
    /// <summary>
    /// Read while the fields are initialised, before the constructor body changes the variable, so
    /// Dispose can restore the caller's value; a null here makes Dispose remove the variable again.
    /// </summary>
    readonly string? _dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public AcpTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", _home.Path);

    /// <summary>The stand-in agent program, runnable, or a skip when there's no python3 to run it.</summary>
    string Agent()
    {
        // Checks each PATH entry for a file named python3; when none has one, the test is reported
        // as skipped rather than failed.
        Assert.SkipUnless((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator).Any(d => File.Exists(Path.Combine(d, "python3"))),
            "The stand-in ACP agent needs python3.");
        var program = Path.Combine(_home.Path, "fake-acp-agent");
        // File.Copy without overwrite throws if the file is already there, which is why Agent()
        // runs once per test instance and home folder.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "acp-agent.py"), program);
        // Read, write and execute for the user only, so the copied script can be started directly
        // as the agent's Program.
        File.SetUnixFileMode(program, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return program;
    }

    [Fact]
    public async Task An_ACP_agent_reads_the_project_through_the_client_and_the_tool_server()
    {
        using var project = new TempFolder();
        project.Write("hello.txt", "Hello over ACP");
        var agent = new RegisteredAgent { Name = "Gemini CLI", Kind = "gemini-cli", Model = "", Program = Agent() };
        var session = new AgentStore(_home.Path).Open(agent, new WorkspaceTools(() => project.Path), false, true);
        try
        {
            var events = await Chat.SendAsync(session, "Read hello.txt", project.Path);

            // The same file text arrives twice, once through the client's fs calls and once
            // through the ixsavia tool server, so both routes must work in one answer.
            Assert.Equal("Through fs: Hello over ACP Through ixsavia: Hello over ACP", Chat.Text(events));
            Assert.Contains(new ChatEvent.Activity("Read hello.txt", true), events);
        }
        finally
        {
            await ((IAsyncDisposable)session).DisposeAsync();
        }

        // A first message stopped while the agent starts leaves nothing half started: the next one gets its tools.
        var stopped = new AgentStore(_home.Path).Open(agent, new WorkspaceTools(() => project.Path), false, true);
        try
        {
            // The token is created already cancelled, so SendAsync must give up at once;
            // ThrowsAnyAsync also accepts derived types such as TaskCanceledException.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => stopped.SendAsync("Read hello.txt",
                new ChatContext { ProjectRoot = project.Path }, _ => { }, new CancellationToken(true)));
            Assert.Equal("Through fs: Hello over ACP Through ixsavia: Hello over ACP", Chat.Text(await Chat.SendAsync(stopped, "Read hello.txt", project.Path)));
        }
        finally
        {
            await ((IAsyncDisposable)stopped).DisposeAsync();
        }
    }

    [Fact]
    public async Task The_setup_check_reads_who_the_agent_is_and_its_sign_in()
    {
        var kind = (AcpAgentKind)AgentStore.Kind("opencode")!;

        var status = await kind.CheckAsync(Agent(), null, CancellationToken.None);

        // AuthMethods is set to the same empty value on the compared copy, so the record
        // comparison covers the other fields; the real list is then checked on its own.
        Assert.Equal(new AcpStatus("Fake ACP agent", [], SignedIn: true, TakesHttpMcp: true), status with { AuthMethods = [] });
        Assert.Empty(status.AuthMethods);
    }

    [Fact]
    public async Task A_missing_program_is_said_in_the_answer()
    {
        using var project = new TempFolder();
        var agent = new RegisteredAgent { Name = "OpenCode", Kind = "opencode", Model = "", Program = Path.Combine(project.Path, "gone") };
        var session = new AgentStore(_home.Path).Open(agent, new WorkspaceTools(() => project.Path), false, true);

        var events = await Chat.SendAsync(session, "Hi", project.Path);

        // The message starts with the full program path. Path.GetFileName keeps the text after the
        // last separator, e.g. "/tmp/x/gone isn't there any more…" becomes "gone isn't there any
        // more…", provided the rest of the message has no separator.
        Assert.StartsWith("gone isn't there any more", Path.GetFileName(Assert.IsType<ChatEvent.Error>(Assert.Single(events)).Message));
    }

    [Fact]
    public void An_advertised_sign_in_is_read_as_terminal_or_in_process()
    {
        using var json = System.Text.Json.JsonDocument.Parse("""
            [{"id":"login","name":"Log in","type":"terminal","args":["auth","login"],"env":{"A":"1"}},
             {"id":"oauth","name":"Google","_meta":{"terminal-auth":{"command":"/opt/gemini","args":["--login"]}}},
             {"id":"key","name":"API key","description":"Use GEMINI_API_KEY"}]
            """);
        // Each array element is read on its own by AcpAuthMethod.Read, in order, so methods[i]
        // matches the i-th JSON object.
        var methods = json.RootElement.EnumerateArray().Select(AcpAuthMethod.Read).ToList();

        Assert.True(methods[0].IsTerminal);
        Assert.Equal(["auth", "login"], methods[0].TerminalArguments!);
        Assert.Equal("1", methods[0].TerminalEnvironment!["A"]);
        // The second method has no "type"; its command comes from _meta's terminal-auth entry.
        Assert.Equal("/opt/gemini", methods[1].TerminalCommand);
        // The third method has neither a terminal type nor terminal-auth metadata.
        Assert.False(methods[2].IsTerminal);
    }

    /// <summary>
    /// Restores XDG_DATA_HOME before deleting the folder, so later code never sees a path that no
    /// longer exists.
    /// </summary>
    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
        _home.Dispose();
    }
}
