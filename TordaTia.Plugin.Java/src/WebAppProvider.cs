using TordaTia.Sdk;

namespace TordaTia.Plugin.Java;

// Builds and runs a project whose packaging is war, from Maven or Gradle: the matching build tool builds it, Tomcat serves it exploded, and a browser opens on its URL.
internal sealed class WebAppProvider(IPluginContext context, MavenBuildProvider maven, GradleBuildProvider gradle, JavaDebugProvider debugger, TomcatProvider tomcat) : IBuildProvider, IDebugProvider
{
    public string Id => "java-web";
    public string DisplayName => "Java web app (Tomcat)";

    // Claimed only for a project that packages a war.
    public int GetAffinity(BuildContext buildContext) => Target(buildContext) is null ? 0 : 130;

    // A Maven project is taken when it packages a war. Otherwise the Gradle startup module wins, the open file's module when there is none, and the main module failing both; a choice that is no war falls back to the first war when no startup module is set and no module is an application.
    internal static WebApp? Target(BuildContext buildContext)
    {
        // A Maven project takes precedence over Gradle, and one that doesn't package a war yields
        // null without Gradle being consulted.
        var pom = MavenBuildProvider.StartupPom(buildContext) ?? MavenBuildProvider.FindProject(buildContext);
        if (pom is not null)
        {
            var mavenPom = MavenPom.Read(pom);
            // The context path is the artifact id under the root, so an artifactId of shop serves
            // at /shop.
            return mavenPom.Packaging != "war" ? null : new WebApp(mavenPom.DisplayName, "/" + mavenPom.ArtifactId, mavenPom.Directory, pom, null);
        }

        var root = GradleBuildProvider.FindRoot(buildContext);
        if (root is null)
        {
            return null;
        }

        var (_, main, modules) = GradleBuild.Read(root);
        // The main module is put first so that the first-war fallback prefers it over the other
        // modules.
        var all = modules.Prepend(main).ToList();
        var startup = GradleBuildProvider.StartupModule(buildContext);
        // A startup module matched by no build file leaves null, so no war. For the open file, the
        // separator stops app from matching app2, and the longest directory wins so a nested
        // module beats its parent.
        var module = startup is not null ? all.FirstOrDefault(m => GradleBuildProvider.Same(m.BuildFile, startup))
            : buildContext.ActiveFile is not { } active ? main
            : modules.Where(m => active.StartsWith(m.Directory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)).MaxBy(m => m.Directory.Length) ?? main;

        // With no startup module and no application anywhere in the build, a choice that is no war falls back to the first war.
        if (module is not { IsWar: true } && startup is null && module?.IsApplication != true && !all.Any(m => m.IsApplication))
        {
            module = all.FirstOrDefault(m => m.IsWar);
        }
        return module is not { IsWar: true } ? null : new WebApp(module.Name, "/" + module.Name, module.Directory, null, module);
    }

    /// <summary>
    /// A WebApp built from Gradle carries no pom.
    /// </summary>
    private IBuildProvider Inner(WebApp app) => app.Pom is null ? gradle : maven;

    /// <summary>
    /// Target must be non-null here, as it is for every project GetAffinity claims; Inner would
    /// throw on a null.
    /// </summary>
    public Task<int> BuildAsync(BuildContext buildContext, IOutputPane output, CancellationToken cancellationToken) => Inner(Target(buildContext)!).BuildAsync(buildContext, output, cancellationToken);
    public Task<int> CleanAsync(BuildContext buildContext, IOutputPane output, CancellationToken cancellationToken) => Inner(Target(buildContext)!).CleanAsync(buildContext, output, cancellationToken);
    public IBuildOutputParser CreateOutputParser(BuildContext buildContext) => Inner(Target(buildContext)!).CreateOutputParser(buildContext);

    public async Task<int> RunAsync(BuildContext buildContext, IOutputPane output, CancellationToken cancellationToken)
    {
        var deployed = await DeployAsync(buildContext, debug: false, output, cancellationToken);
        // A failed deploy returns 1 and opens no browser.
        if (deployed is not (_, var url, _))
        {
            return 1;
        }
        OpenBrowser(url);
        return 0;
    }

    public async Task<DebugLaunch?> PrepareAsync(BuildContext buildContext, IOutputPane output, CancellationToken cancellationToken)
    {
        // Installing the debugger comes first, so a failed install stops before anything is built
        // or deployed.
        if (!await debugger.EnsureInstalledAsync(output, cancellationToken))
        {
            return null;
        }
        var deployed = await DeployAsync(buildContext, debug: true, output, cancellationToken);
        // A run without a debug port can't be attached to, so nothing launches.
        if (deployed is not var (app, url, run) || run.DebugPort is not { } dbgPort)
        {
            return null;
        }
        var file = buildContext.ActiveFile;
        // With no open .java file, the first source under src/main/java is used, or null when
        // there is none.
        var source = file is not null && file.EndsWith(".java", StringComparison.OrdinalIgnoreCase) ? file : FirstSource(app.Directory);

        // The page opens once the debugger is attached.
        var launch = await debugger.AttachAsync(app.Name, dbgPort, source, output, cancellationToken);
        if (launch is not null)
        {
            OpenBrowser(url);
        }
        return launch;
    }

    // Built, exploded and run on the chosen server at its context path.
    private async Task<(WebApp App, string Url, DeviceRun Run)?> DeployAsync(BuildContext buildContext, bool debug, IOutputPane output, CancellationToken cancellationToken)
    {
        var app = Target(buildContext)!;

        // A run's own context path replaces the project's.
        if (buildContext.Run.ContextPath is { } contextPath)
        {
            app = app with { ContextPath = contextPath };
        }

        if (await ExplodeAsync(app, buildContext, output, cancellationToken) is not { } exploded)
        {
            return null;
        }
        var target = context.Devices.TargetFor("javaweb");
        // With no target chosen for javaweb, the first device Tomcat reports is used through
        // Tomcat itself.
        var device = target is not null ? target.Device : (await tomcat.FindDevicesAsync(cancellationToken))[0];
        var provider = target is not null ? target.Provider : tomcat;

        // The webapp sources are the document base when present, the exploded war otherwise.
        var source = Path.Combine(app.Directory, "src", "main", "webapp");
        var extras = new Dictionary<string, string> { ["contextPath"] = app.ContextPath, ["docBase"] = Directory.Exists(source) ? source : exploded };
        try
        {
            var running = await provider.RunAsync(device, new DeviceRunRequest(exploded) { Debug = debug, Settings = extras, Output = output }, cancellationToken);

            // Tomcat's configured HTTP port, 8080 when none is known.
            var port = tomcat.Current?.Ports.Http ?? 8080;
            return (app, $"http://localhost:{port}{app.ContextPath.TrimEnd('/')}/", running);
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or InvalidDataException or TimeoutException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            output.WriteLine($"{app.Name} couldn't run on {device.Name}: {exception.Message}");
            return null;
        }
    }

    private async Task<string?> ExplodeAsync(WebApp app, BuildContext buildContext, IOutputPane output, CancellationToken cancellationToken)
    {
        if (app.Pom is { } pom)
        {
            // Maven explodes the war under its target folder.
            if (await maven.RunMavenAsync(buildContext, ["clean", "compile", "war:exploded"], output, cancellationToken, pom) != 0)
            {
                output.WriteLine(app.Name + " didn't build, so it wasn't deployed.");
                return null;
            }
            var found = ExplodedIn(Path.Combine(app.Directory, "target"));
            if (found is null)
            {
                output.WriteLine("Maven made no exploded war (a folder with WEB-INF) under " + Path.Combine(app.Directory, "target") + ".");
            }
            return found;
        }

        // A module at :web runs :web:war; the root module, whose path is ":", runs the plain war
        // task.
        if (await gradle.RunGradleAsync(buildContext, [app.Module is { } module && module.Path != ":" ? module.Path + ":war" : "war"], output, cancellationToken) != 0)
        {
            output.WriteLine(app.Name + " didn't build, so it wasn't deployed.");
            return null;
        }
        // The newest war in build/libs, skipping a -plain one.
        var libs = Path.Combine(app.Directory, "build", "libs");
        // Ordering by write time keeps an older war left in the folder from being deployed.
        var war = Directory.Exists(libs) ? Directory.EnumerateFiles(libs, "*.war").Where(f => !f.EndsWith("-plain.war", StringComparison.OrdinalIgnoreCase)).OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault() : null;
        if (war is null)
        {
            output.WriteLine("Gradle's war task made no .war in " + libs + ".");
            return null;
        }
        // Unpacked afresh, the previous copy deleted first.
        var exploded = Path.Combine(app.Directory, "build", "tordatia", "exploded", app.Name);
        if (Directory.Exists(exploded))
        {
            Directory.Delete(exploded, true);
        }
        // ExtractToDirectory throws when a file already exists, which is why the old copy is
        // deleted first; the delete also drops files the new war no longer has.
        System.IO.Compression.ZipFile.ExtractToDirectory(war, exploded);
        return exploded;
    }

    // The newest folder under the target folder that holds a WEB-INF.
    internal static string? ExplodedIn(string target) => Directory.Exists(target) ? Directory.EnumerateDirectories(target).Where(d => Directory.Exists(Path.Combine(d, "WEB-INF"))).OrderByDescending(Directory.GetLastWriteTimeUtc).FirstOrDefault() : null;

    private static string? FirstSource(string directory)
    {
        var root = Path.Combine(directory, "src", "main", "java");
        // Enumeration order decides which file is first; no sorting is applied.
        return Directory.Exists(root) ? Directory.EnumerateFiles(root, "*.java", SearchOption.AllDirectories).FirstOrDefault() : null;
    }

    // The default browser on the context path the war serves, once it has deployed; a failure to launch anything is not the war's own.
    internal static void OpenBrowser(string url)
    {
        try
        {
            using System.Diagnostics.Process? launched = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // No browser could be opened; the run goes on.
        }
    }
}
