/*
 * Finds the open folder's Android app module, asks which release variant to sign and for the
 * keystore details, and runs Gradle's assemble or bundle task for that variant. The signing values
 * reach the build as ORG_GRADLE_PROJECT_ environment variables, which Gradle turns into project
 * properties. App must find the root and module before anything else runs. After a successful
 * build, the newest .apk or .aab is reported and its folder opened. Keytool finds the JDK tool
 * that both keystore-creation paths use.
 */
using System.Diagnostics;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Java;

/// <summary>Build ▸ Generate Signed Bundle / APK: a keystore to create or load and the variant, then Gradle signs it.</summary>
internal sealed class AndroidSigning(IPluginContext context, GradleBuildProvider gradle, GradleProjectSystem projects)
{
	private IOutputPane Output => context.Output.GetPane("Java");

	/// <summary>
	/// The root module is checked before the other modules, and the first one whose Android model
	/// is an app wins; there is no result without an open folder that is a Gradle build root.
	/// </summary>
	internal (string Root, GradleModule Module)? App()
	{
		var root = context.Workspace.RootPath;
		if (root is null || !GradleBuild.IsBuildRoot(root)) return null;
		var (_, module, gradleModules) = projects.Read(root);
		var app = new[] { module }.Concat(gradleModules).FirstOrDefault(m => m.Android is { IsApp: true });
		return app is null ? null : (root, app);
	}

	/// <summary>Creates a keystore with the JDK's keytool.</summary>
	public Task CreateKeystoreAsync() => AndroidKeystore.CreateAsync(context, Keytool(), Output);

	/// <summary>Asks for a keystore and the variant, and runs the build Gradle signs.</summary>
	public async Task SignedBuildAsync()
	{
		if (App() is not var (root, module))
		{
			await context.Shell.ShowMessageAsync("Generate Signed Bundle / APK", "The open folder has no Android app.", ["OK"]);
			return;
		}
		// This matches "release" and any flavour's variant such as "freeRelease"; with none found,
		// "release" is still tried, and a single match is used without asking.
		var releases = module.Android!.Variants.Where(v => v == "release" || v.EndsWith("Release", StringComparison.Ordinal)).ToList();
		var variant = releases.FirstOrDefault() ?? "release";
		// If the choice is dismissed, the result is null and the first release variant stays.
		if (releases.Count > 1 && await context.Shell.ChooseAsync("Variant to sign", [.. releases.Select(r => new ChoiceItem(r, module.Name))]) is { } index)
			variant = releases[index];
		var form = AndroidKeystore.SigningForm(context, owner => AndroidKeystore.CreateAsync(context, Keytool(), Output, owner));
		if (!await form.ShowAsync()) return;
		// The form's values are stored before the build, so they are kept even if the build fails.
		AndroidKeystore.Remember(context.Settings, form);
		var output = Output;
		output.Activate();
		if (await gradle.EnsureGradleAsync(root, output, CancellationToken.None) is not { } gradleWrapper) return;
		// The root module ":" gives "assembleRelease"; a module ":app" signing a bundle of
		// freeRelease gives ":app:bundleFreeRelease".
		var task = (module.Path == ":" ? "" : module.Path + ":") + (form.Bundle ? "bundle" : "assemble") + AndroidModule.Capitalize(variant);
		// The SDK environment is copied so the signing keys can be added to it; a null result
		// becomes an empty dictionary.
		var environment = new Dictionary<string, string>(AndroidGradleProvider.SdkEnvironment(root, null, module.Android.CompileSdk, null) ?? new Dictionary<string, string>());
		foreach (var (key, value) in SigningProperties(form.Keystore, form.StorePassword, form.Alias, form.KeyPassword)) environment[key] = value;
		output.WriteLine($"Building {module.Name} ({variant}) signed with {form.Alias} from {form.Keystore}");
		if (await ProcessRunner.RunAsync(gradleWrapper, ["--console=plain", task], root, environment, output, CancellationToken.None) != 0)
		{
			context.Shell.SetStatus("The signed build failed; see Output › Java");
			return;
		}
		var folder = Path.Combine(module.Directory, "build", "outputs", form.Bundle ? "bundle" : "apk");
		// The newest file by write time is taken, searched recursively, so older outputs left in
		// the folder do not win.
		var artifact = Directory.Exists(folder)
			? Directory.EnumerateFiles(folder, form.Bundle ? "*.aab" : "*.apk", SearchOption.AllDirectories).OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault()
			: null;
		output.WriteLine(artifact is null ? "The build finished, but no output was found." : "Signed: " + artifact);
		if (artifact is not null) Reveal(Path.GetDirectoryName(artifact)!);
	}

	/// <summary>The properties Gradle injects into the modules' signing configs; without a key password, the store password stands in.</summary>
	internal static Dictionary<string, string> SigningProperties(string keystore, string storePassword, string alias, string keyPassword) => new()
	{
		["ORG_GRADLE_PROJECT_android.injected.signing.store.file"] = keystore,
		["ORG_GRADLE_PROJECT_android.injected.signing.store.password"] = storePassword,
		["ORG_GRADLE_PROJECT_android.injected.signing.key.alias"] = alias,
		["ORG_GRADLE_PROJECT_android.injected.signing.key.password"] = keyPassword.Length > 0 ? keyPassword : storePassword
	};

	/// <summary>JAVA_HOME first, then the detected JDKs from the newest, then Android Studio's bundled runtime -- keytool belongs to a full JDK, not a JRE.</summary>
	private string Keytool()
	{
		var exe = OperatingSystem.IsWindows() ? "keytool.exe" : "keytool";
		var configured = context.Settings.GetString("runtimes").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
		// An unset JAVA_HOME becomes an empty entry, which the length filter below skips.
		var homes = new List<string> { Environment.GetEnvironmentVariable("JAVA_HOME") ?? "" };
		homes.AddRange(JavaRuntimes.Find(context.Settings.GetBool("detectRuntimes"), configured).OrderByDescending(r => JavaRuntimes.Major(r.Version)).Select(r => r.Path));
		homes.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Android", "Android Studio", "jbr"));
		// The first candidate whose bin folder holds the keytool executable is returned.
		return homes.Where(h => h.Length > 0).Select(h => Path.Combine(h, "bin", exe)).FirstOrDefault(File.Exists)!;
	}

	private static void Reveal(string folder)
	{
		// The folder opens through the shell; a failure to open it is ignored, since the
		// artifact's path is already written to the output.
		try { Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true })?.Dispose(); }
		catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { }
	}
}
