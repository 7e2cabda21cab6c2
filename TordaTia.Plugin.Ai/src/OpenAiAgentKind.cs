using System.ClientModel;
using Avalonia.Controls;
using OpenAI;
using OpenAI.Chat;

namespace TordaTia.Plugin.Ai;

/// <summary>
/// An agent that speaks OpenAI's API: OpenAI itself, but also Mistral, DeepSeek, Groq, OpenRouter, an Azure deployment, or a model on this
/// computer in Ollama or LM Studio. They all listen in the same way, at a <c>/chat/completions</c> address, and are one kind here; which
/// one is said by its provider, and the address is all of what differs.
/// </summary>
internal sealed class OpenAiAgentKind : IBuiltInAgentKind
{
    public string Id => "openai";
    public string Name => "OpenAI-compatible API";
    public string DefaultName => "OpenAI";

    public string Description => "OpenAI, Mistral, DeepSeek, Groq, OpenRouter, Azure OpenAI, or a model on this computer in Ollama or LM Studio: any "
        + "service that speaks OpenAI's API. Your messages, what's in focus and the files it reads are sent to the service you choose; a local one "
        + "keeps them on this computer.";

    public bool NeedsApiKey => false;
    public bool TakesOptionalKey => true;

    public string OptionalKeyTip => "Needed for a hosted service; a local server (Ollama, LM Studio) usually takes none";

    public bool HasEffort => false;
    public bool TypesModel => true;

    public Control CreateSetup(AgentSetup setup) => new OpenAiSetupPanel(setup);

    /// <summary>
    /// Returns null when the setup can be used, otherwise the first thing to put right. The address
    /// is checked before the key, so a missing address is reported first.
    /// </summary>
    public string? Problem(AgentSetup setup)
    {
        var provider = OpenAiProvider.Find(setup.Provider);
        var address = provider.Address(setup.Endpoint);
        if (address == null)
            return $"Give {provider.Name}'s address.";

        // Something like "localhost:11434" can still parse as absolute, with "localhost" taken as
        // its scheme, so the scheme is checked as well as the parse.
        if (!Uri.TryCreate(address, UriKind.Absolute, out var endpoint) || (endpoint.Scheme != Uri.UriSchemeHttp && endpoint.Scheme != Uri.UriSchemeHttps))
            return $"{address} isn't an {Uri.UriSchemeHttp} or {Uri.UriSchemeHttps} address.";

        // An empty key passes when the provider doesn't need one, and Credential then sends a
        // placeholder.
        return provider.NeedsKey && string.IsNullOrEmpty(setup.Key) ? $"Enter your {provider.Name} API key." : null;
    }

    /// <summary>
    /// The models the service says it has. <c>null</c> when it doesn't list them, which is normal and not a fault: Ollama and LM Studio do,
    /// Azure deployments don't, and none of that is the plugin's to decide, so it falls back to a list of its own.
    /// </summary>
    public async Task<IReadOnlyList<AgentModel>?> LoadModelsAsync(AgentSetup setup, CancellationToken cancellationToken)
    {
        var address = OpenAiProvider.Find(setup.Provider).Address(setup.Endpoint);
        if (address == null || !Uri.TryCreate(address, UriKind.Absolute, out var endpoint))
            return null;

        try
        {
            return await ListModelsAsync(endpoint, setup.Key, null, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is ClientResultException or HttpRequestException or IOException or System.Text.Json.JsonException
            or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>One request to <c>/models</c>, whichever service is listening.</summary>
    internal static async Task<IReadOnlyList<AgentModel>?> ListModelsAsync(Uri endpoint, string? key, HttpClient? http, CancellationToken cancellationToken)
    {
        var client = new OpenAI.Models.OpenAIModelClient(Credential(key), Options(endpoint, http));
        var models = (await client.GetModelsAsync(cancellationToken).ConfigureAwait(false)).Value;

        // An empty list is treated like no list, so the caller falls back to its own. The ordering
        // ignores case, so "gpt-4o" comes before "Llama3".
        return models.Count == 0
            ? null
            : models.Select(static m => m.Id).Order(StringComparer.OrdinalIgnoreCase).Select(static id => new AgentModel(id, id)).ToList();
    }

    public IChatSession StartSession(RegisteredAgent agent, string? apiKey, WorkspaceTools tools)
    {
        var provider = OpenAiProvider.Find(agent.Provider);
        // Problem normally catches a missing address before a session starts. This stops one from
        // starting anyway.
        var address = provider.Address(agent.Endpoint) ?? throw new InvalidOperationException($"{agent.Name} has no address. Edit it to give {provider.Name}'s.");

        return new OpenAiChatSession(agent, provider, new Uri(address), apiKey, tools);
    }

    /// <summary>Nothing needs one, but the library won't take an empty one.</summary>
    internal static ApiKeyCredential Credential(string? key)
        => new(string.IsNullOrEmpty(key) ? "no-key" : key);

    internal static OpenAIClientOptions Options(Uri endpoint, HttpClient? http)
    {
        // A reply may take up to ten minutes before the request fails.
        var options = new OpenAIClientOptions { Endpoint = endpoint, NetworkTimeout = TimeSpan.FromMinutes(10) };

        // Borrowing the host's client over its Transport is the documented way to share its proxy, TLS and connection pool.
        if (http != null)
            options.Transport = new System.ClientModel.Primitives.HttpClientPipelineTransport(http);

        return options;
    }
}
