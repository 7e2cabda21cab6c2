namespace TordaTia.Plugin.Ai;

/// <summary>An ACP agent couldn't be used, with a message that says why in the user's words.</summary>
internal sealed class AcpException(string message) : Exception(message);
