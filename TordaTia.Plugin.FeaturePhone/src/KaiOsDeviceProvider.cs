/*
 * Runs KaiOS simulators as Docker containers and lists each known simulator as an emulator device,
 * whose state comes from a shared concurrent map of Running entries keyed by simulator id. A start
 * checks Docker and the image, claims an entry, runs the container, reads its published host
 * ports, starts a watcher that drops the entry when the container exits, then polls the
 * simulator's debugging endpoints until they answer; a crash while booting is retried. Running a
 * package first starts or joins its simulator, then installs and launches it through the KaiOS 2
 * webapps actor, or on KaiOS 3 through docker cp, the apps service and the launcher tab. Each run
 * returns a completion task that polls whether the app is still open and disposes the debugging
 * connection handed to it. DevicesChanged is raised whenever an entry appears, changes state or
 * goes away.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using TordaTia.Sdk;

namespace TordaTia.Plugin.FeaturePhone;

/// <summary>Starts and stops KaiOS's simulators, in Docker, and installs and runs packages on them;
/// <see cref="HostPort">HostPort</see> is how a port of a simulator it already started is found.</summary>
internal sealed class KaiOsDeviceProvider(IShell shell, IOutputService output, Docker docker, KaiOsSimulators images) : IDeviceProvider
{
  public const string Platform = "kaios";

  /// <summary>
  /// Ports are published only on this loopback address, and every connection and the screen address
  /// use it.
  /// </summary>
  private const string Host = "127.0.0.1";

  /// <summary>
  /// Container ports, each published to a host port that Docker picks; Running.Ports maps them to
  /// their host ports once the container is up.
  /// </summary>
  private const int VncPort = 6080;

  private const int RemoteDebuggingPort = 16000;

  private const int DevToolsPort = 16222;

  private const int AppsServicePort = 17000;

  /// <summary>Where a package arrives, inside a simulator container.</summary>
  internal const string DevicePackagePath = "/tmp/sideloaded_application.zip";

  private readonly IShell _shell = shell;
  private readonly IOutputService _output = output;
  private readonly Docker _docker = docker;
  private readonly KaiOsSimulators _images = images;

  /// <summary>A KaiOS 2 phone's remote debugging port.</summary>
  internal const int RemoteDebuggingContainerPort = 16000;

  /// <summary>A KaiOS 3 phone's debugging port.</summary>
  internal const int DevToolsContainerPort = 16222;

  /// <summary>A KaiOS 3 phone's apps-service port.</summary>
  internal const int AppsServiceContainerPort = 17000;

  /// <summary>
  /// Counts the first try, so a simulator that keeps crashing while booting is started at most
  /// three times; other failures are never retried.
  /// </summary>
  private const int StartAttempts = 3;

  /// <summary>
  /// One entry per simulator id from the moment a start claims it until the start fails or the
  /// container exits; TryAdd makes the claim atomic, so two concurrent starts can't both run a
  /// container.
  /// </summary>
  private readonly ConcurrentDictionary<string, Running> _running = new();

  /// <summary>Opens a simulator's screen; by default with whatever the system opens a web address with.</summary>
  public Action<Uri> OpenBrowser { get; init; } = static uri =>
  {
    // UseShellExecute hands the address to the system's default handler instead of treating it as
    // a program path.
    ProcessStartInfo start = new(uri.ToString()) { UseShellExecute = true };
    // Process.Start can return null when no new process is started, hence the null-conditional
    // dispose.
    Process.Start(start)?.Dispose();
  };

  /// <summary>The host port a running simulator's <paramref name="containerPort" /> is published on, if it is running.</summary>
  internal int? HostPort(string deviceId, int containerPort) =>
    _running.TryGetValue(deviceId, out Running? running) && running.Ports.TryGetValue(containerPort, out int port) ? port : null;

  public string Id => "kaios-simulator";
  public string Name => "KaiOS simulator (Docker)";

  /// <summary>
  /// Carries no detail; current states are read back through FindDevicesAsync.
  /// </summary>
  public event EventHandler? DevicesChanged;

  private IOutputPane Output => _output.GetPane("KaiOS Simulators");

  private void Changed() => DevicesChanged?.Invoke(this, EventArgs.Empty);

  /// <summary>
  /// False for an unknown id as well as for a KaiOS 3 simulator, since the property pattern fails
  /// on null.
  /// </summary>
  public static bool IsKaiOs2(DeviceInfo device) => KaiOsSimulators.ById(device.Id) is { IsKaiOs2: true };

  public Task<IReadOnlyList<DeviceInfo>> FindDevicesAsync(CancellationToken cancellationToken)
  {
    // Every known simulator is listed whether or not it is downloaded or running; the map only
    // decides its state.
    List<DeviceInfo> found = [.. KaiOsSimulators.All.Select(Info)];
    return Task.FromResult<IReadOnlyList<DeviceInfo>>(found);
  }

  private DeviceInfo Info(KaiOsSimulator simulator)
  {
    // Stopping takes precedence over Ready. An entry that is neither is still booting, which is
    // reported as Starting.
    DeviceState state = _running.TryGetValue(simulator.Id, out Running? running)
      ? running.Stopping ? DeviceState.Stopping
      : running.Ready ? DeviceState.Ready
      : DeviceState.Starting
      : DeviceState.Stopped;
    // For an image not yet downloaded the detail reads like "<engine> · in Docker · downloaded
    // when first started".
    return new(simulator.Id, simulator.Name, DeviceKind.Emulator, Platform)
    {
      Detail = $"{simulator.Engine} · in Docker" + (_images.IsDownloaded(simulator) ? "" : " · downloaded when first started"),
      State = state,
    };
  }

  public Task StartAsync(DeviceInfo device, CancellationToken cancellationToken) => StartAsync(device.Id, cancellationToken);

  /// <summary>
  /// Returns the entry for the id, joining an existing one rather than starting a second container.
  /// </summary>
  private async Task<Running> StartAsync(string id, CancellationToken cancellationToken)
  {
    // An existing entry is returned even while it is stopping; if its boot failed, awaiting its
    // Starting task rethrows that failure here.
    if (_running.TryGetValue(id, out Running? already))
    {
      // A second start of the same simulator waits for the first's boot instead of racing it for the same container.
      if (already.Starting is { } alreadyStarting)
      {
        await alreadyStarting.WaitAsync(cancellationToken);
      }
      return already;
    }
    // An unknown id fails before any Docker work is done.
    KaiOsSimulator simulator = KaiOsSimulators.ById(id) ?? throw new InvalidOperationException("That KaiOS simulator isn't known.");
    IOutputPane output = Output;
    output.Activate();
    // A non-null result is a message saying why Docker can't be used, and it becomes the
    // exception's message.
    if (await _docker.ProblemAsync(cancellationToken) is { } problem)
    {
      throw new InvalidOperationException(problem);
    }
    // False means the image couldn't be made ready; the details are already in the pane.
    if (!await _images.EnsureImageAsync(simulator, output, cancellationToken))
    {
      throw new InvalidOperationException($"The {simulator.Name} isn't set up; see Output › KaiOS Simulators.");
    }
    // No upper bound in the loop header: each pass either returns or throws, and attempt only
    // feeds the retry check.
    for (int attempt = 1; ; ++attempt)
    {
      // A fresh entry per attempt, so ports and flags from a crashed attempt never carry over.
      Running running = new(simulator);
      // Another caller claimed the id between the check above and here; the recursive call joins
      // that entry through the first branch.
      if (!_running.TryAdd(id, running))
      {
        return await StartAsync(id, cancellationToken);
      }
      Changed();
      // Stored on the entry before awaiting, so later callers of StartAsync can wait on this same
      // boot.
      running.Starting = RunContainerAsync(running, output, cancellationToken);
      try
      {
        await running.Starting;
        return running;
      }
      catch (Exception exception)
      {
        // Removing by key and value drops only this attempt's entry, leaving a newer entry under
        // the same id alone.
        _running.TryRemove(new(id, running));
        // Uses no cancellation token, so the container is removed even when the start was
        // cancelled.
        await _docker.RunAsync(["rm", "--force", simulator.Container], CancellationToken.None);
        Changed();
        // Only crashes are retried, and only below the limit: crashes on attempts 1 and 2 start
        // again, a crash on attempt 3 rethrows; timeouts, Docker errors and cancellation rethrow
        // at once.
        if (exception is not SimulatorCrashedException || attempt >= StartAttempts)
        {
          throw;
        }
        // After the first crash this prints "(2 of 3)".
        output.WriteLine($"The {simulator.Name} crashed while starting, as it sometimes does; starting it again ({attempt + 1} of {StartAttempts}).");
      }
    }
  }

  private async Task RunContainerAsync(Running running, IOutputPane output, CancellationToken cancellationToken)
  {
    KaiOsSimulator simulator = running.Simulator;
    // Clears any leftover container of the same name first, since docker run with --name fails
    // when the name is taken.
    await _docker.RunAsync(["rm", "--force", simulator.Container], cancellationToken);
    output.WriteLine($"Starting the {simulator.Name} (usually under a minute; a first start can take a few).");
    DockerResult started = await _docker.RunAsync(RunArguments(simulator), cancellationToken);
    if (!started.Succeeded)
    {
      throw new InvalidOperationException($"Docker didn't start the {simulator.Name}: {started.Problem}");
    }
    // All four ports must be published; one missing port fails the whole start.
    foreach (int port in new[] { VncPort, RemoteDebuggingPort, DevToolsPort, AppsServicePort })
    {
      running.Ports[port] = await _docker.HostPortAsync(simulator.Container, port, cancellationToken)
        ?? throw new InvalidOperationException($"Docker didn't publish the {simulator.Name}'s port {port}.");
    }
    // Not awaited: the watcher runs until the container exits, and starting it before the
    // readiness wait lets that wait notice a crash.
    running.Exited = WatchAsync(running, output);
    using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
    // Eight minutes, linked to the caller's token so either can end the wait.
    timeout.CancelAfter(StartTimeout);
    try
    {
      await WaitUntilReadyAsync(running, timeout.Token);
    }
    catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
    {
      // Reached only when the timeout fired rather than the caller cancelling; the message becomes
      // "… didn't get ready within 8 minutes (last: …)." followed by the last 20 log lines.
      DockerResult logs = await _docker.RunAsync(["logs", "--tail", "20", simulator.Container], CancellationToken.None);
      throw new TimeoutException($"The {simulator.Name} didn't get ready within {StartTimeout.TotalMinutes:0} minutes"
        + (running.LastProblem is { } problem ? $" (last: {problem})" : "") + $".\n{logs.Output}{logs.Errors}".TrimEnd());
    }
    // Set before Changed so the refreshed listing shows Ready, and before the screen opens.
    running.Ready = true;
    output.WriteLine($"The {simulator.Name} is ready. Its screen: {running.Screen} (it starts as a new phone, with KaiOS's first-run tutorial).");
    Changed();
    // The screen opens once per successful boot; GetActions offers it again afterwards.
    OpenBrowser(running.Screen);
  }

  /// <summary>
  /// --rm makes Docker delete the container when it stops, and the "host::port" form binds each
  /// container port to a loopback port Docker chooses, which is why HostPortAsync has to ask for
  /// them afterwards.
  /// </summary>
  internal static string[] RunArguments(KaiOsSimulator simulator) =>
    ["run", "--detach", "--rm", "--name", simulator.Container,
     "--platform", "linux/amd64",
     "--env", $"SCREEN_WIDTH={simulator.ScreenWidth}", "--env", $"SCREEN_HEIGHT={simulator.ScreenHeight}",
     "--env", "MOZ_GDB_SLEEP=0",
     "--publish", $"{Host}::{VncPort}", "--publish", $"{Host}::{RemoteDebuggingPort}",
     "--publish", $"{Host}::{DevToolsPort}", "--publish", $"{Host}::{AppsServicePort}", // The host picks the ports.
     simulator.Image];

  /// <summary>
  /// docker wait returns when the container exits; no token is passed, so the watcher lasts as long
  /// as the container.
  /// </summary>
  private async Task WatchAsync(Running running, IOutputPane output)
  {
    KaiOsSimulator simulator = running.Simulator;
    await _docker.RunAsync(["wait", simulator.Container], CancellationToken.None);
    // Conditional removal, so a newer entry for the same id survives an older container's exit.
    _running.TryRemove(new(simulator.Id, running));
    output.WriteLine($"The {simulator.Name} has stopped.");
    Changed();
  }

  /// <summary>Ready on KaiOS 2 once its webapps actor answers; on KaiOS 3 once its apps service answers and the launcher is among its tabs.</summary>
  private async Task WaitUntilReadyAsync(Running running, CancellationToken cancellationToken)
  {
    while (true)
    {
      // Checked at the top of every round; the delay at the bottom also throws on it.
      cancellationToken.ThrowIfCancellationRequested();
      // A completed watcher means the container is gone, which StartAsync treats as a crash worth
      // retrying.
      if (running.Exited is { IsCompleted: true })
      {
        DockerResult logs = await _docker.RunAsync(["logs", "--tail", "5", running.Simulator.Container], CancellationToken.None);
        throw new SimulatorCrashedException($"The {running.Simulator.Name} stopped while starting.\n{logs.Output}{logs.Errors}".TrimEnd());
      }
      try
      {
        if (running.Simulator.IsKaiOs2)
        {
          RemoteDebugging debugging = await ConnectAsync(running, RemoteDebuggingPort, cancellationToken);
          try
          {
            if (await debugging.WebappsActorAsync(cancellationToken) is { } launcherActor)
            {
              await debugging.RequestAsync(launcherActor, "getAll", cancellationToken: cancellationToken); // Answering is what it is ready for.
              // Leaving the loop still runs the finally that disposes the connection.
              break;
            }
          }
          finally { await debugging.DisposeAsync(); }
        }
        else
        {
          // KaiOS 3 needs two checks per round: the apps service must list its apps, then the
          // launcher must be among the DevTools tabs.
          AppsService apps = await AppsService.ConnectAsync(Host, running.Ports[AppsServicePort], cancellationToken);
          try { await apps.ListAsync(cancellationToken); }
          finally { await apps.DisposeAsync(); }
          RemoteDebugging debugging = await ConnectAsync(running, DevToolsPort, cancellationToken);
          try
          {
            var tabs = await debugging.TabsAsync(cancellationToken);
            if (!tabs.Any(static tab => IsLauncher(tab.Item2)))
            {
              // For example "no launcher among 3 tab(s)", which ends up in the timeout message.
              running.LastProblem = $"no launcher among {tabs.Count} tab(s)";
            }
            else
            {
              break;
            }
          }
          finally { await debugging.DisposeAsync(); }
        }
      }
      catch (Exception exception) when (exception is IOException or SocketException or JsonException or TimeoutException or InvalidOperationException)
      {
        // These failures mean "not ready yet" and the loop tries again; anything else,
        // cancellation included, ends the wait.
        running.LastProblem = exception.Message;
      }
      // At least two seconds between rounds, on top of each round's own connect and request time.
      await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
    }
  }

  /// <summary>
  /// A case-insensitive prefix match, so any page under the launcher's origin counts.
  /// </summary>
  private static bool IsLauncher(string url) => url.StartsWith("http://launcher.localhost", StringComparison.OrdinalIgnoreCase);

  private static async Task<RemoteDebugging> ConnectAsync(Running running, int port, CancellationToken cancellationToken)
  {
    using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
    // Each connection attempt gets at most eight seconds; that cap turns into TimeoutException,
    // while the caller's own cancellation propagates unchanged.
    timeout.CancelAfter(TimeSpan.FromSeconds(8));
    try
    {
      return await RemoteDebugging.ConnectAsync(Host, running.Ports[port], timeout.Token);
    }
    catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
    {
      throw new TimeoutException("The simulator's debugging server didn't answer.");
    }
  }

  public Task StopAsync(DeviceInfo device, CancellationToken cancellationToken) => StopAsync(device.Id, cancellationToken);

  private async Task StopAsync(string id, CancellationToken cancellationToken)
  {
    // Nothing to stop; an id that isn't running is not an error.
    if (!_running.TryGetValue(id, out Running? running))
    {
      return;
    }
    // The entry stays in the map until the watcher sees the container exit; Stopping only changes
    // how it is listed.
    running.Stopping = true;
    Changed();
    // Gives the simulator two seconds before Docker kills it.
    await _docker.RunAsync(["stop", "--time", "2", running.Simulator.Container], cancellationToken);
    if (running.Exited is { } exited)
    {
      // Throws TimeoutException if the container hasn't exited within twenty seconds.
      await exited.WaitAsync(TimeSpan.FromSeconds(20), cancellationToken);
    }
  }

  public async Task<DeviceRun> RunAsync(DeviceInfo device, DeviceRunRequest request, CancellationToken cancellationToken)
  {
    // Starts the simulator if needed, or waits for a boot already in progress.
    Running running = await StartAsync(device.Id, cancellationToken);
    IOutputPane output = request.Output ?? Output;
    // A missing or empty "id" setting falls back to "app".
    string id = request.Settings.TryGetValue("id", out string? read) && read.Length > 0 ? read : "app";
    byte[] package = await File.ReadAllBytesAsync(request.ProgramPath, cancellationToken);
    // KaiOS 2 sends the package bytes over the debugger; KaiOS 3 copies the file into the
    // container by path.
    return running.Simulator.IsKaiOs2 ? await RunOnKaiOs2Async(running, id, package, output, cancellationToken) : await RunOnKaiOs3Async(running, id, request.ProgramPath, output, cancellationToken);
  }

  /// <summary>The app's id on KaiOS 2: its own id plus a domain of its own.</summary>
  internal static string AppIdOnKaiOs2(string id) => id + ".ixsavia.dev";

  /// <summary>On KaiOS 2.5 the package is installed and launched through the remote debugger's webapps actor.</summary>
  private async Task<DeviceRun> RunOnKaiOs2Async(Running running, string id, byte[] package, IOutputPane output, CancellationToken cancellationToken)
  {
    // On success this connection passes to the completion task, which disposes it; on failure the
    // catch below disposes it.
    RemoteDebugging debugging = await ConnectAsync(running, RemoteDebuggingPort, cancellationToken);
    try
    {
      string webapps = await debugging.WebappsActorAsync(cancellationToken) ?? throw new InvalidOperationException("The KaiOS 2.5 simulator has no webappsActor.");
      string appId = AppIdOnKaiOs2(id), manifest = $"app://{appId}/manifest.webapp";
      // A running copy of the app is closed before the new package is installed.
      if ((await debugging.RunningAppsAsync(webapps, cancellationToken)).Contains(manifest))
      {
        await debugging.CloseAsync(webapps, manifest, cancellationToken);
      }
      // Integer division, so a 1500-byte package shows as 1 KB.
      output.WriteLine($"Installing {appId} on the {running.Simulator.Name} ({package.Length / 1024} KB)…");
      await debugging.InstallPackageAsync(webapps, appId, package, cancellationToken);
      await debugging.LaunchAsync(webapps, manifest, cancellationToken);
      output.WriteLine($"Launched {manifest}. Its screen: {running.Screen}");
      // The run lasts while the manifest is among the running apps, polled by WhileRunningAsync.
      Task completion = WhileRunningAsync(async token => (await debugging.RunningAppsAsync(webapps, token)).Contains(manifest), running, debugging);
      return new DeviceRun
      {
        Completion = completion,
        DebugPort = running.Ports[RemoteDebuggingPort],
        Location = manifest,
        StopAsync = async () =>
        {
          // Opens a session of its own, since the run's connection belongs to the completion task;
          // connection failures are ignored and the wait below still runs.
          try
          {
            RemoteDebugging session = await ConnectAsync(running, RemoteDebuggingPort, CancellationToken.None);
            try
            {
              if (await session.WebappsActorAsync(CancellationToken.None) is { } actor)
              {
                await session.CloseAsync(actor, manifest, CancellationToken.None);
              }
            }
            finally { await session.DisposeAsync(); }
          }
          catch (Exception exception) when (exception is IOException or TimeoutException or SocketException)
          {
          }
          // Throws TimeoutException if the completion task hasn't finished within ten seconds.
          await completion.WaitAsync(TimeSpan.FromSeconds(10));
        },
      };
    }
    catch
    {
      // Disposes the connection only on failure; on success it belongs to the completion task.
      await debugging.DisposeAsync();
      throw;
    }
  }

  private async Task<DeviceRun> RunOnKaiOs3Async(Running running, string id, string packagePath, IOutputPane output, CancellationToken cancellationToken)
  {
    KaiOsSimulator simulator = running.Simulator;
    RemoteDebugging debugging = await ConnectAsync(running, DevToolsPort, cancellationToken);
    // Assigned only after installing, and IsOriginOpenAsync is only called after that.
    string? origin = null;
    async Task<bool> IsOriginOpenAsync(CancellationToken token) =>
      (await debugging.TabsAsync(token)).Any(tab => tab.Item2.StartsWith(origin!, StringComparison.OrdinalIgnoreCase));
    try
    {
      // An instance of the app that is already open is closed before reinstalling.
      await CloseOnKaiOs3Async(debugging, id, cancellationToken);
      output.WriteLine($"Installing {id} on the {simulator.Name}…");
      // The package is copied to a fixed path inside the container, from which the apps service
      // installs it.
      DockerResult copied = await _docker.RunAsync(["cp", packagePath, $"{simulator.Container}:{DevicePackagePath}"], cancellationToken);
      if (!copied.Succeeded)
      {
        throw new InvalidOperationException($"The package couldn't be copied into the simulator: {copied.Problem}");
      }
      AppsService apps = await AppsService.ConnectAsync(Host, running.Ports[AppsServicePort], cancellationToken);
      string installedApp;
      try
      {
        await apps.InstallAsync(DevicePackagePath, cancellationToken);
        // Looked up after installing, since the launch address comes from the installed list
        // rather than from the id.
        installedApp = FindInstalled(await apps.ListAsync(cancellationToken), id)
          ?? throw new InvalidOperationException($"KaiOS said it installed the app, but {id} isn't among its apps.");
      }
      finally
      {
        await apps.DisposeAsync();
      }
      origin = new Uri(installedApp).GetLeftPart(UriPartial.Authority); // The app's tabs are found by its origin.
      var tabs = await debugging.TabsAsync(cancellationToken);
      var launcher = tabs.FirstOrDefault(static tab => IsLauncher(tab.Item2));
      // FirstOrDefault yields a default tuple, whose null Item1 means no launcher tab was found.
      if (launcher.Item1 is null)
      {
        throw new InvalidOperationException("KaiOS 3's launcher isn't running, so the app can't be opened.");
      }
      string launcherConsole = await debugging.ConsoleOfTabAsync(launcher.Item1, cancellationToken);
      // JsonValue serialization yields a quoted, escaped JavaScript string literal, and the
      // trailing true gives the evaluation a plain result.
      await debugging.EvaluateAsync(launcherConsole, $"window.open({JsonValue.Create(installedApp)!.ToJsonString()}, '_blank', 'kind=app,noopener=yes'); true", cancellationToken);
      // Gives the app's tab up to ten seconds to show up.
      for (int attempt = 0; attempt < 20 && !await IsOriginOpenAsync(cancellationToken); ++attempt)
      {
        // Twenty rounds of 500 ms make ten seconds; if the tab never appears the launch is still
        // reported, and the completion task ends on its first check.
        await Task.Delay(TimeSpan.FromMilliseconds(500), cancellationToken);
      }
      output.WriteLine($"Launched {installedApp}. Its screen: {running.Screen}");
      // The run lasts while any tab under the app's origin is open.
      Task completion = WhileRunningAsync(IsOriginOpenAsync, running, debugging);
      return new DeviceRun
      {
        Completion = completion,
        DebugPort = running.Ports[DevToolsPort],
        Location = installedApp,
        StopAsync = async () =>
        {
          try
          {
            // A fresh session, as on KaiOS 2; connection failures are ignored and the ten-second
            // wait still runs.
            RemoteDebugging session = await ConnectAsync(running, DevToolsPort, CancellationToken.None);
            try { await CloseOnKaiOs3Async(session, id, CancellationToken.None); }
            finally { await session.DisposeAsync(); }
          }
          catch (Exception exception) when (exception is IOException or TimeoutException or SocketException)
          {
          }
          await completion.WaitAsync(TimeSpan.FromSeconds(10));
        },
      };
    }
    catch
    {
      // Disposes the connection only on failure; on success it belongs to the completion task.
      await debugging.DisposeAsync();
      throw;
    }
  }

  /// <summary>The address of the app installed for <paramref name="id" />: the one at its own localhost origin, else the one with that id.</summary>
  internal static string? FindInstalled(IReadOnlyList<(string Id, string App, string Icon)> apps, string id) =>
    apps.FirstOrDefault(app => app.App.StartsWith($"http://{id}.localhost", StringComparison.OrdinalIgnoreCase)).App
    ?? apps.FirstOrDefault(app => string.Equals(app.Id, id, StringComparison.OrdinalIgnoreCase)).App;

  /// <summary>
  /// Closes the first tab under the app's localhost origin, if one is open.
  /// </summary>
  private static async Task CloseOnKaiOs3Async(RemoteDebugging debugging, string id, CancellationToken cancellationToken)
  {
    var tabs = await debugging.TabsAsync(cancellationToken);
    var tab = tabs.FirstOrDefault(tab => tab.Item2.StartsWith($"http://{id}.localhost", StringComparison.OrdinalIgnoreCase));
    if (tab.Item1 is null)
    {
      return; // Not open.
    }
    // The app's own tab closes itself, and the tab list is watched until it is gone.
    string script = await debugging.ConsoleOfTabAsync(tab.Item1, cancellationToken);
    // window.close runs from a timer, so the evaluation returns true before the tab goes away.
    await debugging.EvaluateAsync(script, "setTimeout(function () { window.close() }, 0); true", cancellationToken);
    // Twenty rounds of 250 ms make five seconds; after that it returns without reporting whether
    // the tab closed.
    for (int attempt = 0; attempt < 20 && (await debugging.TabsAsync(cancellationToken)).Any(open => open.Item1 == tab.Item1); ++attempt)
    {
      await Task.Delay(TimeSpan.FromMilliseconds(250), cancellationToken);
    }
  }

  /// <summary>Completes once the app being debugged is no longer running, the check fails, or the simulator has stopped; then closes
  /// <paramref name="debugging" />.</summary>
  private static async Task WhileRunningAsync(Func<CancellationToken, Task<bool>> isRunning, Running running, RemoteDebugging debugging)
  {
    // Ends when the container exits, the check answers false, or the check fails with a connection
    // error or a timeout.
    try
    {
      while (running.Exited is not { IsCompleted: true })
      {
        // One second between checks.
        await Task.Delay(TimeSpan.FromSeconds(1));
        try
        {
          using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(10));
          // Each check is capped at ten seconds; when that cap fires it surfaces as
          // OperationCanceledException and ends the run.
          if (!await isRunning(timeout.Token))
          {
            return;
          }
        }
        catch (Exception exception) when (exception is IOException or OperationCanceledException or SocketException)
        {
          return;
        }
      }
    }
    finally
    {
      // Runs on every way out, so the run's connection is always disposed here.
      await debugging.DisposeAsync();
    }
  }

  public IReadOnlyList<DeviceAction> GetActions(DeviceInfo device)
  {
    // An id that isn't a known simulator gets no actions.
    if (KaiOsSimulators.ById(device.Id) is not { } simulator)
    {
      return [];
    }
    List<DeviceAction> actions = [];
    // The screen is offered only once the simulator is ready, since its address needs the
    // published ports.
    if (_running.TryGetValue(device.Id, out Running? running) && running.Ready)
    {
      actions.Add(new("Open Screen", () => { OpenBrowser(running.Screen); return Task.CompletedTask; }, "device"));
    }
    // Offered whether the simulator is running or not; RemoveAsync stops it first.
    actions.Add(new("Remove Download…", () => RemoveAsync(simulator), "delete"));
    return actions;
  }

  /// <summary>After asking, stops the simulator and deletes its download and Docker image; the next start downloads and builds it again.</summary>
  private async Task RemoveAsync(KaiOsSimulator simulator)
  {
    // Anything but "Remove" coming back, Cancel included, leaves everything as it is.
    if (await _shell.ShowMessageAsync("Remove KaiOS Simulator", $"Remove the {simulator.Name}'s download and Docker image? Starting it again downloads and builds it again.", ["_Remove", "Cancel"]) != "Remove")
    {
      return;
    }
    // Stops first, so the image isn't removed from under a running container.
    await StopAsync(simulator.Id, CancellationToken.None);
    await _images.RemoveAsync(simulator, Output, CancellationToken.None);
    // Raised so the listing's detail shows the image as not downloaded again.
    Changed();
  }

  /// <summary>Removes every simulator container this provider started.</summary>
  public void StopAll()
  {
    // Takes a snapshot of the container names, including those still booting or stopping.
    var containers = _running.Values.Select(static running => running.Simulator.Container).ToList();
    if (containers.Count == 0)
    {
      return;
    }
    try
    {
      // Synchronous: one docker rm for every container, waiting at most fifteen seconds; a timeout
      // just returns false, and a failed task surfaces as AggregateException, which is swallowed.
      _docker.RunAsync(["rm", "--force", .. containers], CancellationToken.None).Wait(TimeSpan.FromSeconds(15));
    }
    catch (AggregateException) { }
  }

  /// <summary>
  /// Caps the readiness wait in RunContainerAsync; the timeout message shows it as "8 minutes".
  /// </summary>
  private static readonly TimeSpan StartTimeout = TimeSpan.FromMinutes(8);

  /// <summary>A simulator that stopped while starting; starting it again is worth a try.</summary>
  private sealed class SimulatorCrashedException(string message) : InvalidOperationException(message);

  /// <summary>A started simulator: its container's published ports, and whether it is ready or stopping. <see cref="Exited">Exited</see> finishes
  /// when its container does; <see cref="Starting">Starting</see> while it's still readying.</summary>
  private sealed class Running(KaiOsSimulator simulator)
  {
    public KaiOsSimulator Simulator { get; } = simulator;
    /// <summary>
    /// Keyed by container port, valued by host port; filled in RunContainerAsync before the entry
    /// is marked ready.
    /// </summary>
    public Dictionary<int, int> Ports { get; } = [];
    public Uri Screen => new($"http://{Host}:{Ports[VncPort]}/vnc_auto.html?host={Host}&port={Ports[VncPort]}");
    /// <summary>
    /// Volatile because these flags are written by the start and stop paths and read from other
    /// threads while listing.
    /// </summary>
    public volatile bool Ready;
    public volatile bool Stopping;
    /// <summary>
    /// The boot task that other StartAsync callers await; awaiting it rethrows its failure.
    /// </summary>
    public Task? Starting;
    /// <summary>
    /// The watcher task; completed means the container has exited.
    /// </summary>
    public Task? Exited;
    public volatile string? LastProblem;
  }
}
