using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using ModelServer;
using TordaTia.Sdk;
using TordaTia.Tests;

namespace TordaTia.Plugin.Ai.Tests;

/// <summary>The Agent Explorer as the shell gets it from the plug-in: an agent registered in its dialog, then a chat.</summary>
public sealed class ExplorerTests
{
    [AvaloniaFact]
    public async Task An_agent_registered_in_the_Agent_Explorer_answers_from_a_project_file()
    {
        using var project = new TempFolder();
        project.Write("hello.txt", "Hello from the project");
        using var data = new TempFolder();
        using var server = new FakeOpenAiServer();
        var main = new Window();
        main.Show();
        var context = new RecordingPluginContext("tordatia.ai", project.Path) { DataDirectory = data.Path };
        context.Answers["IAgentRegistry.Kinds"] = _ => Array.Empty<IAgentKind>();
        context.Answers["IDocumentService.Documents"] = _ => Array.Empty<IDocument>();
        context.Answers["IShell.MainWindow"] = _ => main;
        // Answers shown as they come, not redrawn as Markdown a few times a second.
        new AgentStore(data.Path).ShowsFormatted = false;
        var plugin = new AiPlugin { CopilotHome = data.Path };
        plugin.Activate(context);
        var view = (AgentExplorerView)context.All<ToolWindowDefinition>().Single(w => w.Id == "aiExplorer").CreateContent();
        main.Content = view;
        Assert.True(view.ShowsNoAgents);

        var registering = view.RegisterAsync();
        Dispatcher.UIThread.RunJobs();
        var dialog = main.OwnedWindows.OfType<RegisterAgentDialog>().Single();
        var setup = Assert.IsType<OpenAiSetupPanel>(dialog.Setup);
        setup.ProviderBox.SelectedIndex = OpenAiProvider.All.ToList().FindIndex(p => p.Id == "other");
        setup.AddressBox.Text = server.Address;
        setup.AddressBox.Focus();
        dialog.NameBox.Focus();
        dialog.NameBox.Text = "Stand-in";
        dialog.ModelBox.Text = "fake-model";
        dialog.AcceptForTest();
        await registering;

        Assert.Equal("Stand-in", Assert.IsType<RegisteredAgent>(view.AgentList.SelectedItem).Name);
        Assert.Equal(server.Address, Assert.Single(new AgentStore(data.Path).Load()).Endpoint);

        view.Ask("What is in the file hello.txt");
        await view.SendAsync();
        Dispatcher.UIThread.RunJobs();

        Assert.Contains("The tool said: Hello from the project. You asked: What is in the file hello.txt", view.TranscriptText);
        Assert.Contains("Read hello.txt", view.TranscriptText);
        plugin.Deactivate();
        main.Close();
    }
}
