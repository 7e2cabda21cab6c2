using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Google.GenAI;
using Google.GenAI.Types;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Ai;

/// Gemini through the Gemini API, with a key: the model has no shell and its files are read and written only through
/// the tools.
internal sealed partial class GeminiAgentKind : IBuiltInAgentKind
{
    public string Id => "gemini";

    public string Name => "Google Gemini (Gemini API)";

    public string DefaultName => "Gemini";

    public string Description => "Google's Gemini, with your Gemini API key (aistudio.google.com), free tier included. Your messages, what's in focus and the files it reads are sent to Google; on the free tier, Google may use them to improve its products.";

    public bool NeedsApiKey => true;

    public bool TypesModel => true;

    /// Asked from Gemini itself (ListModelsAsync pages through every model).
    public async Task<IReadOnlyList<AgentModel>?> LoadModelsAsync(AgentSetup setup, CancellationToken cancellationToken)
    {
        string apiKey = setup.Key;
        // With no key, no request is made.
        if (string.IsNullOrEmpty(apiKey))
            return null;

        // Only network, stream, JSON and invalid-state errors give null; cancellation and anything
        // else propagate.
        try
        {
            return await ListModelsAsync(apiKey, null, cancellationToken);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or JsonException or InvalidOperationException)
        {
            return null; // left as they are
        }
    }

    internal async Task<IReadOnlyList<AgentModel>?> ListModelsAsync(string? key, Func<HttpClient>? http, CancellationToken cancellationToken)
    {
        await using Client client = Client(key, http);
        List<AgentModel> found = new();

        await foreach (Model model in await client.Models.ListAsync(null, cancellationToken))
        {
            string? name = model.Name;
            // Unnamed models and those that can't generate content are skipped.
            if (name is null || model.SupportedActions?.Contains("generateContent") != true)
                continue;

            // Strips the resource prefix: "models/gemini-pro-latest" becomes "gemini-pro-latest".
            string id = name.StartsWith("models/", StringComparison.Ordinal) ? name["models/".Length..] : name;
            // A new model is labelled "Display Name (id)", or by its id alone when Gemini gives no
            // display name.
            if (Models.All(m => m.Id != id)) // one already known goes first the way it always has, not twice
                found.Add(new AgentModel(id, string.IsNullOrEmpty(model.DisplayName) ? id : $"{model.DisplayName} ({id})"));
        }

        // Built-in models come first, then new ones in Gemini's order; null when Gemini adds
        // nothing beyond the built-in ones.
        return found.Count == 0 ? null : Models.Concat(found).ToArray();
    }

    /// <summary>
    /// A missing key throws InvalidOperationException naming the agent instead of starting a
    /// session.
    /// </summary>
    public IChatSession StartSession(RegisteredAgent agent, string? apiKey, WorkspaceTools tools)
        => new GeminiChatSession(agent, apiKey ?? throw new InvalidOperationException($"{agent.Name} has no API key."), tools, null, null!);

    /// The client for 'key' on 'http' (or an ordinary one), sent to 'baseUrl' instead of the default address when
    /// one is given.
    internal static Client Client(string? key, Func<HttpClient>? http, string? baseUrl = null)
        => new(null, false,
               apiKey: key,
               httpOptions: baseUrl is null ? null : new() { BaseUrl = baseUrl },
               clientOptions: http is null ? null : new() { HttpClientFactory = http });

    public GeminiAgentKind()
    {
        // These come first in every loaded list and are never repeated by it.
        Models = new[]
        {
            new AgentModel("gemini-flash-latest", "Gemini Flash (latest)"),
            new AgentModel("gemini-pro-latest", "Gemini Pro (latest)"),
        };
    }
}
