/*
 * Sends one question to a GeminiChatSession aimed at FakeGeminiServer, in a project holding
 * hello.txt. It checks that a Read activity was reported, that the text pieces join into an answer
 * quoting the file and the question, and that exactly two requests reached the server.
 */
using TordaTia.Sdk;

using ModelServer;

namespace TordaTia.Plugin.Ai.Tests;

public sealed class GeminiChatTests
{
    [Fact]
    public async Task A_Gemini_agent_reads_a_project_file_through_the_tools_and_answers()
    {
        using var project = new TempFolder();
        project.Write("hello.txt", "Hello from the project");
        using var server = new FakeGeminiServer();
        var agent = new RegisteredAgent { Name = "Gemini", Kind = "gemini", Model = "gemini-flash-latest" };
        await using var session = new GeminiChatSession(agent, "test-key", new WorkspaceTools(() => project.Path), baseUrl: server.Root);

        var events = await Chat.SendAsync(session, "What is in the file hello.txt", project.Path);

        Assert.Contains(new ChatEvent.Activity("Read hello.txt", true), events);
        Assert.Equal("The tool said: Hello from the project. You asked: What is in the file hello.txt", Chat.Text(events));
        Assert.Equal(2, server.Requests.Count);
    }
}
