namespace TordaTia.Sdk;

/// <summary>A chattable model the agent offers.</summary>
public sealed record AgentModel(string Id, string Name);
