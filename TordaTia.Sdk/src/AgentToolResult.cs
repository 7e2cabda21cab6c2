namespace TordaTia.Sdk;

/// <summary>What a tool returns to the agent: the text it reads back, and whether that text says the call failed.</summary>
public sealed record AgentToolResult(string Text, bool IsError);
