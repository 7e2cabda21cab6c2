using System.Text.Json;

namespace TordaTia.Plugin.Ai;

/// <summary>
/// One of the sign-in options an agent advertises in its <c>initialize</c> response.
/// Interactive methods are driven in-process (<c>authenticate</c>)
/// and can mutate the agent's local state (e.g. persist the
/// resulting token) while a
/// terminal method needs a real terminal, so the agent's own CLI is opened for the user and
/// takes over from there.
/// </summary>
/// <param name="Id">The id to pass back to <c>authenticate</c> for an in-process method.</param>
/// <param name="Name">The short label shown to the user.</param>
/// <param name="Description">An optional one-line description.</param>
/// <param name="TerminalArguments">
/// The CLI arguments to run in a terminal, for a terminal method; <c>null</c> for an
/// in-process one.
/// </param>
/// <param name="TerminalEnvironment">Environment the terminal run needs.</param>
/// <param name="TerminalCommand">
/// An explicit CLI path/command for the terminal run, preferred over the agent's default
/// command when present (an extension's gateway-derived <c>_meta["terminal-auth"].command</c>,
/// which is an absolute path into a directory named for an agent version that is rarely the
/// same one the user has).
/// </param>
internal sealed record AcpAuthMethod(
	string Id,
	string Name,
	string? Description,
	IReadOnlyList<string>? TerminalArguments,
	IReadOnlyDictionary<string, string>? TerminalEnvironment,
	string? TerminalCommand = null)
{
	/// <summary>Whether this method is run in a terminal (the agent's own CLI).</summary>
	public bool IsTerminal => this.TerminalArguments is not null;

	/// <summary>
	/// Parses one advertised <c>authMethods</c> entry. A terminal method is recognised by the
	/// schema's draft-version type discriminator (<c>"type": "terminal"</c>) or the older
	/// <c>_meta["terminal-auth"]</c> extension; anything else is read as an in-process method.
	/// </summary>
	internal static AcpAuthMethod Read(JsonElement method)
	{
		string id = Text(method, "id") ?? "";
		IReadOnlyList<string>? terminalArgs = null;
		IReadOnlyDictionary<string, string>? terminalEnv = null;
		string? terminalCommand = null;

		if (Text(method, "type") == "terminal")
		{
			terminalArgs = Strings(method, "args");
			terminalEnv = method.TryGetProperty("env", out JsonElement envElement)
				&& envElement.ValueKind == JsonValueKind.Object
				? envElement.EnumerateObject()
					.Where(p => p.Value.ValueKind == JsonValueKind.String)
					.ToDictionary(p => p.Name, p => p.Value.GetString() ?? "")
				: null;
		}
		else
		{
			if (method.TryGetProperty("_meta", out JsonElement meta)
				&& meta.ValueKind == JsonValueKind.Object
				&& meta.TryGetProperty("terminal-auth", out JsonElement terminalAuth)
				&& terminalAuth.ValueKind == JsonValueKind.Object)
			{
				terminalArgs = Strings(terminalAuth, "args");
				terminalCommand = Text(terminalAuth, "command");
			}
		}

		return new AcpAuthMethod(
			id,
			Text(method, "name") ?? id,
			Text(method, "description"),
			terminalArgs,
			terminalEnv,
			terminalCommand);
	}

	/// <summary>An array property of string values; empty when absent/not an array.</summary>
	private static IReadOnlyList<string> Strings(JsonElement element, string name) =>
		element.TryGetProperty(name, out JsonElement array) && array.ValueKind == JsonValueKind.Array
			? [.. array.EnumerateArray().Where(v => v.ValueKind == JsonValueKind.String).Select(v => v.GetString()!)]
			: [];

	/// <summary>A string property, or <c>null</c> when absent or not a string.</summary>
	internal static string? Text(JsonElement element, string name) =>
		element.ValueKind == JsonValueKind.Object
		&& element.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String
			? v.GetString()
			: null;
}

/// <summary>
/// What an ACP agent tells the host on <c>initialize</c>: who it is and how (whether) it can
/// be authenticated.
/// </summary>
/// <param name="AgentName">
/// The advertised agent name, when it says one (<c>agentInfo.name</c>; the SDK has no typed
/// model for it, so it's read straight off the JSON-RPC initialize message the SDK already
/// captured). <c>null</c> when it doesn't.
/// </param>
/// <param name="AuthMethods">
/// The sign-in options the agent advertised (empty when it offered none).
/// </param>
/// <param name="SignedIn">
/// Whether the agent already knows who's signed in without a separate
/// <c>check_auth_status</c> probe: <c>SignedIn</c> in the agent's <c>initialize._meta</c>,
/// which is Gemini CLI's own answer to the same question and costs nothing extra to read.
/// </param>
/// <param name="TakesHttpMcp">
/// Whether the agent advertised the optional <c>mcpCapabilities.http</c> (ACP 0.4+) as an
/// extra Streamable HTTP transport for reaching an MCP server, in addition to its original
/// baseline of speaking to MCP servers over the agent's own stdin/stdout.
/// </param>
internal sealed record AcpStatus(
	string? AgentName,
	IReadOnlyList<AcpAuthMethod> AuthMethods,
	bool SignedIn = false,
	bool TakesHttpMcp = false);
