using System.Threading.Tasks;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Ai;

/// <summary>The AI plugin: registers the Agent Explorer tool window and the commands that open it,
/// register an agent and ask about the selected code.</summary>
public sealed class AiPlugin : IPlugin
{
    /// <summary>The Copilot home directory whose leftover sessions are cleared on activation.</summary>
    internal string CopilotHome { get; init; } = CopilotConnection.Home;

    /// <summary>
    /// Whichever comes first, the tool window factory or a command, creates this one shared view.
    /// </summary>
    AgentExplorerView? _explorer;

    public void Activate(IPluginContext context)
    {
        var store = new AgentStore(context.DataDirectory);
        // This static is reset to NoAgents on deactivation so it doesn't keep this context's
        // agents.
        AgentStore.Plugins = context.Agents;

        // Leftover sessions from earlier runs are cleared in the background.
        _ = Task.Run(new CopilotSessions(CopilotHome).DeleteLeftovers);

        context.ToolWindows.Register(new ToolWindowDefinition("aiExplorer", "Agent Explorer", ToolWindowLocation.Right, () => _explorer ??= new(context, store))
        {
            Order = 30,
            Icon = "chat",
            Default = ToolWindowDefault.Open,
        });

        context.Commands.Register(new CommandDefinition("ai.registerAgent", "Register _Agent…", async () =>
        {
            context.ToolWindows.Show("aiExplorer");
            await (_explorer ??= new(context, store)).RegisterAsync();
        })
        { Menu = "Tools", Group = "ai", Order = 50, Icon = "add" });

        context.Commands.Register(new CommandDefinition("ai.ask", "Ask Agent E_xplorer", () =>
        {
            context.ToolWindows.Show("aiExplorer");
            // With a non-empty selection the question is prefilled; otherwise Ask gets an empty
            // string.
            var hasSelection = context.Documents.ActiveDocument?.Selection.Item1 is { Length: > 0 };
            (_explorer ??= new(context, store)).Ask(hasSelection ? "Explain the selected code." : "");
        })
        { Menu = "Edit", Group = "ai", Order = 90, Icon = "chat", Gesture = "Ctrl+Alt+A" });
    }

    public void Deactivate()
    {
        _explorer?.Shutdown();
        // This undoes the static assignment made in Activate.
        AgentStore.Plugins = NoAgents.Instance;
    }
}
