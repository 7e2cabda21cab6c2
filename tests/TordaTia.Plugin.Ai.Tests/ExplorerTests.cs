/*
 * Runs the AI plugin's Agent Explorer on Avalonia's headless platform. ContextOver shows a main
 * window and answers the shell services the plugin asks for; the plugin is then activated, and the
 * content of its aiExplorer tool window is placed in that window. The first test registers an
 * agent through the dialog against FakeOpenAiServer and asks about a project file. The second has
 * the agent run a command and clicks Run on the prompt. Both tests deactivate the plugin and close
 * the window at the end.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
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
        var context = ContextOver(main, project, data);
        // Answers shown as they come, not redrawn as Markdown a few times a second.
        new AgentStore(data.Path).ShowsFormatted = false;
        var plugin = new AiPlugin { CopilotHome = data.Path };
        plugin.Activate(context);
        var view = (AgentExplorerView)context.All<ToolWindowDefinition>().Single(w => w.Id == "aiExplorer").CreateContent();
        main.Content = view;
        Assert.True(view.ShowsNoAgents);

        // The registration task is awaited only after the dialog is accepted. RunJobs runs the
        // queued UI work, so the dialog is open before it is looked for.
        var registering = view.RegisterAsync();
        Dispatcher.UIThread.RunJobs();
        var dialog = main.OwnedWindows.OfType<RegisterAgentDialog>().Single();
        var setup = Assert.IsType<OpenAiSetupPanel>(dialog.Setup);
        // Chooses the provider with id "other" by its position in OpenAiProvider.All.
        setup.ProviderBox.SelectedIndex = OpenAiProvider.All.ToList().FindIndex(p => p.Id == "other");
        setup.AddressBox.Text = server.Address;
        // Focus goes to the address box and then away to the name box.
        setup.AddressBox.Focus();
        dialog.NameBox.Focus();
        dialog.NameBox.Text = "Stand-in";
        // The address left, the models are asked for off the UI thread, and the list fills from the server's.
        for (var waited = 0; waited < 200 && dialog.ModelBox.ItemCount == 0; waited++)
            await Task.Delay(50);
        Assert.Equal(["fake-model"], dialog.ModelBox.Items.Cast<string>());
        dialog.AcceptForTest();
        await registering;

        Assert.Equal("Stand-in", Assert.IsType<RegisteredAgent>(view.AgentList.SelectedItem).Name);
        // The saved agent keeps the server's address as its endpoint.
        Assert.Equal(server.Address, Assert.Single(new AgentStore(data.Path).Load()).Endpoint);

        // After SendAsync, RunJobs flushes pending UI updates before the transcript is read.
        view.Ask("What is in the file hello.txt");
        await view.SendAsync();
        Dispatcher.UIThread.RunJobs();

        // The answer contains the file's text, so the read tool ran, and its activity line appears
        // in the transcript too.
        Assert.Contains("The tool said: Hello from the project. You asked: What is in the file hello.txt", view.TranscriptText);
        Assert.Contains("Read hello.txt", view.TranscriptText);
        plugin.Deactivate();
        main.Close();
    }

    [AvaloniaFact]
    public async Task A_command_the_agent_runs_is_asked_about_first_and_Run_runs_it()
    {
        using var project = new TempFolder();
        using var data = new TempFolder();
        using var server = new FakeOpenAiServer();
        // The agent is saved to the data folder before the plugin is activated, so no dialog is
        // needed.
        new AgentStore(data.Path) { ShowsFormatted = false }.Put(
            new RegisteredAgent { Name = "Stand-in", Kind = "openai", Model = "fake-model", Provider = "other", Endpoint = server.Address }, null, false);
        var main = new Window();
        var context = ContextOver(main, project, data);
        var ui = RiverBirch.Avalonia.AvaloniaUi.For(main);
        // From here on, each request for IShell.Ui gets the app's UI with its dialogs wrapped in
        // GivingUpDialogs.
        context.Answers["IShell.Ui"] = _ => ui with { Dialogs = new GivingUpDialogs(ui.Dialogs) };
        var plugin = new AiPlugin { CopilotHome = data.Path };
        plugin.Activate(context);
        var view = (AgentExplorerView)context.All<ToolWindowDefinition>().Single(w => w.Id == "aiExplorer").CreateContent();
        main.Content = view;
        // Run is unlocked with ask set, so the command waits for confirmation.
        view.Permissions.Unlock(AgentAbilities.Run, null, chatOnly: false, ask: true);

        view.Ask("Run: echo ran > out.txt");
        var sending = view.SendAsync();
        Window? prompt = null;
        // Polls up to 400 times at 50 ms, about 20 seconds, for a window titled Run Command.
        for (var waited = 0; waited < 400 && (prompt = main.OwnedWindows.FirstOrDefault(w => w.Title == "Run Command")) is null; waited++)
            await Task.Delay(50);
        Assert.NotNull(prompt);
        // A question asked while the answer is still coming stays in the box.
        view.Ask("And another");
        // The second send returns a completed task while the first is waiting on the prompt.
        Assert.True(view.SendAsync().IsCompleted);
        Assert.Equal("And another", view.Input.Text);
        // Raising Click on the button labelled _Run stands for the user's click.
        prompt.GetLogicalDescendants().OfType<Button>().First(b => b.Content is AccessText { Text: "_Run" })
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await sending;
        Dispatcher.UIThread.RunJobs();

        // The redirect wrote out.txt in the project folder, so the command ran there.
        Assert.Equal("ran", File.ReadAllText(Path.Combine(project.Path, "out.txt")).Trim());
        Assert.Contains("The tool said: Exit code 0.", view.TranscriptText);
        plugin.Deactivate();
        main.Close();
    }

    /// <summary>The plug-in's context as the shell hands it in, over a shown main window.</summary>
    static RecordingPluginContext ContextOver(Window main, TempFolder project, TempFolder data)
    {
        main.Show();
        var context = new RecordingPluginContext("tordatia.ai", project.Path) { DataDirectory = data.Path };
        // Kinds and documents answer with empty arrays. IShell.MainWindow answers with main, whose
        // OwnedWindows the tests search for dialogs.
        context.Answers["IAgentRegistry.Kinds"] = _ => Array.Empty<IAgentKind>();
        context.Answers["IDocumentService.Documents"] = _ => Array.Empty<IDocument>();
        context.Answers["IShell.MainWindow"] = _ => main;
        return context;
    }

    /// <summary>The app's dialogs, given up on after 20 seconds: a prompt that blocks the UI thread showing it would
    /// otherwise hang the run.</summary>
    sealed class GivingUpDialogs(RiverBirch.IDialogs dialogs) : RiverBirch.IDialogs
    {
        /// <summary>
        /// If no answer comes within 20 seconds, WaitAsync ends the task with a TimeoutException.
        /// Prompts pass straight through with no limit.
        /// </summary>
        public Task<string?> ShowMessageAsync(string title, string message, params string[] buttons)
            => dialogs.ShowMessageAsync(title, message, buttons).WaitAsync(TimeSpan.FromSeconds(20));

        public Task<string?> PromptAsync(string title, string message, string initial = "", string okLabel = "OK", bool exact = false)
            => dialogs.PromptAsync(title, message, initial, okLabel, exact);
    }
}
