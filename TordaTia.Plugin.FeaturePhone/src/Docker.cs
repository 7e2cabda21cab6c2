using System.Diagnostics;
using System.Text;

namespace TordaTia.Plugin.FeaturePhone;

/// <summary>What a <c>docker</c> command did: whether it succeeded, why not, and what it printed.</summary>
internal sealed record DockerResult(bool Succeeded, string Problem, string Output, string Errors);

/// <summary>The <c>docker</c> client on the PATH, run to its end with what it prints kept.</summary>
internal sealed class Docker
{
  private const string NotInstalled = "Docker isn't installed: KaiOS's simulators run in Docker. Install Docker Engine (https://docs.docker.com/engine/install/) and start it.";

  /// <summary>Why Docker can't run containers here (no client, or no engine answering it), or null when it can.</summary>
  public async Task<string?> ProblemAsync(CancellationToken cancellationToken)
  {
    DockerResult version = await RunAsync(["version", "--format", "{{.Server.Version}}"], cancellationToken);
    if (version.Succeeded)
    {
      return null;
    }
    return Tools.Find("docker") is null ? NotInstalled : $"Docker's engine isn't running, so KaiOS's simulators can't start: {version.Problem}";
  }

  /// <summary>Runs docker with <paramref name="arguments" />; cancelling ends the client.</summary>
  public async Task<DockerResult> RunAsync(string[] arguments, CancellationToken cancellationToken)
  {
    if (Tools.Find("docker") is not { } docker)
    {
      return new(false, NotInstalled, "", "");
    }
    ProcessStartInfo start = new(docker)
    {
      UseShellExecute = false,
      RedirectStandardOutput = true,
      RedirectStandardError = true,
      StandardOutputEncoding = Encoding.UTF8,
      StandardErrorEncoding = Encoding.UTF8,
      CreateNoWindow = true,
    };
    foreach (string argument in arguments)
    {
      start.ArgumentList.Add(argument);
    }
    using Process process = new() { StartInfo = start };
    try
    {
      process.Start();
    }
    catch (System.ComponentModel.Win32Exception exception)
    {
      return new(false, $"docker couldn't be started: {exception.Message}", "", "");
    }
    Task<string> output = process.StandardOutput.ReadToEndAsync(CancellationToken.None);
    Task<string> errors = process.StandardError.ReadToEndAsync(CancellationToken.None);
    try
    {
      await process.WaitForExitAsync(cancellationToken);
    }
    catch (OperationCanceledException)
    {
      try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
      throw;
    }
    string outputText = await output, errorText = await errors;
    // The problem is docker's own last words on stderr, else its exit code.
    string problem = process.ExitCode == 0 ? ""
      : errorText.Trim() is { Length: > 0 } said ? said : $"docker {arguments.FirstOrDefault()} exited with code {process.ExitCode}.";
    return new(process.ExitCode == 0, problem, outputText, errorText);
  }

  /// <summary>The host port a container's <paramref name="containerPort" /> is published on, or null.</summary>
  public async Task<int?> HostPortAsync(string container, int containerPort, CancellationToken cancellationToken)
  {
    // docker port prints one "address:port" line per binding, as "127.0.0.1:49153".
    DockerResult result = await RunAsync(["port", container, $"{containerPort}/tcp"], cancellationToken);
    if (!result.Succeeded)
    {
      return null;
    }
    foreach (string line in result.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
    {
      if (int.TryParse(line[(line.LastIndexOf(':') + 1)..], out int port))
      {
        return port;
      }
    }
    return null;
  }
}
