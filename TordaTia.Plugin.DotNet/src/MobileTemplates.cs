using System.Text.RegularExpressions;
using TordaTia.Sdk;

namespace TordaTia.Plugin.DotNet;

/// <summary>
/// The mobile and cross-platform templates. Android, iOS and .NET MAUI are SDK
/// templates: `dotnet new android` works with the workload alone, and the iOS head
/// builds only on macOS. Avalonia's `avalonia.xplat` is a third-party template
/// package, so it is installed first, from NuGet, into a hive of our own. It makes
/// Desktop, Android, iOS and Browser heads over shared code.
/// </summary>
internal static class MobileTemplates
{
	internal const string AvaloniaTemplates = "12.1.4"; // the Avalonia.Templates package version
	internal const string IosMinimum = "15.0"; // Avalonia 12's iOS floor

	public static IEnumerable<ProjectTemplate> All(IPluginContext context) =>
	[
		DotNetTemplates.Mobile("android", ".NET Android App", "AndroidApp", "MainActivity.cs", 0, "An Android app in C#, with one activity (needs the .NET 'android' workload)"),
		DotNetTemplates.Mobile("androidlib", ".NET Android Library", "AndroidLibrary", "Class1.cs", 10, "An Android class library in C# (needs the .NET 'android' workload)"),
		DotNetTemplates.Mobile("ios", ".NET iOS App", "IosApp", "AppDelegate.cs", 15, "An iOS app in C#, with one view controller (needs the .NET 'ios' workload; it builds and runs on macOS, with Xcode)"),
		DotNetTemplates.Mobile("maui", ".NET MAUI App", "MauiApp", "MainPage.xaml", 20, "A .NET MAUI app for Android, iOS, Mac Catalyst and Windows (needs the .NET 'maui' workload)"),
		new ProjectTemplate("dotnet.avalonia.xplat", "Avalonia Cross-Platform App", "C#/Mobile",
			(request, output, cancellationToken) => CreateAvaloniaAsync(context, request, output, cancellationToken))
		{
			Description = "An Avalonia app with Desktop, Android, iOS and Browser heads over shared views (Avalonia templates " + AvaloniaTemplates + "); the iOS head builds and runs on macOS",
			Icon = ProjectTemplateIcon.DotNet,
			Badge = "C#",
			DefaultName = "AvaloniaApp",
			Order = 30
		},
		.. KeypadTemplates.All()
	];

	/// <summary>The hive the Avalonia templates are installed into: Studio's own data
	/// directory, never the user's `dotnet new -i` store.</summary>
	private static string Hive(IPluginContext context) => Path.Combine(context.DataDirectory, "templates");

	private static async Task<ProjectTemplateResult> CreateAvaloniaAsync(IPluginContext context, ProjectTemplateRequest request, IOutputPane output, CancellationToken cancellationToken)
	{
		var hive = Hive(context);
		// The marker is named by version, so changing AvaloniaTemplates installs the new package.
		// It is written only after a successful install, so a declined or failed install asks
		// again next time.
		var marker = Path.Combine(hive, "avalonia-templates-" + AvaloniaTemplates);
		if (!File.Exists(marker))
		{
			var decision = await context.Shell.ShowMessageAsync("Avalonia Cross-Platform App",
				"This needs Avalonia's project templates (Avalonia.Templates " + AvaloniaTemplates + ", MIT), which TordaTia Studio installs from NuGet into its own template store, not yours.\n\nInstall them now?", "_Install", "Cancel");
			// Any answer other than Install makes nothing and leaves the hive untouched.
			if (decision != "Install")
			{
				output.WriteLine("Avalonia's templates weren't installed, so nothing was made.");
				return new ProjectTemplateResult(false);
			}
			Directory.CreateDirectory(hive);
			var installStatus = await ProcessRunner.RunAsync("dotnet", ["new", "install", "Avalonia.Templates::" + AvaloniaTemplates, "--debug:custom-hive", hive], hive, output, cancellationToken);
			if (installStatus != 0)
			{
				output.WriteLine("Avalonia's templates couldn't be installed; see above.");
				return new ProjectTemplateResult(false);
			}
			// Written last, so an empty marker file can only mean the install exited with 0.
			File.WriteAllText(marker, "");
		}
		var parent = request.ProjectDirectory;
		// `dotnet new` creates `name` under `--output`, which is what the wizard wants:
		// parent being the location, name the folder to be made inside it.
		var status = await ProcessRunner.RunAsync("dotnet", ["new", "avalonia.xplat", "--name", request.Name, "--output", parent, "--debug:custom-hive", hive], Path.GetDirectoryName(parent) ?? parent, output, cancellationToken);
		if (status is not 0)
		{
			output.WriteLine("dotnet new avalonia.xplat didn't finish; see above.");
			return new ProjectTemplateResult(false);
		}
		// The generated head keeps its 11.0 floor until this raises it; a project without an iOS
		// head is skipped below.
		RaiseIosMinimum(Path.Combine(parent, request.Name + ".iOS"));
		var main = Path.Combine(parent, request.Name, "Views", "MainView.axaml");
		// A missing MainView still counts as success, with nothing to open.
		return new ProjectTemplateResult(true, File.Exists(main) ? main : null);
	}

	/// <summary>
	/// Avalonia 12 gave up on iOS 11, ARMv7 and x86: `dotnet new install`ed templates
	/// pin their own floor (the xplat head says 11.0) and never see the version this
	/// SDK resolves its packages against, so raising the floor here is what makes the
	/// app actually build. Only ever raised, never lowered, and Info.plist's own
	/// copy of the number is kept in step. Internal for the test that runs it.
	/// </summary>
	internal static void RaiseIosMinimum(string head)
	{
		void Raise(string file, string pattern)
		{
			if (!File.Exists(file)) return;
			var text = File.ReadAllText(file);
			// Group 2 is the version. "11.0" becomes "15.0", and "16.0" stays. "15" stays too,
			// because Version.TryParse needs at least major.minor.
			var raised = Regex.Replace(text, pattern, match =>
				Version.TryParse(match.Groups[2].Value, out var current) && current < Version.Parse(IosMinimum)
					? match.Groups[1].Value + IosMinimum + match.Groups[3].Value
					: match.Value);
			// Files are written only when something changed, so untouched ones keep their
			// timestamps.
			if (raised != text) File.WriteAllText(file, raised);
		}
		if (!Directory.Exists(head)) return;
		foreach (var project in Directory.EnumerateFiles(head, "*.csproj"))
			Raise(project, @"(<SupportedOSPlatformVersion>)([\d.]+)(</SupportedOSPlatformVersion>)");
		Raise(Path.Combine(head, "Info.plist"), @"(<key>MinimumOSVersion</key>\s*<string>)([\d.]+)(</string>)");
	}
}
