using GitHub.Copilot;

namespace TordaTia.Plugin.Ai;

/// <summary>
/// What different Copilot sessions share: the folder holding the sign-in, and how to open a client and a
/// session. One place, so the chat session and the plugin's own checks agree on how they connect.
/// </summary>
internal static class CopilotConnection
{
    /// <summary>
    /// The folder holding the sign-in. The client's base directory and the stored sessions both use
    /// it, so the chat and the plugin's checks see the same sign-in.
    /// </summary>
    public static string Home => Path.Combine(CopilotRuntime.BaseFolder, "home");

    /// <summary>
    /// An empty token is given as none rather than as an empty string. Each call makes a new
    /// client, and the caller owns and disposes it.
    /// </summary>
    public static CopilotClient CreateClient(CopilotRuntime runtime, string token)
        => new(new CopilotClientOptions
        {
            Mode = CopilotClientMode.BundledCli,
            BaseDirectory = Home,
            Connection = RuntimeConnection.ForStdio(runtime.Executable),
            GitHubToken = string.IsNullOrEmpty(token) ? null : token,
        });

    /// <summary>
    /// A session stripped to nothing of the Copilot CLI's own: no tools, skills, settings, instructions or
    /// memory files, no permission prompts and nothing written down. What the editor keeps in the session,
    /// offers it the tools it allows, and disables the rest.
    /// </summary>
    public static SessionConfig EmptySession(string workingDirectory) => new()
    {
        ClientName = "Ixsavia Agent Explorer",
        WorkingDirectory = workingDirectory,
        AvailableTools = [],
        SkipCustomInstructions = true,
        EnableConfigDiscovery = false,
        EnableSkills = false,
        EnableFileHooks = false,
        EnableHostGitOperations = false,
        EnableFileChangeTracking = false,
        EnableSessionStore = false,
        SkipEmbeddingRetrieval = true,
        OnPermissionRequest = (_, _) => Task.FromResult(GitHub.Copilot.Rpc.PermissionDecision.Reject("Only Agent Explorer's own tools may be used.")),
    };
}
