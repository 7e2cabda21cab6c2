/*
 * With no sign-in found, one message to a copilot session yields a single Error event. The session
 * is then disposed through IAsyncDisposable.
 */
using TordaTia.Sdk;

namespace TordaTia.Plugin.Ai.Tests;

public sealed class CopilotTests
{
    [Fact]
    public async Task Copilot_says_it_is_not_signed_in()
    {
        using var project = new TempFolder();
        var agent = new RegisteredAgent { Name = "Copilot", Kind = "copilot", Model = "" };
        var session = new AgentStore(project.Path).Open(agent, new WorkspaceTools(() => project.Path), false, true);

        var events = await Chat.SendAsync(session, "Hi", project.Path);
        await ((IAsyncDisposable)session).DisposeAsync();

        Assert.StartsWith("Not signed in to GitHub Copilot", Assert.IsType<ChatEvent.Error>(Assert.Single(events)).Message);
    }
}
