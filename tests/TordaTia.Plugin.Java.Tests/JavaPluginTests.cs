/*
 * Tests the Java plug-in end to end. One test checks everything activation registers; the others
 * drive real workflows: a lone javac file, a Maven project with profiles, runs and JUnit tests, a
 * war deployed to a Tomcat home, and a Gradle build whose tree is refined after a model query.
 * Each test uses a fresh JavaTestContext, writes its project into the context's Work folder with
 * Write, fetches providers by id with Get, and reads what they print from a RecordingPane. Tests
 * that need external tools skip unless those tools are present. Maven projects run offline against
 * Debian's local repository through .mvn/maven.config.
 */
using System.IO.Compression;
using System.Text.Json.Nodes;
using TordaTia.Sdk;
using TordaTia.Tests;
using TestResult = TordaTia.Sdk.TestResult;

namespace TordaTia.Plugin.Java.Tests;

public sealed class JavaPluginTests : IDisposable
{
    readonly JavaTestContext _context = new();

    public void Dispose() => _context.Dispose();

    /// <summary>
    /// Paths are relative to the context's Work folder; parents are created first, line endings
    /// become "\n", and the full path is returned.
    /// </summary>
    string Write(string relative, string text)
    {
        var path = Path.Combine(_context.Work, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text.ReplaceLineEndings("\n"));
        return path;
    }

    /// <summary>
    /// Looks for a file named exactly tool in each PATH directory, adding no extension; an empty
    /// entry makes Path.Combine return the bare name, which File.Exists resolves against the
    /// current directory.
    /// </summary>
    static bool OnPath(string tool) =>
        (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator).Any(d => File.Exists(Path.Combine(d, tool)));

    /// <summary>The build's problems, as the host reads them: each line the build printed, through the provider's parser.</summary>
    static List<BuildProblem> Problems(IBuildProvider provider, BuildContext context, RecordingPane pane)
    {
        // Splitting on '\n' also sends the empty string after a trailing newline to ParseLine;
        // Complete runs after the last line so a parser can return problems it still holds.
        var parser = provider.CreateOutputParser(context)!;
        var problems = pane.Text.Split('\n').SelectMany(parser.ParseLine).ToList();
        problems.AddRange(parser.Complete());
        return problems;
    }

    [Fact]
    public void ActivatingRegistersTheJavaToolsDesignersDevicesAndTheJspGrammar()
    {
        // Assert.Equal compares sequences, so registration order is part of the expectation;
        // Distinct drops a provider object registered more than once.
        Assert.Equal(["javac", "maven", "gradle", "android-gradle", "java-web", "spring-boot", "java-linux", "javame"],
            _context.Recording.All<IBuildProvider>().Distinct().Select(p => p.Id));
        Assert.Equal(["maven", "gradle", "javame"], _context.Recording.All<IProjectSystem>().Select(p => p.Id));
        Assert.Equal(["javafx", "swing", "midp"], _context.Recording.All<IUiFramework>().Select(f => f.Id));
        Assert.Equal(["tomcat", "microemulator", "freej2me-plus"], _context.Recording.All<IDeviceProvider>().Select(d => d.Id));
        Assert.Contains(_context.Recording.All<ProjectTemplate>(), t => t.Id == "java.springboot.gradle");
        var jsp = _context.Recording.All<LanguageDefinition>().Single(l => l.Id == "jsp");
        // TextMateGrammar is a factory for a disposable stream, which JsonNode.Parse reads to
        // check the grammar's scopeName.
        using var grammar = jsp.TextMateGrammar!();
        Assert.Equal("text.html.jsp", (string?)JsonNode.Parse(grammar!)!["scopeName"]);
    }

    [Fact]
    public async Task ALoneJavaFileIsBuiltWithItsErrorsPlacedThenRun()
    {
        Assert.SkipUnless(OnPath("javac") && OnPath("java"), "needs a JDK (javac, java)");
        var javac = _context.Get<IBuildProvider>("javac");
        var file = Write("Hello.java", "public class Hello {\n    public static void main(String[] args) {\n        System.out.println(\"Hello, \" + args[0])\n    }\n}\n");
        var build = new BuildContext(_context.Work, file);
        Assert.True(javac.GetAffinity(build) > 0);

        var pane = new RecordingPane();
        Assert.NotEqual(0, await javac.BuildAsync(build, pane, default));
        var problem = Assert.Single(Problems(javac, build, pane));
        // The problem's path must equal the full path passed to BuildContext.
        Assert.Equal((file, 3, 48, BuildProblemSeverity.Error), (problem.Path, problem.Line, problem.Column, problem.Severity));

        // Adding the semicolon makes the source compile again before the run.
        File.WriteAllText(file, File.ReadAllText(file).Replace("args[0])", "args[0]);"));
        pane = new RecordingPane();
        // BuildContext is copied with "with", replacing only Run; Arguments "Java" becomes
        // args[0], giving "Hello, Java".
        Assert.Equal(0, await javac.RunAsync(build with { Run = new RunSettings { Arguments = "Java" } }, pane, default));
        Assert.Contains("Hello, Java", pane.Text);
    }

    /// <summary>
    /// A Maven project that builds offline against Debian's Maven repository (.mvn/maven.config), its plug-ins
    /// pinned to the versions Debian packages.
    /// </summary>
    string MavenProject()
    {
        // -o keeps Maven offline and maven.repo.local points it at Debian's repository, so every
        // pinned plug-in must already exist there.
        Write(".mvn/maven.config", "-o -Dmaven.repo.local=" + DebianMavenRepository);
        Write("src/main/java/demo/App.java", """
            package demo;

            public class App {
                static int two() { return 2; }

                public static void main(String[] args) {
                    System.out.println("Hello from Maven, " + args[0]);
                }
            }
            """);
        // Both tests call App.two(), which returns 2: "two" passes and "three" fails, so the run
        // yields one outcome of each kind.
        Write("src/test/java/demo/AppTest.java", """
            package demo;

            import static org.junit.Assert.assertEquals;
            import org.junit.Test;

            public class AppTest {
                @Test public void two() { assertEquals(2, App.two()); }
                @Test public void three() { assertEquals(3, App.two()); }
            }
            """);
        // The "fast" profile gives the tree a second configuration, exec.mainClass names the class
        // run by RunAsync, and the plug-in versions match those NeedsMaven checks for; the pom's
        // path is returned.
        return Write("pom.xml", """
            <project xmlns="http://maven.apache.org/POM/4.0.0">
              <modelVersion>4.0.0</modelVersion>
              <groupId>demo</groupId>
              <artifactId>demo</artifactId>
              <version>1.0</version>
              <name>Demo</name>
              <properties>
                <maven.compiler.source>17</maven.compiler.source>
                <maven.compiler.target>17</maven.compiler.target>
                <exec.mainClass>demo.App</exec.mainClass>
              </properties>
              <profiles><profile><id>fast</id></profile></profiles>
              <dependencies>
                <dependency><groupId>junit</groupId><artifactId>junit</artifactId><version>4.13.2</version><scope>test</scope></dependency>
              </dependencies>
              <build>
                <plugins>
                  <plugin>
                    <artifactId>maven-clean-plugin</artifactId><version>3.2.0</version>
                    <dependencies><dependency><groupId>org.codehaus.plexus</groupId><artifactId>plexus-utils</artifactId><version>3.4.2</version></dependency></dependencies>
                  </plugin>
                  <plugin><artifactId>maven-surefire-plugin</artifactId><version>2.22.3</version></plugin>
                  <plugin><groupId>org.codehaus.mojo</groupId><artifactId>exec-maven-plugin</artifactId><version>3.1.0</version></plugin>
                </plugins>
              </build>
            </project>
            """);
    }

    const string DebianMavenRepository = "/usr/share/maven-repo";

    /// <summary>
    /// The offline build fails if any pinned plug-in or junit version is missing from the local
    /// repository, so the test skips instead.
    /// </summary>
    static void NeedsMaven() =>
        Assert.SkipUnless(OnPath("mvn") && OnPath("javac") && Directory.Exists(DebianMavenRepository + "/org/apache/maven/plugins/maven-surefire-plugin/2.22.3")
            && Directory.Exists(DebianMavenRepository + "/org/codehaus/mojo/exec-maven-plugin/3.1.0") && Directory.Exists(DebianMavenRepository + "/junit/junit/4.13.2"),
            "needs maven, libmaven-compiler-plugin-java, libmaven-clean-plugin-java, libsurefire-java, libexec-maven-plugin-java and junit4");

    /// <summary>
    /// Collects results from a JUnit run; only finished results are kept, and starts are ignored.
    /// </summary>
    sealed class Results : ITestRunSink
    {
        public List<TestResult> Finished { get; } = [];
        public void Started(string id) { }
        /// <summary>
        /// Implemented explicitly because a class cannot have a method and a property with the same
        /// name; each add takes the list's lock, so reports from different threads don't overlap.
        /// </summary>
        void ITestRunSink.Finished(TestResult result) { lock (Finished) Finished.Add(result); }
    }

    [Fact]
    public async Task AMavenProjectOpensWithItsProfilesBuildsRunsAndRunsItsTests()
    {
        NeedsMaven();
        var pom = MavenProject();
        var system = _context.Get<IProjectSystem>("maven");
        Assert.True(system.CanLoad(_context.Work));
        var tree = await system.LoadAsync(_context.Work, default);
        // The tree is expected to take its name from the pom's <name>, its path from pom.xml, and
        // to be runnable.
        Assert.Equal(("Demo", pom, true), (tree.Name, tree.Path, tree.IsRunnable));
        // "Default" comes first, then each profile id from the pom.
        Assert.Equal(["Default", "fast"], tree.Configurations);
        Assert.Contains(tree.Children, c => c.Name == "Test Dependencies");

        var maven = _context.Get<IBuildProvider>("maven");
        // Configuration "fast" selects the pom's profile for the build.
        var build = new BuildContext(_context.Work, Path.Combine(_context.Work, "src/main/java/demo/App.java")) { Configuration = "fast" };
        var pane = new RecordingPane();
        Assert.Equal(0, await maven.BuildAsync(build, pane, default));
        // Maven compiles main sources into target/classes.
        Assert.True(File.Exists(Path.Combine(_context.Work, "target/classes/demo/App.class")));
        pane = new RecordingPane();
        Assert.Equal(0, await maven.RunAsync(build with { Run = new RunSettings { Arguments = "Studio" } }, pane, default));
        Assert.Contains("Hello from Maven, Studio", pane.Text);

        var junit = _context.Get<ITestProvider>("junit");
        var tests = await junit.DiscoverAsync(_context.Work, pane, default);
        // Ids take the form class#method; Order sorts them so discovery order doesn't matter.
        Assert.Equal(["demo.AppTest#three", "demo.AppTest#two"], tests.Select(t => t.Id).Order());
        var results = new Results();
        await junit.RunAsync(_context.Work, tests, results, pane, default);
        // Results are sorted the same way; "three" fails because App.two() returns 2.
        Assert.Equal([("demo.AppTest#three", TestOutcome.Failed), ("demo.AppTest#two", TestOutcome.Passed)],
            results.Finished.Select(r => (r.Id, r.Outcome)).Order());
    }

    /// <summary>A Tomcat home made of Debian's Tomcat (tomcat10-common, libtomcat10-java) and a plain configuration.</summary>
    string TomcatHome()
    {
        // bin and lib are symbolic links into Debian's Tomcat install, while conf is written
        // fresh, so the server runs from this temporary home.
        var home = Path.Combine(_context.Root, "tomcat");
        Directory.CreateDirectory(Path.Combine(home, "conf"));
        Directory.CreateSymbolicLink(Path.Combine(home, "bin"), "/usr/share/tomcat10/bin");
        Directory.CreateSymbolicLink(Path.Combine(home, "lib"), "/usr/share/tomcat10/lib");
        File.WriteAllText(Path.Combine(home, "conf", "server.xml"), """
            <?xml version="1.0" encoding="UTF-8"?>
            <Server port="8005" shutdown="SHUTDOWN">
              <Service name="Catalina">
                <Connector port="8080" protocol="HTTP/1.1"/>
                <Engine name="Catalina" defaultHost="localhost">
                  <Host name="localhost" appBase="webapps" autoDeploy="true"/>
                </Engine>
              </Service>
            </Server>
            """);
        // The default servlet is mapped to "/" with index.html as the welcome file, so a request
        // for the context root serves index.html.
        File.WriteAllText(Path.Combine(home, "conf", "web.xml"), """
            <web-app xmlns="https://jakarta.ee/xml/ns/jakartaee" version="6.0">
              <servlet><servlet-name>default</servlet-name><servlet-class>org.apache.catalina.servlets.DefaultServlet</servlet-class></servlet>
              <servlet-mapping><servlet-name>default</servlet-name><url-pattern>/</url-pattern></servlet-mapping>
              <welcome-file-list><welcome-file>index.html</welcome-file></welcome-file-list>
            </web-app>
            """);
        File.WriteAllText(Path.Combine(home, "conf", "logging.properties"), "handlers = java.util.logging.ConsoleHandler\n.level = INFO\n");
        return home;
    }

    [Fact]
    public async Task AWebAppIsBuiltDeployedToTomcatAndServesItsPages()
    {
        NeedsMaven();
        Assert.SkipUnless(File.Exists("/usr/share/tomcat10/lib/catalina.jar") && Directory.Exists(DebianMavenRepository + "/org/apache/tomcat/tomcat-servlet-api/10.1.60")
            && Directory.Exists(DebianMavenRepository + "/org/apache/maven/plugins/maven-war-plugin/3.3.2"), "needs tomcat10-common, libtomcat10-java and libmaven-war-plugin-java");
        // Set through the recording context, which also serves as the plug-in's Settings.
        _context.Recording.Values["tomcatHome"] = TomcatHome();
        Write(".mvn/maven.config", "-o -Dmaven.repo.local=" + DebianMavenRepository);
        // War packaging; the servlet API has provided scope, so it is on the compile classpath but
        // Tomcat supplies it at run time.
        Write("pom.xml", """
            <project xmlns="http://maven.apache.org/POM/4.0.0">
              <modelVersion>4.0.0</modelVersion>
              <groupId>demo</groupId>
              <artifactId>shop</artifactId>
              <version>1.0</version>
              <packaging>war</packaging>
              <properties>
                <maven.compiler.source>17</maven.compiler.source>
                <maven.compiler.target>17</maven.compiler.target>
              </properties>
              <dependencies>
                <dependency><groupId>org.apache.tomcat</groupId><artifactId>tomcat-servlet-api</artifactId><version>10.1.60</version><scope>provided</scope></dependency>
              </dependencies>
              <build>
                <plugins>
                  <plugin>
                    <artifactId>maven-clean-plugin</artifactId><version>3.2.0</version>
                    <dependencies><dependency><groupId>org.codehaus.plexus</groupId><artifactId>plexus-utils</artifactId><version>3.4.2</version></dependency></dependencies>
                  </plugin>
                  <plugin><artifactId>maven-war-plugin</artifactId><version>3.3.2</version></plugin>
                </plugins>
              </build>
            </project>
            """);
        Write("src/main/webapp/index.html", "<html><body>The shop's front page</body></html>");
        // The servlet answers /hello with its context path, which lets the test check where the
        // app was deployed.
        var servlet = Write("src/main/java/demo/Hello.java", """
            package demo;

            import java.io.IOException;
            import jakarta.servlet.annotation.WebServlet;
            import jakarta.servlet.http.*;

            @WebServlet("/hello")
            public class Hello extends HttpServlet {
                @Override
                protected void doGet(HttpServletRequest request, HttpServletResponse response) throws IOException {
                    response.getWriter().print("Hello from " + request.getContextPath());
                }
            }
            """);

        var web = _context.Get<IBuildProvider>("java-web");
        var build = new BuildContext(_context.Work, servlet);
        // An exact affinity is asserted for a servlet source in a war project; changing the
        // provider's scoring breaks this check.
        Assert.Equal(130, web.GetAffinity(build));
        var pane = new RecordingPane();
        // RunAsync is expected to print a line naming the app's URL; the regex takes it from the
        // pane, allowing any port, with the app at /shop/.
        Assert.Equal(0, await web.RunAsync(build, pane, default));
        var url = System.Text.RegularExpressions.Regex.Match(pane.Text, @"is running at (http://localhost:\d+/shop/)").Groups[1].Value;
        using var http = new HttpClient();
        // The servlet's context path has no trailing slash, so the expected text is "Hello from
        // /shop".
        Assert.Equal("Hello from /shop", await http.GetStringAsync(url + "hello"));
        // The root URL is served through the welcome file set in conf/web.xml.
        Assert.Contains("The shop's front page", await http.GetStringAsync(url));
    }

    [Fact]
    public async Task AGradleBuildOpensFromItsFilesThenAsGradleConfiguresIt()
    {
        Assert.SkipWhen(OperatingSystem.IsWindows(), "the Gradle stand-in is a shell script");
        Write("settings.gradle.kts", "rootProject.name = \"store\"\ninclude(\":app\")\n");
        Write("app/build.gradle.kts", "plugins {\n    application\n}\n");
        // The build's wrapper, a stand-in for Gradle: it answers the model query with a project the
        // build's scripts add (":generated"), which the files alone don't show.
        var wrapper = Write("gradlew", $$"""
            #!/bin/sh
            for argument in "$@"; do
              case "$argument" in -PtordaTiaModel=*) model="${argument#-PtordaTiaModel=}" ;; esac
            done
            cat > "$model" <<'JSON'
            {"name": "store", "projects": [
              {"path": ":", "directory": "{{_context.Work}}", "buildFile": "{{_context.Work}}/settings.gradle.kts", "dependencies": [], "application": false},
              {"path": ":app", "directory": "{{_context.Work}}/app", "buildFile": "{{_context.Work}}/app/build.gradle.kts", "dependencies": [], "application": true},
              {"path": ":generated", "directory": "{{_context.Work}}/generated", "buildFile": null, "dependencies": [], "application": false}]}
            JSON
            """);
        // The wrapper takes the file path from its -PtordaTiaModel= argument and writes the model
        // there, with the Work folder spliced in by the $$ raw string's {{...}} holes; it must be
        // executable by its owner before the plug-in can start it.
        File.SetUnixFileMode(wrapper, File.GetUnixFileMode(wrapper) | UnixFileMode.UserExecute);

        var gradle = _context.Get<IProjectSystem>("gradle");
        // RunContinuationsAsynchronously keeps the test's continuation off the thread that raises
        // TreeChanged, and TrySetResult lets later events pass without throwing.
        var changed = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        gradle.TreeChanged += folder => changed.TrySetResult(folder);
        // Flattens the tree, listing each node's name before its descendants'.
        static IEnumerable<string> Names(ProjectNode node) => node.Children.SelectMany(Names).Prepend(node.Name);

        // The first load reads the files alone, so it has "app" from include(":app") but not
        // ":generated"; only after TreeChanged for the Work folder does a reload show the
        // wrapper's extra project.
        var fromFiles = await gradle.LoadAsync(_context.Work, default);
        Assert.Contains("app", Names(fromFiles));
        Assert.DoesNotContain("generated", Names(fromFiles));
        Assert.Equal(_context.Work, await changed.Task.WaitAsync(TimeSpan.FromSeconds(30)));
        Assert.Contains("generated", Names(await gradle.LoadAsync(_context.Work, default)));
    }
}
