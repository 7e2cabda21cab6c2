using System.Text.Json;

namespace TordaTia.Plugin.Ai;

/// <summary>
/// <see href="https://opencode.ai">OpenCode</see>, which is not an agent of its own but the one you already use to reach a model: a terminal
/// program that speaks <see cref="AcpAgentKind">ACP</see> and knows every provider. Going through it gets Claude and GPT and Gemini behind one
/// program, with the subscription or key you already have, and nothing of its own for this project to keep up with.
/// </summary>
internal sealed class OpenCodeAgentKind : AcpAgentKind
{
    public override string Id => "opencode";
    public override string Name => "OpenCode";
    public override string DefaultName => "OpenCode";

    public override string Description => "OpenCode, with the model providers you've set up in it (Anthropic, OpenAI, local models…). Your messages, "
        + "what's in focus and the files it reads are sent to the provider you chose in OpenCode.";

    public override IReadOnlyList<string> ProgramNames { get; } = ["opencode"];

    public override IReadOnlyList<string> Arguments { get; } = ["acp"];

    public override string InstallHint => "Install it from opencode.ai, or with npm install -g opencode-ai.";

    // Its own tools are switched off (see ProgramEnvironment), so what it does is through ours.
    public override bool KeepsToOurTools => false;
    public override string? Caveat => "OpenCode's own tools are turned off for it, but its global settings (~/.config/opencode) are still read "
        + "and could turn them on again or add tools of their own, outside the lock's limits. So it's sent nothing while Agent Explorer is locked.";
    public override bool GivesToolsInSession => false;

    /// <summary>OpenCode signs in itself, from a window of its own.</summary>
    public override IReadOnlyList<string> SignInArguments { get; } = ["auth", "login"];

    /// <summary>
    /// OpenCode's own tools, by the names it calls them: the ones that read and change the files, run commands, fetch web pages, and call a
    /// model of their own. Listed apart from the configuration, which has to deny every one of them, so the two can't drift apart unnoticed.
    /// </summary>
    internal static readonly IReadOnlyList<string> OwnTools =
    [
        "read", "edit", "glob", "grep", "list", "bash", "task",
        "todowrite", "todoread", "skill", "lsp", "question",
        "webfetch", "websearch", "codesearch", "external_directory",
    ];

    /// <summary>
    /// These variables are set only for the launched process.
    /// </summary>
    public override IReadOnlyDictionary<string, string> ProgramEnvironment(AcpLaunch launch)
        => new Dictionary<string, string>
        {
            // The configuration, read instead of any file: its own tools off and ours connected.
            ["OPENCODE_CONFIG_CONTENT"] = Configuration(launch.Tools),
            // A `.opencode` folder brought with the project could add tools again, so it isn't read.
            ["OPENCODE_DISABLE_PROJECT_CONFIG"] = "1",
            // Claude Code's folder, which OpenCode otherwise reads, is off with the rest.
            ["OPENCODE_DISABLE_CLAUDE_CODE"] = "1",
            // Skills from other folders are off too.
            ["OPENCODE_DISABLE_EXTERNAL_SKILLS"] = "1",
            ["OPENCODE_PURE"] = "1",
        };

    /// <summary>
    /// The settings for its process: every one of its own tools denied, ours allowed, and, if there's something to connect, ours pointed to
    /// as its MCP server.
    /// </summary>
    internal static string Configuration(AgentToolServer? tools)
    {
        // The wildcard comes first, and every named tool below is denied again by its own entry,
        // so no tool's denial rests on the wildcard alone.
        var permission = new Dictionary<string, string>
        {
            ["*"] = "deny", // anything not named below, tools a project adds among them
        };

        // Assigning through the indexer means a name listed twice in OwnTools overwrites its entry
        // instead of throwing.
        foreach (var tool in OwnTools)
            permission[tool] = "deny";

        // This prefix has to match the server name "ixsavia" given under mcp below. Renaming one
        // means renaming the other.
        permission["ixsavia_*"] = "allow";

        var settings = new Dictionary<string, object?>
        {
            ["$schema"] = "https://opencode.ai/config.json",
            ["permission"] = permission,
        };

        // With no tool server, nothing is connected. The allow for the prefix then matches
        // nothing, and everything else stays denied.
        if (tools is not null)
            settings["mcp"] = new Dictionary<string, object?>
            {
                ["ixsavia"] = new
                {
                    type = "remote",
                    url = tools.Url,
                    enabled = true,
                    oauth = false,
                    headers = new Dictionary<string, string> { ["Authorization"] = tools.Authorization },
                },
            };

        // Serialized unindented, as one string, because it travels in an environment variable.
        return JsonSerializer.Serialize(settings);
    }
}
