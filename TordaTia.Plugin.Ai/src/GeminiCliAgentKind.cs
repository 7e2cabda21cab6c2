using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Ai;

/// Gemini's own agent CLI, through ACP: its own Google sign-in (free tier included) or a Gemini API key. It's left to
/// Agent Explorer's tools only.
internal sealed class GeminiCliAgentKind : AcpAgentKind
{
    public override string Id => "gemini-cli";

    public override string Name => "Gemini CLI";

    public override string DefaultName => "Gemini CLI";

    public override string Description => "Google's Gemini CLI, with your Google account (free tier included) or a Gemini API key. It works only through Agent Explorer's tools. Your messages, what's in focus and the files it reads are sent to Google.";

    public override IReadOnlyList<string> ProgramNames => new[] { "gemini" };

    /// <summary>
    /// The allowed MCP server name here must match mcp.allowed in Settings.
    /// </summary>
    public override IReadOnlyList<string> Arguments => new[] { "--acp", "--extensions", "none", "--allowed-mcp-server-names", "ixsavia" };

    public override string InstallHint => "It needs Node.js 20 or later; install it with npm install -g @google/gemini-cli.";

    public override string KeyVariable => "GEMINI_API_KEY";

    public override string OptionalKeyTip => "Optional: a Gemini API key, used instead of signing in with your Google account";

    public override bool KeepsToOurTools => true;

    /// <summary>
    /// An empty core list leaves the CLI none of its built-in tools, in keeping with
    /// KeepsToOurTools.
    /// </summary>
    internal static string Settings
        => JsonSerializer.Serialize(new
        {
            tools = new { core = Array.Empty<string>() },
            general = new { enablePromptCompletion = false },
            mcp = new { allowed = new[] { "ixsavia" } },
        });

    // The CLI reads its settings from a file of its own, written afresh for each launch.
    public override IReadOnlyDictionary<string, string?>? ProgramEnvironment(AcpLaunch launch)
    {
        string path = System.IO.Path.Combine(Scratch, "gemini-cli-settings.json");
        // No byte order mark, so the file begins with the JSON itself; each launch overwrites the
        // same file.
        File.WriteAllText(path, Settings, new UTF8Encoding(false));
        // The CLI is pointed at this file through its environment.
        return new Dictionary<string, string?> { ["GEMINI_CLI_SYSTEM_SETTINGS_PATH"] = path };
    }
}
