/*
 * Drives AcpClient's request handlers with JSON built from anonymous objects, over WorkspaceTools
 * guarded by AgentPermissions and a Host with a fixed answer. The first test checks that writes
 * and terminals are refused while locked and work once unlocked. The second checks how a
 * permission request is answered from the host's choice.
 */
using System.Text.Json;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Ai.Tests;

/// <summary>What an ACP agent's requests get from the editor, under the lock.</summary>
public sealed class AcpClientTests
{
    /// <summary>
    /// Gives the same answer to every Confirm and Allow, and records the action text of each Allow.
    /// </summary>
    sealed class Host(bool allow) : ICommandHost
    {
        public List<string> Allowed { get; } = [];
        public bool Confirm(string command, string folder) => allow;
        public void Output(string line) { }
        public bool Allow(string agentAction) { Allowed.Add(agentAction); return allow; }
    }

    static JsonElement Json(object value) => JsonSerializer.SerializeToElement(value);

    [Fact]
    public async Task Files_and_commands_follow_the_lock()
    {
        using var project = new TempFolder();
        var permissions = new AgentPermissions();
        var client = new AcpClient(new WorkspaceTools(() => project.Path, permissions, commandHost: new Host(true)));
        var file = Path.Combine(project.Path, "a.txt");
        var terminal = Json(new { command = "echo", args = new[] { "hi" } });

        // While locked, both calls throw with WorkspaceTools.NotAllowed as the message.
        Assert.Equal(WorkspaceTools.NotAllowed, Assert.Throws<InvalidOperationException>(() => client.WriteTextFile(Json(new { path = file, content = "x" }))).Message);
        Assert.Equal(WorkspaceTools.NotAllowed, Assert.Throws<InvalidOperationException>(() => client.CreateTerminal(terminal)).Message);

        permissions.Unlock(AgentAbilities.Edit | AgentAbilities.Run, null, chatOnly: false, ask: true);
        client.WriteTextFile(Json(new { path = file, content = "x" }));
        Assert.Equal("x", File.ReadAllText(file));

        // The terminal id goes back in as JSON, the way an agent sends it. After exit, the output
        // is "hi" with exit code 0. Once the terminal is released, its id is no longer known.
        var id = Json(client.CreateTerminal(terminal));
        await client.WaitForTerminalExitAsync(id);
        Assert.Equal("""{"output":"hi","truncated":false,"exitStatus":{"exitCode":0,"signal":null}}""", JsonSerializer.Serialize(client.TerminalOutput(id)));
        client.ReleaseTerminal(id);
        Assert.Throws<InvalidOperationException>(() => client.TerminalOutput(id));
    }

    [Theory]
    [InlineData(true, """{"outcome":{"outcome":"selected","optionId":"yes"}}""")]
    [InlineData(false, """{"outcome":{"outcome":"selected","optionId":"no"}}""")]
    public void The_agents_own_tools_are_allowed_only_by_the_user(bool allow, string answer)
    {
        var host = new Host(allow);
        // The folder function returns null, yet the request still goes to the host.
        var client = new AcpClient(new WorkspaceTools(() => null, commandHost: host));
        var request = Json(new
        {
            toolCall = new { title = "Fetch example.com" },
            options = new[] { new { optionId = "always", kind = "allow_always" }, new { optionId = "yes", kind = "allow_once" }, new { optionId = "no", kind = "reject_once" } },
        });

        // The tool call's title is what Allow receives. A yes selects the allow_once option and a
        // no selects reject_once; allow_always is not picked.
        Assert.Equal(answer, JsonSerializer.Serialize(client.RequestPermission(request)));
        Assert.Equal(["Fetch example.com"], host.Allowed);
    }
}
