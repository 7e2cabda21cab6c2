/*
 * Describes the GitHub Copilot agent kind to the host: fixed labels and flags, a setup panel, a
 * model list and chat sessions, all on the shared default runtime. LoadModelsAsync uses only an
 * installed runtime. It starts a client, checks sign-in, lists the models and then disposes the
 * client, returning null when anything is missing or fails. The static constructor sets
 * DefaultModel before any instance constructor puts it in Models.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using GitHub.Copilot;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Ai;

/// GitHub Copilot: an agent working locally in your workspace, the same way the Copilot CLI does, through the SDK's own
/// runtime.
internal sealed partial class CopilotAgentKind : IBuiltInAgentKind
{
    public string Id => "copilot";

    public string Name => "GitHub Copilot";

    public string DefaultName => "Copilot";

    public string Description => "GitHub Copilot, with your GitHub account's Copilot plan (Copilot Free included); each message counts towards its usage. Its runtime is downloaded from GitHub the first time. Your messages, what's in focus and the files it reads are sent to GitHub.";

    public bool NeedsApiKey => false;

    public string KeyLabel => "GitHub _token:";

    public bool TakesOptionalKey => true;

    public bool HasEffort => false;

    /// <summary>
    /// The panel reads setup.Key through a delegate, so it gets the key as it is when read, not as
    /// it was when the panel was made.
    /// </summary>
    public Control CreateSetup(AgentSetup setup)
        => new CopilotSetupPanel(CopilotRuntime.Default, () => setup.Key, setup.Ready);

    public async Task<IReadOnlyList<AgentModel>?> LoadModelsAsync(AgentSetup setup, CancellationToken cancellationToken)
    {
        string apiKey = setup.Key;

        // Only an installed runtime is used here - downloading one just to fill in this list would be a surprising
        // thing for a settings round trip to do.
        CopilotRuntime runtime = CopilotRuntime.Default;
        if (!runtime.IsInstalled)
            return null;

        try
        {
            CopilotClient client = CopilotConnection.CreateClient(runtime, apiKey);
            try
            {
                await client.StartAsync(cancellationToken);
                // A client that isn't signed in gives null rather than an empty list.
                if (!(await client.GetAuthStatusAsync(cancellationToken)).IsAuthenticated)
                    return null;

                IList<ModelInfo> models = await client.ListModelsAsync(cancellationToken);
                if (models.Count == 0)
                    return null;

                // DefaultModel, whose id is empty, always comes first. A listed model with Id "x"
                // and an empty Name is shown as "x".
                List<AgentModel> items = new() { DefaultModel };
                items.AddRange(models.Select(m => new AgentModel(m.Id, string.IsNullOrEmpty(m.Name) ? m.Id : m.Name)));
                return items;
            }
            finally
            {
                // The client is disposed on every way out, including early returns and
                // cancellation.
                await client.DisposeAsync();
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation isn't caught, so it reaches the caller.
            return null; // left as they are
        }
    }

    public IChatSession StartSession(RegisteredAgent agent, string? apiKey, WorkspaceTools tools)
        => new CopilotChatSession(agent, apiKey, tools, CopilotRuntime.Default);

    public CopilotAgentKind()
    {
        Models = new[] { DefaultModel };
    }

    static CopilotAgentKind()
    {
        // This runs before any instance constructor, so Models is never seeded with an unset
        // DefaultModel.
        DefaultModel = new AgentModel("", "Copilot's default");
    }
}
