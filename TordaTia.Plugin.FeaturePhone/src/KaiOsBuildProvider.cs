using System.Diagnostics;
using System.IO.Compression;
using TordaTia.Plugin.FeaturePhone;
using TordaTia.Sdk;

namespace TordaTia.Plugin.FeaturePhone;

/// <summary>
/// Builds, checks, packages and runs a KaiOS app: on a paired KaiOS device,
/// or else in the phone preview a local server offers to the browser.
/// </summary>
internal sealed class KaiOsBuildProvider(IDeviceRegistry devices) : IBuildProvider
{
	public KaiOsBuildProvider() : this(NoDevices.Instance) { }

	public string Id { get; } = "featurephone.kaios";

	public string DisplayName { get; } = "KaiOS app";

	/// <summary>Opens an address in the default browser.</summary>
	public Action<Uri> OpenBrowser { get; init; } = uri =>
		Process.Start(new ProcessStartInfo(uri.ToString()) { UseShellExecute = true })?.Dispose();

	/// <summary>
	/// The app <paramref name="context"/> means, following the three rules every
	/// build uses: a project named directly, an open file, the folder.
	/// </summary>
	internal static KaiOsApp? Find(BuildContext context)
	{
		if (context.StartupProject != null)
		{
			// StartupProject may name a manifest file or the app's folder; a file means the folder
			// it is in.
			string folder = File.Exists(context.StartupProject) ? Path.GetDirectoryName(context.StartupProject)! : context.StartupProject;
			return KaiOsApp.Above(folder, context.WorkspaceRoot);
		}
		if (context.ActiveFile is { } file && KaiOsApp.Above(Path.GetDirectoryName(file)!, context.WorkspaceRoot) is { } app)
			return app;

		// The workspace root is read only for itself, with no walk upward.
		return context.WorkspaceRoot is { } root ? KaiOsApp.Read(root) : null;
	}

	/// <summary>
	/// A request names a project that is an app, an open file inside one, or
	/// a workspace folder that is one. Anywhere else, none.
	/// </summary>
	public int GetAffinity(BuildContext context)
	{
		// A named project outranks an open file (110), which outranks the workspace folder (50). A
		// named project that isn't an app gives 0, and no fallback is tried.
		if (context.StartupProject != null)
			return Find(context) == null ? 0 : 120;
		if (context.ActiveFile is { } file && KaiOsApp.Above(Path.GetDirectoryName(file)!, context.WorkspaceRoot) != null)
			return 110;

		return context.WorkspaceRoot != null && KaiOsApp.Read(context.WorkspaceRoot) != null ? 50 : 0;
	}

	public IBuildOutputParser CreateOutputParser(BuildContext context)
	{
		return new MsBuildOutputParser(Find(context)?.Folder);
	}

	/// <summary>The build: check the project, and package it if the check has nothing to say against it.</summary>
	public Task<int> BuildAsync(BuildContext context, IOutputPane output, CancellationToken cancellationToken)
	{
		return Task.FromResult(Find(context) is not { } app
			? Abort(output)
			: Build(app, output));
	}

	private static int Abort(IOutputPane output)
	{
		output.WriteLine("No KaiOS app (manifest.webapp, or a manifest.webmanifest with b2g_features) was found.");
		return 1;
	}

	/// <summary>
	/// The build: check the app, and package it if the check has nothing to say
	/// against it. A check that finds errors doesn't package the app.
	/// </summary>
	internal static int Build(KaiOsApp app, IOutputPane output)
	{
		output.WriteLine($"Checking {app.Name} for {app.Generations}…");
		List<BuildProblem> problems = KaiOsChecks.Check(app);
		foreach (BuildProblem problem in problems)
			output.WriteLine(WidgetChecks.Format(problem));
		// Only errors stop the package; warnings are counted and shown.
		int errors = problems.Count(p => p.Severity == BuildProblemSeverity.Error);
		int warnings = problems.Count(p => p.Severity == BuildProblemSeverity.Warning);
		output.WriteLine($"{errors} error(s), {warnings} warning(s).");
		if (errors > 0)
			return 1;

		int files = Package(app);
		output.WriteLine($"Packaged {files} file(s) into {app.Package}.");
		return 0;
	}

	/// <summary>
	/// Packages the app as the phone unpacks it: its files, at the top level of a
	/// zip, skipping the build's own output, node_modules and everything hidden.
	/// </summary>
	internal static int Package(KaiOsApp app)
	{
		// bin must exist before the zip can be created inside it.
		Directory.CreateDirectory(Path.Combine(app.Folder, KaiOsApp.OutputFolder));

		// Into a temp file first, moved over the old package once it's whole.
		string target = app.Package + ".tmp";
		// A temp file left by an earlier run that stopped midway is replaced.
		File.Delete(target);
		int files = 0;
		using (ZipArchive zip = ZipFile.Open(target, ZipArchiveMode.Create))
		{
			foreach (string file in PackagedFiles(app))
			{
				// Entry names are relative to the app folder and use '/', so the manifest lands at
				// the top of the zip.
				string entry = Path.GetRelativePath(app.Folder, file).Replace(Path.DirectorySeparatorChar, '/');
				zip.CreateEntryFromFile(file, entry, CompressionLevel.Optimal);
				files++;
			}
		}
		// The move happens after the archive has been disposed, so it replaces the old package
		// only with a finished zip.
		File.Move(target, app.Package, overwrite: true);
		return files;
	}

	private static IEnumerable<string> PackagedFiles(KaiOsApp app)
	{
		// Each folder is listed on its own so skipped folders are never descended into.
		EnumerationOptions options = new() { RecurseSubdirectories = false, IgnoreInaccessible = true };
		Stack<string> pending = new([app.Folder]);
		while (pending.Count > 0)
		{
			string folder = pending.Pop();

			// Ordinal order makes the entry order the same from run to run.
			foreach (string file in Directory.EnumerateFiles(folder, "*", options).Order(StringComparer.Ordinal))
			{
				if (!Path.GetFileName(file).StartsWith('.'))
					yield return file;
			}
			// Subfolders are pushed in descending order so the stack pops them in ascending order.
			foreach (string subfolder in Directory.EnumerateDirectories(folder, "*", options).OrderDescending(StringComparer.Ordinal))
			{
				string name = Path.GetFileName(subfolder);
				// bin is skipped only at the app's top level, so a nested bin is packaged.
				// Dot-named entries and node_modules are skipped at every depth.
				bool atTheTop = string.Equals(folder, app.Folder, StringComparison.OrdinalIgnoreCase);
				if (name.StartsWith('.') || name == "node_modules"
					|| atTheTop && name == KaiOsApp.OutputFolder)
					continue;

				pending.Push(subfolder);
			}
		}
	}

	/// <summary>
	/// Builds the app, then runs it on the paired KaiOS device if there is one,
	/// and otherwise serves it to the phone preview in the browser until stopped.
	/// </summary>
	public async Task<int> RunAsync(BuildContext context, IOutputPane output, CancellationToken cancellationToken)
	{
		if (Find(context) is not { } app)
			return Abort(output);

		if (Build(app, output) != 0)
			return 1;

		// A paired device is chosen over the browser preview.
		if (devices.TargetFor("kaios") is { } target)
			return await RunOnDeviceAsync(app, target, output, cancellationToken);

		await using WidgetServer server = WidgetServer.Start(app.Folder);
		// The launch path gets a leading slash and is escaped as a query value. Example:
		// "index.html" gives start=%2Findex.html.
		string path = app.LaunchPath.StartsWith('/') ? app.LaunchPath : "/" + app.LaunchPath;
		Uri address = new(server.PhoneAddress, "?phone=kaios&start=" + Uri.EscapeDataString(path));

		output.WriteLine($"Serving {app.Folder} at {server.Address}");
		output.WriteLine($"The phone preview: {address}");
		output.WriteLine("Keys there: the arrows and Enter are the D-pad, Escape the left soft key (SoftLeft), Delete the right one (SoftRight), Backspace the Back key. Stop (Shift+F5) ends it.");
		OpenBrowser(address);

		try
		{
			// This serves until Stop; the server is disposed by the await using once the method
			// returns.
			await Task.Delay(Timeout.Infinite, cancellationToken);
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
			output.WriteLine("Stopped serving the app.");
		}
		return 0;
	}

	/// <summary>
	/// Runs the app's package on the target's device, once the device's KaiOS
	/// generation is known to have a manifest of the app to read.
	/// </summary>
	private static async Task<int> RunOnDeviceAsync(KaiOsApp app, DeviceTarget target, IOutputPane output, CancellationToken cancellationToken)
	{
		IDeviceProvider provider = target.Provider;
		DeviceInfo device = target.Device;

		// Each generation reads its own manifest, so the app needs the one
		// the device's generation reads.
		if (Mismatch(app, device) is { } message)
		{
			output.WriteLine(message);
			return 1;
		}

		Dictionary<string, string> settings = new() { ["id"] = app.Id };

		DeviceRun run;
		try
		{
			output.WriteLine($"Running {app.Name} on {device.Name}…");
			run = await provider.RunAsync(device, new DeviceRunRequest(app.Package) { Settings = settings, Output = output }, cancellationToken);
		}
		catch (Exception e) when (e is IOException or InvalidOperationException or TimeoutException or System.Net.Sockets.SocketException or UnauthorizedAccessException)
		{
			output.WriteLine($"{app.Name} couldn't run on {device.Name}: {e.Message}");
			return 1;
		}

		try
		{
			// Cancelling ends only the wait and not the run, so the app is stopped explicitly.
			await run.Completion.WaitAsync(cancellationToken);
			output.WriteLine(app.Name + " closed.");
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
			await run.StopAsync();
			output.WriteLine($"Closed {app.Name} on {device.Name}.");
		}
		return 0;
	}

	/// <summary>
	/// Why <paramref name="app"/> cannot run on <paramref name="device"/>, if it
	/// cannot.
	/// </summary>
	internal static string? Mismatch(KaiOsApp app, DeviceInfo device)
	{
		bool kaiOs2 = KaiOsDeviceProvider.IsKaiOs2(device);
		// The device's generation decides which of the two manifests the app needs.
		if (kaiOs2 ? app.ForKaiOs2 : app.ForKaiOs3)
			return null;

		return kaiOs2
			? $"{device.Name} runs KaiOS 2.5, which reads {KaiOsApp.WebappFile}, and {app.Name} has none. Choose a KaiOS 3 target, or add a {KaiOsApp.WebappFile}."
			: $"{device.Name} runs KaiOS 3, which reads {KaiOsApp.WebmanifestFile} (with b2g_features), and {app.Name} has none. Choose a KaiOS 2.5 target, or add a {KaiOsApp.WebmanifestFile}.";
	}

	public Task<int> CleanAsync(BuildContext context, IOutputPane output, CancellationToken cancellationToken)
	{
		// Only the zip is deleted and the bin folder stays. Having nothing to clean still
		// succeeds.
		if (Find(context) is { } app && File.Exists(app.Package))
		{
			File.Delete(app.Package);
			output.WriteLine("Deleted " + app.Package + ".");
		}
		else
		{
			output.WriteLine("There's no package to clean.");
		}
		return Task.FromResult(0);
	}
}
