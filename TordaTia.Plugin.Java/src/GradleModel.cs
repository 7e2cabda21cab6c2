using System.Text.Json;

using TordaTia.Sdk;

namespace TordaTia.Plugin.Java;

/// <summary>
/// Reads a Gradle build's modules, and each one's declared dependencies, from the build itself --
/// by running Gradle with a small init script that writes what Gradle evaluated out as JSON.
///
/// Dependencies are read per configuration, not where they are declared: the declaring
/// configuration <i>is</i> the dependency's scope here, exactly as it is in Gradle.
/// </summary>
internal static class GradleModel
{
    /// <summary>
    /// The build's projects and their declared dependencies, as JSON to the file named by
    /// <c>-PtordaTiaModel</c>: one object with the root project's name and the projects as
    /// Gradle configured them -- each one's path, directory, build file, whether it applies the
    /// <c>application</c> plugin and its main class, whether it applies the <c>war</c> plugin,
    /// the Android extension's settings where an Android plugin is applied, and every dependency
    /// declared in a configuration whose name matches <c>implementation</c>, <c>api</c>,
    /// <c>compileOnly</c>, <c>runtimeOnly</c>, <c>annotationProcessor</c>, <c>kapt</c>/<c>ksp</c>,
    /// <c>compile</c> or <c>testCompile</c>.
    ///
    /// A registered no-op task gives the run something to run without building anything.
    /// </summary>
    private const string InitScript = """
        // TordaTia Studio: writes the build's projects and their declared dependencies, as Gradle evaluated
        // them, as JSON to the file named by -PtordaTiaModel=<path>.
        def tordaTiaModel = gradle.startParameter.projectProperties['tordaTiaModel']
        if (tordaTiaModel) {
            gradle.rootProject { it.tasks.register('tordaTiaModel') }
            gradle.projectsEvaluated { g ->
                def declared = ~/(?i)(.*implementation|.*api|.*compileonly|.*runtimeonly|.*annotationprocessor|kapt.*|ksp.*|compile|testcompile)/
                def projects = g.rootProject.allprojects.collect { p ->
                    def application = p.plugins.hasPlugin('application')
                    def mainClass = null
                    if (application) {
                        def extension = p.extensions.findByName('application')
                        try { mainClass = extension?.mainClass?.getOrNull() } catch (ignored) { }
                        if (mainClass == null) {
                            try { mainClass = extension?.mainClassName } catch (ignored) { }
                        }
                    }
                    def dependencies = []
                    p.configurations.each { c ->
                        if (!(c.name ==~ declared))
                            return
                        c.dependencies.each { d ->
                            if (d instanceof ProjectDependency) {
                                // getPath() since Gradle 8.11; dependencyProject before (removed in 9).
                                def path = d.respondsTo('getPath') ? d.path : d.dependencyProject.path
                                dependencies << [name: path, configuration: c.name]
                            } else if (d instanceof ExternalDependency && d.group != null) {
                                dependencies << [name: "${d.group}:${d.name}".toString(), version: d.version, configuration: c.name]
                            }
                        }
                    }
                    // Android: the plugin's extension, read defensively (its DSL changes between versions).
                    def android = null
                    def androidApp = p.plugins.hasPlugin('com.android.application')
                    if (androidApp || p.plugins.hasPlugin('com.android.library')) {
                        def ext = p.extensions.findByName('android')
                        def read = { Closure c -> try { def v = c(); v == null ? null : v.toString() } catch (ignored) { null } }
                        def level = { v -> v == null ? null : (v.toString() ==~ /\d+/ ? v.toString() : (v.hasProperty('apiLevel') ? v.apiLevel?.toString() : null)) }
                        android = [
                            app: androidApp,
                            namespace: read { ext?.namespace },
                            applicationId: read { ext?.defaultConfig?.applicationId },
                            minSdk: read { level(ext?.defaultConfig?.minSdk ?: ext?.defaultConfig?.minSdkVersion) },
                            targetSdk: read { level(ext?.defaultConfig?.targetSdk ?: ext?.defaultConfig?.targetSdkVersion) },
                            compileSdk: read { ext?.compileSdk ?: ext?.compileSdkVersion },
                            buildTypes: (ext?.buildTypes?.collect { it.name } ?: []),
                            dimensions: (ext?.flavorDimensions ?: []).collect { it.toString() },
                            flavors: (ext?.productFlavors?.collect { [name: it.name, dimension: it.dimension] } ?: []),
                        ]
                    }
                    [
                        path: p.path,
                        directory: p.projectDir.absolutePath,
                        buildFile: p.buildFile.exists() ? p.buildFile.absolutePath : null,
                        application: application,
                        war: p.plugins.hasPlugin('war'),
                        mainClass: mainClass?.toString(),
                        dependencies: dependencies,
                        android: android,
                    ]
                }
                new File(tordaTiaModel).setText(groovy.json.JsonOutput.toJson([name: g.rootProject.name, projects: projects]), 'UTF-8')
            }
        }
        """;

    /// <summary>The model of the build at <paramref name="root"/>; <c>null</c> on any failure.</summary>
    public static async Task<string?> QueryAsync(
        string gradle, string root, IOutputPane output, CancellationToken cancellationToken)
    {
        // A fresh directory per call keeps concurrent queries from sharing the script or the model
        // file.
        DirectoryInfo directory = Directory.CreateTempSubdirectory("tordatia-gradle-model-");
        try
        {
            string script = Path.Combine(directory.FullName, "tordatia-model.gradle");
            string model = Path.Combine(directory.FullName, "model.json");
            // The query counts only when Gradle exits with 0 and the script wrote the model file;
            // any other outcome gives null.
            await File.WriteAllTextAsync(script, InitScript, cancellationToken);

            // configuration cache off: the model task must actually run, in a cached run too
            return await ProcessRunner.RunAsync(gradle,
                [
                    "--console=plain", "--quiet", "--no-configuration-cache",
                    "--init-script", script, $"-PtordaTiaModel={model}", "tordaTiaModel",
                ],
                workingDirectory: root, output, cancellationToken) == 0 && File.Exists(model)
                ? await File.ReadAllTextAsync(model, cancellationToken)
                : null;
        }
        finally
        {
            // Only an IOException is swallowed, so a temp directory that cannot be deleted is left
            // behind instead of failing a query whose model text has already been read.
            try { directory.Delete(recursive: true); } catch (IOException) { }
        }
    }

    /// <summary>The build's root project name and its non-root projects; null for a build without one.</summary>
    /// <returns>
    /// (root name, root project, non-root projects), or null for a build without a root project
    /// or with a model that cannot be read.
    /// </returns>
    public static (string Name, GradleModule Root, IReadOnlyList<GradleModule> Modules)? Parse(string json)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            JsonElement root = document.RootElement;
            JsonElement projects = root.GetProperty("projects");
            List<GradleModule> all = [.. projects.EnumerateArray()
                .Select(project =>
                {
                    string path = project.GetProperty("path").GetString()!;
                    string? directory = project.GetProperty("directory").GetString();
                    string? buildFile = String(project, "buildFile");
                    // Project dependencies carry no version, and an external one may have a null
                    // version. Both end up as a null version.
                    List<GradleDependency> dependencies = [.. project.GetProperty("dependencies").EnumerateArray()
                        .Select(d => new GradleDependency(
                            d.GetProperty("name").GetString()!, String(d, "version"), d.GetProperty("configuration").GetString()!))];
                    // GetBoolean throws unless the value is true or false, which voids the whole
                    // parse. By contrast, a missing or non-true war below just means false.
                    bool application = project.GetProperty("application").GetBoolean();
                    // The script writes android as JSON null for projects without an Android
                    // plugin, so only an object is parsed.
                    AndroidModule? android = project.TryGetProperty("android", out JsonElement a)
                        && a.ValueKind == JsonValueKind.Object
                        ? ParseAndroid(a)
                        : null;
                    bool war = project.TryGetProperty("war", out JsonElement w)
                        && w.ValueKind == JsonValueKind.True;
                    return new GradleModule(
                            path, directory, buildFile, dependencies, application, String(project, "mainClass")
                    )
                        { Android = android, IsWar = war };
                })];
            // Gradle's root project always has the path ":". A model without one is treated as
            // unreadable.
            GradleModule? rootModule = all.FirstOrDefault(m => m.Path == ":");
            if (rootModule is null)
            {
                return null;
            }
            // The name is read only once a root exists. If it is missing, the result is null
            // through the catch.
            string name = root.GetProperty("name").GetString()!;
            return (name, rootModule, [.. all.Where(m => m != rootModule)]);
        }
        catch (Exception exception) when (exception is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return null;
        }
    }

    internal static AndroidModule ParseAndroid(JsonElement android)
    {
        // Levels arrive as strings because the script stringifies them. "34" gives 34, while a
        // non-numeric string such as "android-34", or a missing value, gives null.
        Func<string, int?> level = name =>
            int.TryParse(String(android, name), out int value) ? value : null;
        IEnumerable<JsonElement> Array(string name) =>
            android.TryGetProperty(name, out JsonElement a) && a.ValueKind == JsonValueKind.Array
                ? a.EnumerateArray()
                : [];

        // Entries that are not strings are dropped.
        List<string> buildTypes = [.. Array("buildTypes").Select(t => t.GetString()).OfType<string>()];
        // A flavour without a name is dropped, and one without a dimension gets the dimension "".
        List<(string Name, string Dimension)> flavours =
        [.. Array("flavors").Select(f => (Name: String(f, "name"), Dimension: String(f, "dimension") ?? "")).Where(f => f.Name is not null)];
        // flavourDimensions, in declaration order; a dimension only a flavour names comes after them
        List<string> dimensions = [.. Array("dimensions").Select(d => d.GetString()).OfType<string>()];
        // For example, dimensions ["tier"] with flavours free(tier) and demo(no dimension) become
        // ["tier", ""].
        foreach (string dimension in flavours.Select(f => f.Dimension).Distinct())
        {
            if (!dimensions.Contains(dimension))
            {
                dimensions.Add(dimension);
            }
        }

        // This builds one list per dimension, in the order of dimensions, holding that dimension's
        // flavours in declared order. In the example above it is [["free"], ["demo"]]. A declared
        // dimension that no flavour names gets an empty list.
        List<IReadOnlyList<string>> flavoursByDimension =
            [.. dimensions.Select(IReadOnlyList<string> (d) => [.. flavours.Where(f => f.Dimension == d).Select(f => f.Name)])];
        // A missing or non-true app flag is read as a library module.
        bool application = android.TryGetProperty("app", out JsonElement app) && app.ValueKind == JsonValueKind.True;

        return new AndroidModule(
            application,
            String(android, "namespace"),
            String(android, "applicationId"),
            level("minSdk"),
            level("targetSdk"),
            level("compileSdk"),
            // without declared build types, Android's default two
            AndroidModule.VariantsOf(buildTypes.Count > 0 ? buildTypes : ["debug", "release"], flavoursByDimension));
    }

    /// <summary>
    /// A missing, null or non-string property gives null. A numeric version, for instance, is not
    /// converted.
    /// </summary>
    private static string? String(JsonElement element, string name) =>
        element.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}
