namespace TordaTia.Sdk;

/// <summary>
/// One thing an agent reported while answering: streamed text, what it is doing, or a failure.
/// </summary>
public abstract record ChatEvent
{
  /// <summary>Text to append to the reply as it streams in.</summary>
  public sealed record Text(string Delta) : ChatEvent;

  /// <summary>A line of activity, shown while the agent works.</summary>
  public sealed record Activity(string Description, bool Step = true) : ChatEvent;

  /// <summary>The request failed.</summary>
  public sealed record Error(string Message) : ChatEvent;
}
