/*
 * Checks the openai agent kind against FakeOpenAiServer in three ways: a chat that reads a project
 * file through a tool, the server's model list, and the message given when the server can't be
 * reached.
 */
using TordaTia.Sdk;

using ModelServer;

namespace TordaTia.Plugin.Ai.Tests;

public sealed class OpenAiChatTests
{
    [Fact]
    public async Task An_OpenAI_style_agent_reads_a_project_file_through_the_tools_and_answers()
    {
        using var project = new TempFolder();
        project.Write("hello.txt", "Hello from the project");
        using var server = new FakeOpenAiServer();
        var agent = new RegisteredAgent { Name = "Local", Kind = "openai", Model = "fake-model", Provider = "other", Endpoint = server.Address };
        var tools = new WorkspaceTools(() => project.Path);
        var session = new AgentStore(project.Path).Open(agent, tools, unlocked: false, ask: true);

        var events = await Chat.SendAsync(session, "What is in the file hello.txt", project.Path);

        Assert.Contains(new ChatEvent.Activity("Read hello.txt", true), events);
        Assert.Equal("The tool said: Hello from the project. You asked: What is in the file hello.txt", Chat.Text(events));
        // The second request ends with the tool's result, the file's text, as its last message.
        Assert.Equal(2, server.Requests.Count);
        Assert.Equal("Hello from the project", server.Requests[1]["messages"]!.AsArray()[^1]!["content"]!.ToString().Trim());
        // Locked, only the reading tools are offered.
        Assert.Equal(["list_files", "read_file", "search_files"], server.Requests[0]["tools"]!.AsArray().Select(t => (string?)t!["function"]!["name"]));
    }

    [Fact]
    public async Task The_models_are_listed_by_the_server()
    {
        using var server = new FakeOpenAiServer();

        // The server reports one model, which comes back with the same text in both fields.
        var models = await OpenAiAgentKind.ListModelsAsync(new Uri(server.Address), null, null, CancellationToken.None);

        Assert.Equal([new AgentModel("fake-model", "fake-model")], models!);
    }

    [Fact]
    public async Task An_unreachable_local_server_is_explained()
    {
        using var project = new TempFolder();
        string address;
        // Disposing the server straight after reading its address leaves an address that no longer
        // answers.
        using (var server = new FakeOpenAiServer()) address = server.Address;
        var agent = new RegisteredAgent { Name = "Local", Kind = "openai", Model = "m", Provider = "ollama", Endpoint = address };
        var session = new AgentStore(project.Path).Open(agent, new WorkspaceTools(() => project.Path), false, true);

        var events = await Chat.SendAsync(session, "Hi", project.Path);

        // With provider ollama, the failure arrives as one Error event naming Ollama rather than
        // as an exception.
        Assert.StartsWith("Couldn't reach Ollama at", Assert.IsType<ChatEvent.Error>(Assert.Single(events)).Message);
    }
}
