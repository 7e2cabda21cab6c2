/*
 * Activate wires the Java support into the host: languages, build, project, test and debug
 * providers, project templates, completion, an options page, devices, commands and the JDT
 * language server. A few objects are built once and shared by many registrations: maven, gradle,
 * gradleProjects and jdi go to several providers, so each is created before anything that takes
 * it. The Tomcat provider is kept in a field so that Deactivate can stop what it started. The two
 * Java ME emulators are shared by the MIDlet runner, and the FreeJ2ME-Plus one also backs the
 * toolkit's API set.
 */
using TordaTia.Sdk;

namespace TordaTia.Plugin.Java;

public sealed class JavaPlugin : IPlugin
{
    /// <summary>
    /// Stays null until Activate reaches the Tomcat step, so Deactivate does nothing if Activate
    /// never got that far.
    /// </summary>
    private TomcatProvider? _tomcat;

    public void Deactivate()
    {
        if (_tomcat is { } tomcat)
        {
            // StopAllAsync runs on the thread pool, and Deactivate blocks on it for at most 30
            // seconds. If time runs out, Wait returns false and Deactivate returns anyway. If the
            // stop fails before then, Wait throws its exception out of Deactivate.
            Task.Run(tomcat.StopAllAsync).Wait(TimeSpan.FromSeconds(30));
        }
    }

    public void Activate(IPluginContext context)
    {
        context.Languages.Register(new LanguageDefinition("java", "Java", [".java"])
        {
            TextMateScope = "source.java",
            LineComment = "//",
        });

        // Kept in a variable because the Linux provider takes the same instance further down.
        var javaBuild = new JavaBuildProvider();

        context.BuildProviders.Register(javaBuild);
        context.UiFrameworks.Register(new FxmlDesign(context.Documents));
        context.UiFrameworks.Register(new SwingDesign());
        context.UiFrameworks.Register(new MidpDesign());

        var maven = new MavenBuildProvider(context.Settings);
        // This Gradle provider gets a GradleInstall under the plugin's data directory, in a
        // "gradle" folder. The templates, project system and Android, web, Spring and Linux
        // providers all share this instance.
        var gradle = new GradleBuildProvider(context.Settings)
        {
            Install = new GradleInstall(context.Shell, Path.Combine(context.DataDirectory, "gradle")),
        };
        context.BuildProviders.Register(maven);
        context.ProjectSystems.Register(new MavenProjectSystem());
        context.BuildProviders.Register(gradle);
        // Asking Gradle for its model configures the build, scripts and all, so the option
        // can turn the step off.
        var gradleProjects = new GradleProjectSystem(async (root, cancellationToken) =>
        {
            // Returning null here, when the option is off or no Gradle command is found for root,
            // gives the project system the same answer as a failed query, without running Gradle
            // at all.
            if (!context.Settings.GetBool("gradleModel") || gradle.FindGradle(root) is not { } command)
            {
                return null;
            }
            var output = context.Output.GetPane("Java");
            output.WriteLine($"Asking Gradle for the projects and dependencies of {root}…");
            // The query writes its progress to the Java output pane and stops when the project
            // system cancels.
            var model = await GradleModel.QueryAsync(command, root, output, cancellationToken);
            output.WriteLine(model is null
                ? "Gradle couldn't configure the build, so Project Explorer keeps what it shows "
                    + "(Gradle's last view, or what the build files declare). Gradle is asked again "
                    + "when they change."
                : "Project Explorer now shows the build as Gradle configured it.");
            return model;
        }, Path.Combine(context.DataDirectory, "gradle-models"));
        context.ProjectSystems.Register(gradleProjects);
        // One debug provider instance serves JUnit, Android, web apps, Spring Boot, Linux and
        // MIDlets. It is registered with the host as a debug provider only later, alongside the
        // language server setup.
        var jdi = new JavaDebugProvider(context, new JavaDebugBundle(context));
        context.TestProviders.Register(new JUnitProvider(maven, gradle, gradleProjects, jdi));

        foreach (var template in JavaTemplates.All(context.Settings, gradle))
        {
            context.ProjectTemplates.Register(template);
        }
        foreach (var template in JavaTemplates.Web(gradle))
        {
            context.ProjectTemplates.Register(template);
        }
        context.Languages.Register(new LanguageDefinition(
            "jsp", "JSP", [".jsp", ".jspf", ".tag", ".tagf"])
        {
            TextMateScope = "text.html.jsp",
            TextMateGrammar = () => typeof(JavaPlugin).Assembly
                .GetManifestResourceStream("TordaTia.Plugin.Java.jsp.tmLanguage.json"),
            TagCompletion = TagCompletion.Html,
        });
        context.CompletionProviders.Register(new JspCompletion());
        context.CompletionProviders.Register(new DescriptorCompletion());
        foreach (var template in JavaTemplates.SpringBootTemplates(gradle))
        {
            context.ProjectTemplates.Register(template);
        }
        context.Languages.Register(new LanguageDefinition(
            "properties", "Properties", [".properties"])
        {
            LineComment = "#",
        });
        context.CompletionProviders.Register(new SpringPropertiesCompletion());
        foreach (var template in AndroidTemplates.All(gradle))
        {
            context.ProjectTemplates.Register(template);
        }

        // The option keys here are the names read back through context.Settings; "gradleModel" is
        // the one the Gradle query above checks on every call.
        context.Settings.RegisterPage(new OptionsPage("Java",
        [
            new BoolOption("languageServer", "Enable Java IntelliSense (Eclipse JDT Language Server)",
                true)
            {
                Description = "Errors as you type, completion, hover information and Go to "
                    + "Definition.",
            },
            new StringOption("jdtlsPath", "JDT Language Server folder", "")
            {
                Browse = PathKind.Folder,
                Placeholder = "TordaTia Studio's own copy",
                Description = "Leave empty to use the copy TordaTia Studio installs "
                    + "(Tools › Java › Install Java Language Server).",
            },
            new StringOption("javaPath", "Java runtime for the language server", "")
            {
                Browse = PathKind.File,
                Placeholder = "JAVA_HOME, then java on your PATH",
                Description = "The JDT Language Server needs Java 21 or newer.",
            },
            new StringOption("mavenPath", "Maven", "")
            {
                Browse = PathKind.File,
                Placeholder = "mvnw, MAVEN_HOME, PATH, or "
                    + "NetBeans' / IntelliJ's own copy",
                Description = "Used for Build and Run in Maven projects. A project's "
                    + "Maven wrapper (mvnw) always comes first.",
            },
            new StringOption("gradlePath", "Gradle", "")
            {
                Browse = PathKind.File,
                Placeholder = "gradlew, GRADLE_HOME, PATH, or a Gradle a wrapper downloaded",
                Description = "Used for Build and Run in Gradle builds. A build's Gradle "
                    + "wrapper (gradlew) always comes first; without an install, the newest "
                    + "Gradle a wrapper downloaded into ~/.gradle is used.",
            },
            new BoolOption("gradleModel", "Ask Gradle for the build's projects and dependencies",
                true)
            {
                Description = "Project Explorer shows what the build files declare at once, then "
                    + "what Gradle configures (projects and dependencies that scripts and buildSrc "
                    + "add), which runs the build's scripts. Kept until the build files change.",
            },
            new BoolOption("detectRuntimes", "Find installed JDKs automatically", true)
            {
                Description = "Projects compile against the JDK matching their Java version "
                    + "(e.g. <release>17</release>). Looks in JAVA_HOME and the usual install "
                    + "folders; the ones found are listed in Output › Java.",
            },
            new StringOption("runtimes", "Other JDK folders", "")
            {
                Placeholder = @"C:\jdks\jdk-17;C:\jdks\jdk-21",
                Description = "JDKs that aren't found automatically, separated by semicolons.",
            },
            new StringOption("tomcatHome", "Tomcat", "")
            {
                Browse = PathKind.Folder,
                Placeholder = "TordaTia Studio's own copy (Tomcat 11.0.27, downloaded when "
                    + "first needed)",
                Description = "A Tomcat 10.1 or later installation (CATALINA_HOME) that web apps "
                    + "run on. Each folder gets its own instance of it; the installation "
                    + "itself isn't changed.",
            },
            new StringOption("javaMeJavaPath", "Java for Java ME emulators", "")
            {
                Browse = PathKind.File,
                Placeholder = "JAVA_HOME, then java on your PATH, then the newest JDK found",
                Description = "MicroEmulator and FreeJ2ME-Plus are Java programs; any Java 8 or "
                    + "newer runs them.",
            },
        ]));

        // The server's launch callback is registered near the end of Activate. Its Android support
        // is set first, so the same AndroidJavaSupport instance reaches both the server and the
        // Android Gradle provider.
        var server = new JdtLanguageServer(context);
        context.DebugProviders.Register(jdi);
        server.Android = new AndroidJavaSupport(context, gradle, gradleProjects);
        // Registered both as a build provider and as a debug provider, as are the web, Spring
        // Boot, Linux and MIDlet providers below.
        var android = new AndroidGradleProvider(context, gradle, gradleProjects, jdi)
        {
            JavaSupport = server.Android,
        };
        context.BuildProviders.Register(android);
        context.DebugProviders.Register(android);
        // The same Tomcat provider is registered as a device, handed to the web app provider and
        // stopped by Deactivate.
        _tomcat = new TomcatProvider(context, new TomcatInstall(context));
        context.Devices.Register(_tomcat);
        var web = new WebAppProvider(context, maven, gradle, jdi, _tomcat);
        context.BuildProviders.Register(web);
        context.DebugProviders.Register(web);
        var spring = new SpringBootProvider(maven, gradle, jdi);
        context.BuildProviders.Register(spring);
        context.DebugProviders.Register(spring);
        // The Linux provider gets a predicate that is true when the Android provider reports an
        // affinity above zero for a build context.
        var linux = new LinuxJavaProvider(context, maven, gradle, javaBuild, jdi,
            buildContext => android.GetAffinity(buildContext) > 0);
        context.BuildProviders.Register(linux);
        context.DebugProviders.Register(linux);
        context.CompletionProviders.Register(new AndroidXmlCompletion());
        var signing = new AndroidSigning(context, gradle, gradleProjects);
        context.Commands.Register(new CommandDefinition(
            "android.createKeystore", "Create Android _Keystore…", signing.CreateKeystoreAsync)
        {
            Menu = "Build",
            Group = "android",
            Order = 400,
        });
        context.Commands.Register(new CommandDefinition(
            "android.signedBuild", "Generate Signed Bundle / _APK…", signing.SignedBuildAsync)
        {
            Menu = "Build",
            Group = "android",
            Order = 410,
            CanExecute = () => signing.App() is not null,
        });
        // Order matters: index 1 must stay the FreeJ2ME-Plus provider, or the cast below throws
        // InvalidCastException.
        JavaMeEmulatorProvider[] emulators = { new MicroEmulatorProvider(context), new FreeJ2meProvider(context) };
        foreach (var emulator in emulators)
        {
            context.Devices.Register(emulator);
        }
        // The toolkit's API set is built from this same FreeJ2ME-Plus instance, in a javame folder
        // whose name carries "1.52", the same text as the provider's Version constant.
        var j2me = (FreeJ2meProvider)emulators[1];
        var toolkit = new JavaMeToolkit(context,
            new FreeJ2meApis(j2me, Path.Combine(context.DataDirectory, "javame", "freej2me-apis-1.52")));
        context.ProjectSystems.Register(new MidletProjectSystem(toolkit));
        foreach (var template in MidletTemplates.All(toolkit))
        {
            context.ProjectTemplates.Register(template);
        }
        // The runner gets both emulators, the shared debugger and the toolkit, and is registered
        // as a build provider and a debug provider.
        var midlet = new MidletRunner(context, emulators, jdi, toolkit);
        context.BuildProviders.Register(midlet);
        context.DebugProviders.Register(midlet);
        // The host starts the server through server.CreateLaunch for documents of the "java"
        // language registered at the top.
        context.LanguageServers.Register(new LanguageServerDefinition("jdtls", "Java language server",
            ["java"],
            server.CreateLaunch)
        {
            InstallHint = "Use Tools › Java › Install Java Language Server, or set its folder "
                + "in Tools › Options › Java.",
            ContentRequests = new Dictionary<string, string>
            {
                // Documents under jdt:// are class files whose contents the server supplies.
                ["jdt"] = "java/classFileContents",
            },
            WorkspaceMarkers =
            [
                // Files that mark the root of a Maven, Gradle or Eclipse project.
                "pom.xml", "build.gradle", "build.gradle.kts", "settings.gradle",
                "settings.gradle.kts", ".project",
            ],
        });
        context.Commands.Register(new CommandDefinition("java.installLanguageServer", "_Install Java Language Server", async () =>
        {
            var installDirectory = JdtLanguageServer.ManagedInstallDirectory;
            // Only the managed install directory is checked, not a folder set in jdtlsPath. If a
            // launcher is found there, the command shows a message and returns without installing.
            if (JdtLanguageServer.FindLauncher(installDirectory) is not null)
            {
                await context.Shell.ShowMessageAsync(
                    "Java Language Server",
                    "The Eclipse JDT Language Server 1.62.0 is already installed.",
                    ["OK"]);
                return;
            }
            // Install and any reporting of progress or failure are left to the server object.
            await server.InstallAsync();
        })
        { Menu = "Tools/Java" });
    }
}
