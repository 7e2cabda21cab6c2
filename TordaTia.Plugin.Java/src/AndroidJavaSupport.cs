using System.Collections.Concurrent;
using System.Text.Json;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Java;

/// <summary>
/// Android Studio programs Java for an Android project; the Gradle Tooling API hands JDT LS
/// neither its source sets nor android.jar nor its generated R, BuildConfig and AIDL sources, so
/// half the code reads as errors. Android Gradle Plugin 9 and later removed the model JDT LS
/// reads, so an init script reproduces the project for the language server in Eclipse's
/// own shape: each variant's layout and the collected sources for the resource IDs, android.jar
/// for the framework, BuildConfig and AIDL generated, and the app's own compile classpath (its
/// jars and its libraries' classes) entered as libraries, the source set's own javac
/// classpath as the plugin hands it over.
/// </summary>
internal sealed class AndroidJavaSupport(IPluginContext context, GradleBuildProvider gradle, GradleProjectSystem projects)
{
	/// <summary>The R class compiled; its timestamp decides whether processing JDT LS asks for is new.</summary>
	private readonly Dictionary<string, DateTime> _rClasses = new(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// Changed runs both from the discarded GenerateRClassAsync and from AfterBuildAsync, so access
	/// to _rClasses is serialized.
	/// </summary>
	private readonly Lock _gate = new();

	/// <summary>
	/// This text is written out verbatim, and the file on disk is rewritten whenever it differs.
	/// Editing this constant therefore takes effect on the next import.
	/// </summary>
	const string InitScript = """
		// TordaTia Studio: Android projects for the Java language server's Gradle import (Android Gradle
		// Plugin 9 and later, whose removed APIs JDT LS's own Android support reads). For one variant
		// (-PtordaTiaAndroidVariant, else debug): its source sets, android.jar, the generated R class,
		// BuildConfig and AIDL sources, and the compile classpaths as the plugin hands them to javac (an
		// AAR's classes jar for the AAR). The unit tests' classpath is for test sources only.
		import org.gradle.plugins.ide.eclipse.model.Classpath
		import org.gradle.plugins.ide.eclipse.model.Library
		import org.gradle.plugins.ide.eclipse.model.SourceFolder
		import org.gradle.plugins.ide.eclipse.model.internal.FileReferenceFactory

		allprojects { p ->
		    p.afterEvaluate {
		        if (!(p.plugins.hasPlugin('com.android.application') || p.plugins.hasPlugin('com.android.library')) || !p.hasProperty('eclipse'))
		            return
		        def components = p.extensions.findByName('androidComponents')
		        if (components == null)
		            return
		        def variant = (p.findProperty('tordaTiaAndroidVariant') ?: 'debug').toString()
		        if (p.tasks.findByName("process${variant.capitalize()}Resources") == null && p.tasks.findByName("generate${variant.capitalize()}Resources") == null)
		            variant = 'debug'
		        def cap = variant.capitalize()
		        // freeDebug: src/free, src/debug and src/freeDebug, beside src/main.
		        def parts = variant.split('(?=[A-Z])').collect { it.uncapitalize() }
		        def eclipse = p.eclipse
		        eclipse.classpath.containers.removeAll { it.contains('JavaSE') }
		        eclipse.classpath.file.whenMerged { Classpath classpath ->
		            def references = new FileReferenceFactory()
		            def source = { File folder, String output, boolean test ->
		                if (folder.isDirectory() && !classpath.entries.any { it instanceof SourceFolder && p.file(it.path) == folder }) {
		                    def entry = new SourceFolder(p.projectDir.toPath().relativize(folder.toPath()).toString().replace('\\', '/'), output)
		                    if (test)
		                        entry.entryAttributes.put('test', 'true')
		                    classpath.entries.add(entry)
		                }
		            }
		            (['main'] + parts + [variant]).unique().each { set ->
		                ['java', 'kotlin'].each { source(p.file("src/$set/$it"), 'bin/main', false) }
		            }
		            ['test', "test$cap"].each { set ->
		                ['java', 'kotlin'].each { source(p.file("src/$set/$it"), 'bin/test', true) }
		            }
		            source(p.file("build/generated/source/buildConfig/$variant"), 'bin/main', false)
		            source(p.file("build/generated/aidl_source_output_dir/$variant/out"), 'bin/main', false)
		            // R: the jar process<Variant>Resources writes.
		            def intermediates = p.file('build/intermediates')
		            if (intermediates.isDirectory()) {
		                intermediates.eachDir { kind ->
		                    def folder = new File(kind, variant)
		                    if (kind.name.contains('r_class_jar') && folder.isDirectory())
		                        folder.eachFileRecurse { f ->
		                            if (f.name == 'R.jar')
		                                classpath.entries.add(new Library(references.fromFile(f)))
		                        }
		                }
		            }
		            try {
		                components.sdkComponents.bootClasspath.get().each { file ->
		                    def jar = file.asFile
		                    if (jar.name == 'android.jar') {
		                        def library = new Library(references.fromFile(jar))
		                        def sources = new File(jar.parentFile.parentFile.parentFile, "sources/${jar.parentFile.name}")
		                        if (sources.isDirectory())
		                            library.sourcePath = references.fromFile(sources)
		                        classpath.entries.add(library)
		                    }
		                }
		            } catch (Exception ignored) {
		            }
		            def classesJar = org.gradle.api.attributes.Attribute.of('artifactType', String)
		            def known = classpath.entries.findAll { it instanceof Library }.collect { it.path } as Set
		            // The project's own classes (the unit tests compile against them) are its sources here.
		            def build = p.layout.buildDirectory.get().asFile.absolutePath + File.separator
		            [["${variant}CompileClasspath", false], ["${variant}UnitTestCompileClasspath", true]].each { name, test ->
		                def configuration = p.configurations.findByName(name)
		                if (configuration == null || !configuration.canBeResolved)
		                    return
		                def files = configuration.incoming.artifactView {
		                    lenient(true)
		                    attributes { it.attribute(classesJar, 'android-classes-jar') }
		                }.files
		                files.findAll { it.exists() && !it.absolutePath.startsWith(build) }.each { file ->
		                    def library = new Library(references.fromFile(file))
		                    if (known.add(library.path)) {
		                        if (test)
		                            library.entryAttributes.put('test', 'true')
		                        classpath.entries.add(library)
		                    }
		                }
		            }
		        }
		    }
		}
		""";

	/// <summary>
	/// The arguments that let the language server's Gradle import read the open Android project --
	/// its own Android support cannot read AGP 9 -- and, when no R class was built yet, processes resources.
	/// </summary>
	public string[] ImportArguments(string workspaceRoot)
	{
		// With no app module, no arguments are returned and the import runs without the script.
		if (App(workspaceRoot) is not var (module, android)) return [];
		var script = Path.Combine(context.DataDirectory, "android-eclipse.gradle");
		try
		{
			Directory.CreateDirectory(context.DataDirectory);
			// The file is rewritten only when its text differs. If it cannot be written, no
			// arguments are returned, so the import is never pointed at a script that does not
			// exist.
			if (!File.Exists(script) || File.ReadAllText(script) != InitScript) File.WriteAllText(script, InitScript);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return []; }
		// This import may be the first after the R class built (open Android Studio, run once, then
		// the plugin, all of which can land in any order); the class's change-check makes a rerun a
		// no-op.
		_ = GenerateRClassAsync(workspaceRoot, module, android.DefaultVariant);
		// The script reads this property and falls back to debug when the variant has no resource
		// task.
		return ["--init-script", script, "-PtordaTiaAndroidVariant=" + android.DefaultVariant];
	}

	/// <summary>After a build: when it compiled an R class JDT LS has not seen, the project is imported again.</summary>
	public async Task AfterBuildAsync(string root, GradleModule module, string variant)
	{
		// Changed records the timestamp. A second build that leaves the same R.jar untouched
		// therefore does not import again.
		if (RClass(module.Directory, variant) is not { } jar || !Changed(jar)) return;
		await ImportAsync(root);
	}

	/// <summary>
	/// What the init script never sees: a fresh clone ships no built R class, so the language server
	/// underlines every resource identifier until someone builds. The resources are processed here,
	/// and once the class file exists, JDT LS imports the project again.
	/// </summary>
	private async Task GenerateRClassAsync(string root, GradleModule module, string variant)
	{
		var existing = RClass(module.Directory, variant);
		// Recording the timestamp here means a later AfterBuildAsync on this same jar does not
		// trigger a second import.
		if (existing is not null) { Changed(existing); return; }
		// Without a Gradle launcher nothing is processed, and the resource identifiers stay
		// unresolved until a build.
		if (gradle.FindGradle(root) is not { } gradleWrapper) return;
		var output = context.Output.GetPane("Java");
		output.WriteLine("Processing " + module.Name + "'s Android resources, so the language server knows its R class…");
		// The root module (":") gets a bare task name; ":app" becomes ":app:process…Resources".
		var task = (module.Path == ":" ? "" : module.Path + ":") + "process" + AndroidModule.Capitalize(variant) + "Resources";
		// Nothing cancels this run, because the caller discards the task.
		var result = await ProcessRunner.RunAsync(gradleWrapper, ["--console=plain", "--quiet", task], root, AndroidGradleProvider.SdkEnvironment(root, null, module.Android?.CompileSdk, null), output, CancellationToken.None);
		// A nonzero exit, or a run that still produced no jar, leaves the project unimported.
		if (result == 0 && RClass(module.Directory, variant) is { } built) { Changed(built); await ImportAsync(root); }
	}

	private async Task ImportAsync(string root)
	{
		// Failures are written to the pane rather than thrown, since an exception escaping a
		// discarded task would go unobserved.
		try { await context.LanguageServers.RequestAsync("jdtls", "workspace/executeCommand",
				new { command = "java.project.import", arguments = Array.Empty<object>() }, root); }
		catch (Exception ex) when (ex is not OperationCanceledException)
			{ context.Output.GetPane("Java").WriteLine("The language server didn't import the Android project again: " + ex.Message); }
	}

	/// <summary>The R class a build compiled for the variant, under any r_class_jar folder of the intermediates.</summary>
	internal static string? RClass(string moduleDirectory, string variant)
	{
		var intermediates = Path.Combine(moduleDirectory, "build", "intermediates");
		if (!Directory.Exists(intermediates)) return null;
		// The first jar in enumeration order is taken; the candidates are not sorted by time.
		return Directory.EnumerateDirectories(intermediates)
			.Where(d => Path.GetFileName(d).Contains("r_class_jar", StringComparison.Ordinal))
			.Select(d => Path.Combine(d, variant)).Where(Directory.Exists)
			.SelectMany(d => Directory.EnumerateFiles(d, "R.jar", SearchOption.AllDirectories))
			.FirstOrDefault();
	}

	/// <summary>True when the R class is one JDT LS has not been given yet.</summary>
	private bool Changed(string jar)
	{
		var time = File.GetLastWriteTimeUtc(jar);
		lock (_gate)
		{
			// The same path with the same write time counts as already given. Paths are keyed
			// without regard to case.
			if (_rClasses.TryGetValue(jar, out var seen) && seen == time) return false;
			_rClasses[jar] = time;
			return true;
		}
	}

	/// <summary>The open project's application module -- the one whose variants are real -- with its Android model.</summary>
	private (GradleModule Module, AndroidModule Android)? App(string root)
	{
		if (!GradleBuild.IsBuildRoot(root)) return null;
		var (_, module, gradleModules) = projects.Read(root);
		// The root module is checked first, and only the first app module found is used.
		var app = new[] { module }.Concat(gradleModules).Select(m => (m, a: m.Android)).FirstOrDefault(m => m.a is { IsApp: true });
		return app.m is null ? null : (app.m, app.a!);
	}
}
