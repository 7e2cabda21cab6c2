using System.Diagnostics;
using TordaTia.Sdk;

namespace TordaTia.Plugin.FeaturePhone;

/// <summary>Builds the web page a Cloud Phone widget is: the source checks always, and npm <c>run build</c>
/// after them once cloudphone.json came with a package.json. Runs the widget behind a local web server
/// and cleans what its build left.</summary>
internal sealed class WidgetBuildProvider : IBuildProvider
{
	public string Id => "featurephone.cloudphone";
	public string DisplayName => "Cloud Phone widget";

	/// <summary>The widget named in the context: the startup project — a path to its file included —, else
	/// the one owning the file open, else the workspace root's own; paths outside
	/// <see cref="BuildContext.WorkspaceRoot"/> never answer, since the workspace is up to the line we ask.</summary>
	internal static Widget Find(BuildContext context)
	{
		if (context.StartupProject is { } project)
		{
			// A startup project that is a file is looked up from its folder; a folder path is used
			// as is.
			return Widget.Above(File.Exists(project) ? Path.GetDirectoryName(project) : project, context.WorkspaceRoot);
		}

		if (context.ActiveFile is { } file
			&& Widget.Above(Path.GetDirectoryName(file), context.WorkspaceRoot) is { } owner)
		{
			return owner;
		}

		// Only the root's own file counts here, not its ancestors.
		return context.WorkspaceRoot is { } root ? Widget.Read(root) : null;
	}

	public int GetAffinity(BuildContext context)
	{
		// Follows the order of Find: once a startup project is set, its widget alone decides and
		// the active file is not consulted.
		if (context.StartupProject != null)
		{
			return Find(context) != null ? 121 : 0;
		}

		if (context.ActiveFile is { } file
			&& Widget.Above(Path.GetDirectoryName(file), context.WorkspaceRoot) != null)
		{
			return 111;
		}

		return context.WorkspaceRoot != null && Widget.Read(context.WorkspaceRoot) != null ? 51 : 0;
	}

	public IBuildOutputParser CreateOutputParser(BuildContext context) =>
		new MsBuildOutputParser(Find(context)?.Folder);

	public async Task<int> BuildAsync(BuildContext context, IOutputPane output, CancellationToken cancellationToken)
	{
		if (Find(context) is not { } widget)
		{
			output.WriteLine("No Cloud Phone widget (cloudphone.json) was found.");
			return 1;
		}

		// The checks always run, npm or no: a page without a package is still checked.
		if (Check(widget, output) > 0)
		{
			// Only errors stop the build; warnings alone still let npm run.
			return 1;
		}

		return widget.HasPackage ? await NpmBuildAsync(widget, output, cancellationToken) : 0;
	}

	/// <summary>The source checks, each problem written out with a count of errors and warnings; returns the
	/// number of errors.</summary>
	private static int Check(Widget widget, IOutputPane output)
	{
		output.WriteLine($"Checking {widget.Name} for Cloud Phone…");
		List<BuildProblem> problems = WidgetChecks.Check(widget);
		foreach (BuildProblem problem in problems)
		{
			output.WriteLine(WidgetChecks.Format(problem));
		}

		int errors = problems.Count(p => p.Severity == BuildProblemSeverity.Error);
		int warnings = problems.Count(p => p.Severity == BuildProblemSeverity.Warning);
		output.WriteLine($"{errors} error(s), {warnings} warning(s).");
		return errors;
	}

	private static async Task<int> NpmBuildAsync(Widget widget, IOutputPane output, CancellationToken cancellationToken)
	{
		string npm = Tools.Find("npm");
		if (npm is null)
		{
			output.WriteLine("npm wasn't found: install Node.js (https://nodejs.org) to build this widget.");
			return 1;
		}

		// First build installs what the widget declares, run from the widget's own folder.
		if (!Directory.Exists(Path.Combine(widget.Folder, "node_modules")))
		{
			// Install runs only when node_modules is absent; a non-zero install exit code becomes
			// the build's result.
			int installed = await ProcessRunner.RunAsync(npm, ["install"], widget.Folder, output, cancellationToken);
			if (installed != 0)
			{
				return installed;
			}
		}

		return await ProcessRunner.RunAsync(npm, ["run", "build"], widget.Folder, output, cancellationToken);
	}

	/// <summary>Builds the widget when it has a package, then serves what is to be served until the run is
	/// stopped, opening the phone preview in the browser.</summary>
	public async Task<int> RunAsync(BuildContext context, IOutputPane output, CancellationToken cancellationToken)
	{
		if (Find(context) is not { } widget)
		{
			output.WriteLine("No Cloud Phone widget (cloudphone.json) was found.");
			return 1;
		}

		// Unlike BuildAsync, running skips the source checks and goes straight to npm.
		if (widget.HasPackage)
		{
			int built = await NpmBuildAsync(widget, output, cancellationToken);
			if (built != 0)
			{
				return built;
			}
		}

		string folder = widget.ServedFolder;
		if (!File.Exists(Path.Combine(folder, "index.html")))
		{
			output.WriteLine($"{folder} has no index.html to serve.");
			return 1;
		}

		// await using stops the server when the method leaves, a stop included.
		await using WidgetServer server = WidgetServer.Start(folder);
		output.WriteLine($"Serving {folder} at {server.Address}");
		output.WriteLine($"The phone preview: {server.PhoneAddress}");
		output.WriteLine("Keys there: the arrows and Enter are the D-pad, Escape the left soft key, Backspace the right one. Stop (Shift+F5) ends it.");
		OpenBrowser(server.PhoneAddress);

		try
		{
			await Task.Delay(Timeout.Infinite, cancellationToken);
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
			output.WriteLine("Stopped serving the widget.");
		}

		return 0;
	}

	/// <summary>Deletes the build output of a widget with a package; a plain widget has none.</summary>
	public Task<int> CleanAsync(BuildContext context, IOutputPane output, CancellationToken cancellationToken)
	{
		if (Find(context) is { HasPackage: true } widget && Directory.Exists(widget.ServedFolder))
		{
			// Output comes from cloudphone.json, so it can name ".", ".." or an absolute path;
			// anything not strictly inside the widget folder is left undeleted.
			if (!IsWithin(widget.ServedFolder, widget.Folder))
			{
				output.WriteLine($"{widget.ServedFolder} is not a folder inside {widget.Folder}; it was left in place.");
				return Task.FromResult(1);
			}

			Directory.Delete(widget.ServedFolder, recursive: true);
			output.WriteLine($"Deleted {widget.ServedFolder}.");
		}
		else
		{
			// Also reached when no widget is found or its output folder does not exist; both
			// return 0.
			output.WriteLine("A plain widget has nothing to clean.");
		}

		return Task.FromResult(0);
	}

	/// <summary>Whether <paramref name="folder"/> lies below <paramref name="parent"/>, the parent itself not
	/// included.</summary>
	private static bool IsWithin(string folder, string parent)
	{
		// For parent /w: /w/dist gives "dist" and passes, /w/../x gives "../x" and fails; another
		// drive gives a rooted path, caught by the last test.
		string relative = Path.GetRelativePath(Path.GetFullPath(parent), Path.GetFullPath(folder));
		return relative != "."
			&& relative != ".."
			&& !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
			&& !relative.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal)
			&& !Path.IsPathRooted(relative);
	}

	/// <summary>Opens an address in the default browser.</summary>
	public Action<Uri> OpenBrowser { get; init; } = uri =>
	{
		// UseShellExecute lets the system hand the address to the default browser; the started
		// process is not kept.
		ProcessStartInfo start = new(uri.ToString()) { UseShellExecute = true };
		Process.Start(start)?.Dispose();
	};
}
