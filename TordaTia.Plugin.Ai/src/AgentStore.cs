using System.Text.Json;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Ai;

/// <summary>
/// The registered agents, kept in the plugin's data folder, and the kinds they can be: the five this plugin brings
/// and whatever other plugins register. An agent's key is never written with it: it goes to the system's secret
/// store, under the agent's id, and is read from there when a conversation opens.
/// </summary>
internal sealed class AgentStore
{
    /// <summary>The file in the data folder holding the agents and the view's choices.</summary>
    public const string FileName = "agents.json";

    private static readonly SecretStore Keys = new("tordatia-agents", "TordaTia:agent:", "TordaTia Studio agent key");

    /// <summary>The kinds this plugin brings, made once so a kind is always the same object.</summary>
    private static readonly IReadOnlyList<IAgentKind> BuiltIn =
    [
        new OpenAiAgentKind(),
        new GeminiAgentKind(),
        new CopilotAgentKind(),
        new GeminiCliAgentKind(),
        new OpenCodeAgentKind(),
    ];

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>The kinds other plugins register; none until the plugin is activated.</summary>
    public static IAgentRegistry Plugins { get; set; } = NoAgents.Instance;

    /// <summary>Every kind an agent can be: the plugin's own first, then the other plugins'.</summary>
    public static IReadOnlyList<IAgentKind> Kinds => [.. BuiltIn, .. Plugins.Kinds];

    /// <summary>The kind with this id, or null when no plugin offers it (any more).</summary>
    public static IAgentKind? Kind(string id) => Kinds.FirstOrDefault(k => k.Id == id);

    /// <summary>The plugin a kind comes from, or null for one of this plugin's own.</summary>
    public static string? Source(IAgentKind kind, IAgentRegistry? registry) =>
        BuiltIn.Contains(kind) ? null : (registry ?? Plugins).Source(kind);

    /// <summary>Whether this system has a secret store to keep keys in.</summary>
    public static bool CanKeepKeys => SecretStore.IsAvailable;

    /// <summary>The agent's kept key, or null when it has none (or there's no secret store).</summary>
    public static string? ApiKey(RegisteredAgent agent) => CanKeepKeys ? Keys.Read(agent.Id) : null;

    private readonly string _file;
    private Saved _saved;

    public AgentStore(string dataDirectory)
    {
        _file = Path.Combine(dataDirectory, FileName);
        _saved = Read();
    }

    /// <summary>Whether answers are shown as formatted Markdown; kept with the agents.</summary>
    public bool ShowsFormatted
    {
        get => _saved.ShowsFormatted;
        set { _saved = _saved with { ShowsFormatted = value }; Write(); }
    }

    /// <summary>The registered agents, read afresh from the data folder.</summary>
    public IReadOnlyList<RegisteredAgent> Load()
    {
        _saved = Read();
        return _saved.Agents;
    }

    /// <summary>
    /// Adds the agent, or replaces the one with its id. A key given is kept in the secret store; with none given,
    /// the agent keeps the key it had unless <paramref name="forgetKey"/> says it belonged to another service.
    /// False when a key was given and the secret store didn't take it (or there is none): the key is then not kept
    /// anywhere.
    /// </summary>
    public bool Put(RegisteredAgent agent, string? key, bool forgetKey)
    {
        var kept = true;
        if (key is not null)
            kept = CanKeepKeys && Keys.Save(agent.Id, key);
        else if (forgetKey && CanKeepKeys)
            Keys.Delete(agent.Id);

        var agents = Read().Agents.ToList();
        var at = agents.FindIndex(a => a.Id == agent.Id);
        if (at < 0) agents.Add(agent); else agents[at] = agent;
        _saved = _saved with { Agents = agents };
        Write();
        return kept;
    }

    /// <summary>Removes the agent and deletes its key from the secret store.</summary>
    public void Remove(RegisteredAgent agent)
    {
        if (CanKeepKeys) Keys.Delete(agent.Id);
        _saved = _saved with { Agents = [.. Read().Agents.Where(a => a.Id != agent.Id)] };
        Write();
    }

    /// <summary>
    /// Opens a conversation with the agent through its kind, with its kept key and the tools. What the tools may
    /// change is read from their permissions at each call; <paramref name="unlocked"/> and <paramref name="ask"/>
    /// are what held when the conversation opened.
    /// </summary>
    public IChatSession Open(RegisteredAgent agent, WorkspaceTools tools, bool unlocked, bool ask)
    {
        var kind = Kind(agent.Kind) ?? throw new InvalidOperationException($"{agent.Name} isn't a kind of agent this plugin knows.");
        var key = ApiKey(agent);
        return kind is IBuiltInAgentKind builtIn
            ? builtIn.StartSession(agent, key, tools)
            : kind.StartSession(agent, key ?? "", tools);
    }

    private Saved Read()
    {
        try
        {
            return File.Exists(_file) ? JsonSerializer.Deserialize<Saved>(File.ReadAllText(_file), Json) ?? new Saved() : new Saved();
        }
        catch (JsonException)
        {
            return new Saved();
        }
    }

    private void Write()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
        File.WriteAllText(_file, JsonSerializer.Serialize(_saved, Json));
    }

    /// <summary>The file's content.</summary>
    private sealed record Saved
    {
        public IReadOnlyList<RegisteredAgent> Agents { get; init; } = [];
        public bool ShowsFormatted { get; init; } = true;
    }
}
