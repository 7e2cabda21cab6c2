namespace TordaTia.Plugin.Ai;

/// <summary>An OpenAI-compatible service an agent can talk to, with where it lives and how you pay.</summary>
/// <remarks>
/// One routine lets an agent talk to Azure, Anthropic, Google and Copilot; this is the rest of the
/// family, the services whose API is OpenAI's (<c>/chat/completions</c>, with a bearer key). Azure is
/// among them: its client is its own, but the wire is the same and the model is a deployment's name.
/// An endpoint shown here can be changed when the agent is made.
/// </remarks>
internal sealed record OpenAiProvider(string Id, string Name, string? Endpoint, bool NeedsKey, bool IsLocal, string Note)
{
    /// <summary>The services ixsavia knows the routines for.</summary>
    public static IReadOnlyList<OpenAiProvider> All { get; } = [
        new("openai", "OpenAI", "https://api.openai.com/v1", true, false, "With your OpenAI API key (platform.openai.com)."),
        new("mistral", "Mistral", "https://api.mistral.ai/v1", true, false, "With your Mistral API key (console.mistral.ai)."),
        new("deepseek", "DeepSeek", "https://api.deepseek.com/v1", true, false, "With your DeepSeek API key (platform.deepseek.com)."),
        new("groq", "Groq", "https://api.groq.com/openai/v1", true, false, "With your Groq API key (console.groq.com)."),
        new("openrouter", "OpenRouter", "https://openrouter.ai/api/v1", true, false, "With your OpenRouter API key (openrouter.ai), for the models of many providers."),
        new("azure", "Azure OpenAI", null, true, false, "With your Azure OpenAI resource's address (https://<resource>.openai.azure.com/openai/v1/) and key. The model is your deployment's name."),
        new("ollama", "Ollama", "http://localhost:11434/v1", false, true, "A model running on this computer in Ollama (ollama.com): nothing leaves it. Start Ollama first."),
        new("lmstudio", "LM Studio", "http://localhost:1234/v1", false, true, "A model running on this computer in LM Studio's server (lmstudio.ai): nothing leaves it. Start its server first."),
        new("other", "Other", null, false, false, "Any server that speaks OpenAI's Chat Completions API, at its address, with a key if it takes one."),
    ];

    /// <summary>
    /// An id that matches no entry, including null or one that differs only in case (string == is
    /// ordinal), falls back to All[0], the OpenAI entry, so a caller always gets a provider and
    /// never null. Keeping OpenAI first in All is what makes it the default; moving another entry
    /// to the front changes where unknown ids land. Ids are unique here, so FirstOrDefault never
    /// has to choose.
    /// </summary>
    public static OpenAiProvider Find(string id) => All.FirstOrDefault(p => p.Id == id) ?? All[0];

    /// <summary>The address a routine should use: what was typed, else the service's own.</summary>
    public string? Address(string given) => string.IsNullOrWhiteSpace(given) ? Endpoint : given.Trim();
}
