using System.Text.Json.Serialization;

namespace TordaTia.Sdk;

/// <summary>
/// A registered coding agent: a name, the kind of agent, and the model it talks to.
/// <see cref="Program"/>, <see cref="Provider"/> and <see cref="Endpoint"/> are how the agent is run, and are left out
/// of the serialized form when not set.
/// </summary>
public sealed record RegisteredAgent
{
  /// <summary>The id other things refer to it by.</summary>
  public string Id { get; init; } = Guid.NewGuid().ToString("N");

  /// <summary>The name shown in the chooser.</summary>
  public required string Name { get; init; }

  /// <summary>The agent to start.</summary>
  public required string Kind { get; init; }

  /// <summary>The model your messages go to.</summary>
  public required string Model { get; init; }

  /// <summary>As much care as the agent takes, for agents that support it.</summary>
  public string Effort { get; init; } = "medium";

  /// <summary>The program to run; null when not set.</summary>
  [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  public string? Program { get; init; }

  /// <summary>The agent's provider; null when not set.</summary>
  [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  public string? Provider { get; init; }

  /// <summary>The endpoint; null when not set.</summary>
  [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  public string? Endpoint { get; init; }
}
