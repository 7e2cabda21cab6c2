namespace TordaTia.Plugin.Ai;

/// <summary>
/// One ACP agent launch: its folder and the tools it should use. Lets a later turn (one
/// with different tools or a different folder) start the agent over with the new settings instead
/// of reusing one started earlier.
/// </summary>
/// <param name="Folder">The agent's working folder (<c>""</c> when none).</param>
/// <param name="Tools">What tools the agent should use; null for a launch that only checks the sign-in.</param>
internal sealed record AcpLaunch(string Folder, AgentToolServer? Tools);
