using System.Diagnostics;
using System.Net.Sockets;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Java;

/// <summary>
/// One Tomcat, run as a child process on a project's instance folder.  Its output goes to the output pane;
/// that it has started, and whether a context deployed, is read from that output; it is stopped through its
/// shutdown port, and killed only if it won't stop.
/// </summary>
internal sealed class TomcatServer
{
	private readonly Process _process;
	/// <summary>
	/// Continuations run asynchronously, so StartAsync's caller doesn't resume on the
	/// output-reading thread inside OnLine.
	/// </summary>
	private readonly TaskCompletionSource _started = new(TaskCreationOptions.RunContinuationsAsynchronously);
	private readonly IOutputPane _output;

	private TomcatServer(Process process, string instance, TomcatPorts ports, bool debug, IOutputPane output)
	{
		_process = process;
		_output = output;
		Instance = instance;
		Ports = ports;
		IsDebug = debug;
		// Taken at construction, so Exited is in place before any output handler or continuation
		// refers to it.
		Exited = process.WaitForExitAsync();
	}

	/// <summary>The folder this one runs out of.</summary>
	public string Instance { get; }
	/// <summary>The ports it listens on.</summary>
	public TomcatPorts Ports { get; }
	/// <summary>Whether it was started with the debugger's jdwp agent.</summary>
	public bool IsDebug { get; }
	/// <summary>Completes when the process does, whether that was when asked to or not.</summary>
	public Task Exited { get; }
	/// <summary>Whether the process is still running.</summary>
	public bool IsRunning => !Exited.IsCompleted;
	/// <summary>Whether it has logged that it finished starting.</summary>
	public bool IsStarted => _started.Task.IsCompletedSuccessfully;

	/// <summary>
	/// The java command line that starts Tomcat's Bootstrap on `instance`: its home and base folders and its
	/// logging as system properties, the JDK packages Tomcat needs opened, the debugger's agent when debugging,
	/// and bootstrap.jar and tomcat-juli.jar as the class path.
	/// </summary>
	internal static List<string> Arguments(string home, string instance, TomcatPorts ports, bool debug) =>
	[
		"-Dcatalina.home=" + home,
		"-Dcatalina.base=" + instance,
		"-Djava.io.tmpdir=" + Path.Combine(instance, "temp"),
		"-Djava.util.logging.config.file=" + Path.Combine(instance, "conf", "logging.properties"),
		"-Djava.util.logging.manager=org.apache.juli.ClassLoaderLogManager",
		"-Djdk.tls.ephemeralDHKeySize=2048",
		"-Djava.protocol.handler.pkgs=org.apache.catalina.webresources",
		"-Dstdout.encoding=UTF-8",
		"-Dstderr.encoding=UTF-8",
		"--add-opens=java.base/java.lang=ALL-UNNAMED",
		"--add-opens=java.base/java.io=ALL-UNNAMED",
		"--add-opens=java.base/java.util=ALL-UNNAMED",
		"--add-opens=java.base/java.util.concurrent=ALL-UNNAMED",
		"--add-opens=java.rmi/sun.rmi.transport=ALL-UNNAMED",
		.. debug ? new List<string> { "-agentlib:jdwp=transport=dt_socket,server=y,suspend=n,address=127.0.0.1:" + ports.Debug } : new List<string>(),
		"-classpath",
		Path.Combine(home, "bin", "bootstrap.jar") + Path.PathSeparator + Path.Combine(home, "bin", "tomcat-juli.jar"),
		"org.apache.catalina.startup.Bootstrap",
		"start"
	];

	/// <summary>
	/// Starts Tomcat on `instance` and waits for it to come up, never more than two minutes.
	/// </summary>
	public static async Task<TomcatServer> StartAsync(
		string java,
		string home,
		string instance,
		bool debug,
		IOutputPane output,
		CancellationToken cancellationToken)
	{
		// The ports are settled first: they go into server.xml and into the debugger's agent
		// address.
		var ports = TomcatInstance.Prepare(home, instance, output);

		var start = new ProcessStartInfo(java)
		{
			UseShellExecute = false,
			CreateNoWindow = true,
			RedirectStandardOutput = true,
			RedirectStandardError = true,
			StandardOutputEncoding = System.Text.Encoding.UTF8,
			StandardErrorEncoding = System.Text.Encoding.UTF8,
			WorkingDirectory = instance
		};
		foreach (var arg in Arguments(home, instance, ports, debug))
		{
			start.ArgumentList.Add(arg);
		}

		start.Environment["CATALINA_HOME"] = home;
		start.Environment["CATALINA_BASE"] = instance;

		output.WriteLine($"Starting Tomcat {TomcatInstall.VersionOf(home) ?? ""} on http://localhost:{ports.Http}/{(debug ? $", the debugger's port {ports.Debug}" : "")} ({instance})");

		var process = new Process { StartInfo = start, EnableRaisingEvents = true };
		process.Start();
		var server = new TomcatServer(process, instance, ports, debug, output);
		process.OutputDataReceived += (_, e) => server.OnLine(e.Data);
		process.ErrorDataReceived += (_, e) => server.OnLine(e.Data);
		// The handlers are attached before reading begins, so no early line is missed.
		process.BeginOutputReadLine();
		process.BeginErrorReadLine();

		// An exit before the startup line faults _started, so StartAsync fails at once instead of
		// waiting two minutes; after startup it changes nothing.
		server.Exited.ContinueWith(
			_ =>
			{
				server._started.TrySetException(
					new InvalidOperationException("Tomcat stopped while starting; see Output › Tomcat."));
				output.WriteLine("Tomcat has stopped.");
			},
			TaskScheduler.Default);

		using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
		limit.CancelAfter(TimeSpan.FromMinutes(2));
		try
		{
			await server._started.Task.WaitAsync(limit.Token);
		}
		catch
		{
			await server.StopAsync();
			throw;
		}

		return server;
	}

	private void OnLine(string? line)
	{
		// Null marks the end of the stream.
		if (line is null)
		{
			return;
		}
		_output.WriteLine(line);
		if (line.Contains("Server startup in ", StringComparison.Ordinal))
		{
			_started.TrySetResult();
		}
		// Raised on stdout's and stderr's reading threads, possibly at the same time, so deploy
		// handlers run there too.
		Logged?.Invoke(line);
	}

	private event Action<string>? Logged;

	/// <summary>
	/// Deploys a context path from the exploded directory or war the project built, and returns when Tomcat has
	/// deployed it (null) or with what it said when it couldn't.
	/// </summary>
	public async Task<string?> DeployAsync(string contextPath, string docBase, string? exploded, CancellationToken cancellationToken)
	{
		var descriptor = Path.Combine(Instance, "conf", "Catalina", "localhost", TomcatInstance.DescriptorName(contextPath));
		var done = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
		string? failure = null;
		void OnDeployLine(string line)
		{
			// A level high enough to mean the context didn't start is what names what went wrong, whatever the
			// log line that came with it went on to say.
			if (line.Contains("SEVERE", StringComparison.Ordinal) ||
				line.Contains("Context [" + contextPath.TrimEnd('/') + "] startup failed", StringComparison.Ordinal))
			{
				failure ??= line.Trim();
			}

			// The descriptor's "has finished" line settles the deploy: null when nothing severe
			// was seen before it.
			if (line.Contains(descriptor, StringComparison.OrdinalIgnoreCase) &&
				line.Contains("has finished", StringComparison.Ordinal))
			{
				done.TrySetResult(failure);
				return;
			}

			// And one that never started, naming the descriptor too.
			if (line.Contains("Error deploying deployment descriptor", StringComparison.Ordinal) &&
				line.Contains(descriptor, StringComparison.OrdinalIgnoreCase))
			{
				done.TrySetResult(line.Trim());
			}
		}

		// Subscribed before the descriptor is written, so the lines its deploy produces can't come
		// before the handler does.
		Logged += OnDeployLine;
		try
		{
			// Any other descriptor already in the folder naming the same docBase is removed first, or the
			// project's folder would come up under more than one context path.  One naming a different
			// docBase is left alone.
			foreach (var other in TomcatInstance.OtherDescriptorsFor(Path.GetDirectoryName(descriptor)!, descriptor, docBase))
			{
				File.Delete(other);
			}

			var content = TomcatInstance.ContextXml(docBase, exploded);
			if (File.Exists(descriptor) && File.ReadAllText(descriptor) == content)
			{
				// Unchanged, so only its timestamp is renewed, which is what makes Tomcat redeploy it.
				File.SetLastWriteTimeUtc(descriptor, DateTime.UtcNow);
			}
			else
			{
				await File.WriteAllTextAsync(descriptor, content, cancellationToken);
			}

			using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
			limit.CancelAfter(TimeSpan.FromMinutes(2));
			return await done.Task.WaitAsync(limit.Token);
		}
		catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
		{
			return "Tomcat didn't finish deploying it within two minutes; see Output › Tomcat.";
		}
		finally
		{
			Logged -= OnDeployLine;
		}
	}

	/// <summary>Asks Tomcat to stop through its own shutdown port, and waits for it: kills the process only if it won't.</summary>
	public async Task StopAsync()
	{
		if (!IsRunning)
		{
			return;
		}

		try
		{
			using var client = new TcpClient();
			// Five seconds to connect; WaitAsync reports going over as TimeoutException.
			await client.ConnectAsync(System.Net.IPAddress.Loopback, Ports.Shutdown).WaitAsync(TimeSpan.FromSeconds(5));
			// "SHUTDOWN" is the command a Tomcat Server accepts on its shutdown port by default.
			await client.GetStream().WriteAsync("SHUTDOWN"u8.ToArray());
		}
		catch (Exception ex) when (ex is SocketException or IOException or TimeoutException)
		{
			// It may already be going, and the kill below covers the ones that aren't.
		}

		// Thirty seconds to stop on its own, then the whole process tree is killed;
		// InvalidOperationException means it exited in between.
		if (await Task.WhenAny(Exited, Task.Delay(TimeSpan.FromSeconds(30))) != Exited)
		{
			try { _process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
			await Exited;
		}
	}
}
