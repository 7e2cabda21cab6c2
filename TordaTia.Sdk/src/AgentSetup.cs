namespace TordaTia.Sdk;

/// <summary>
/// What an agent control needs to set itself up: where the key comes from, how to say it is ready, and the host
/// itself, if the window it sits in offers reach beyond TordaTia (<see cref="Shell"/>).
/// </summary>
public sealed class AgentSetup(
  Func<string> key, Action ready, IShell? shell,
  string program, string? provider = null, string? endpoint = null) {
  /// <summary>The key, read fresh each time.</summary>
  public string Key => key();

  /// <summary>Tell the host this agent can run.</summary>
  public void Ready() => ready();

  /// <summary>Reach into the host, if the window it sits in offers it (<see cref="IShell"/>).</summary>
  public IShell? Shell => shell;

  /// <summary>The program to ask.</summary>
  public string Program { get; set; } = program;

  /// <summary>The key's owner, or null.</summary>
  public string? Provider { get; set; } = provider;

  /// <summary>A server's url, or null.</summary>
  public string? Endpoint { get; set; } = endpoint;
}
