/*
 * Checks the rules the Java plug-in's jobs rest on, without a project or an IDE: build-output
 * parsers, Maven and Gradle build files, class files, MIDlet suite attributes and manifests,
 * device API lists, JAD property edits, Java source scanning, JavaFX module edits, runtime
 * discovery, test-event reading and server configuration. Each test writes what it needs under its
 * own temporary directory. xUnit builds a new instance for every test, so no test sees another's
 * files. Helpers feed text line by line into the code under test and flatten the results into
 * tuples, so one Assert.Equal compares a whole answer. Only the class-file test needs a JDK, and
 * it is skipped without one.
 */
using System.Text;
using TordaTia.Sdk;
using TestResult = TordaTia.Sdk.TestResult;

namespace TordaTia.Plugin.Java.Tests;

/// <summary>The rules the jobs rest on: output parsers, build files, class files, suite attributes, Java source edits.</summary>
public sealed class RulesTests : IDisposable
{
    /// <summary>
    /// Created once per instance, so each test gets a fresh directory.
    /// </summary>
    readonly string _root = Directory.CreateTempSubdirectory("java-rules").FullName;

    /// <summary>
    /// Removes the whole temporary tree after each test.
    /// </summary>
    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Creates any missing directories and turns every line ending into \n, so expected values
    /// match on Windows as well, then returns the full path for use in those expectations.
    /// </summary>
    string Write(string relative, string text)
    {
        var path = Path.Combine(_root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text.ReplaceLineEndings("\n"));
        return path;
    }

    /// <summary>
    /// Each line goes to ParseLine in order, and Complete is called after the last line so the
    /// parser can hand over anything it was still holding. The results become tuples, so path,
    /// position, severity and message are compared in one step.
    /// </summary>
    static List<(string? Path, int Line, int Column, BuildProblemSeverity Severity, string Message)> Parse(IBuildOutputParser parser, string output)
    {
        // Line endings are normalised first so no line reaches the parser with a trailing \r.
        var problems = output.ReplaceLineEndings("\n").Split('\n').SelectMany(parser.ParseLine).ToList();
        problems.AddRange(parser.Complete());
        return [.. problems.Select(p => (p.Path, p.Line, p.Column, p.Severity, p.Message))];
    }

    /// <summary>
    /// The caret line has eight spaces before the ^, so A.java's problem lands at column 9
    /// (1-based). B.java's warning ends the output with no caret after it, so its column stays 0.
    /// </summary>
    [Fact]
    public void OutputParsersPlaceJavacKotlinMavenAndAndroidProblems()
    {
        // javac: the caret gives the column; a problem the output ends on keeps none; relative paths resolve.
        Assert.Equal([("/src/A.java", 3, 9, BuildProblemSeverity.Error, "cannot find symbol"), (Path.Combine(_root, "B.java"), 7, 0, BuildProblemSeverity.Warning, "[deprecation] old")],
            Parse(new JavacOutputParser(_root), "/src/A.java:3: error: cannot find symbol\n    int x = y;\n        ^\nB.java:7: warning: [deprecation] old"));
        // Gradle: Kotlin's form, with the javac form still read.
        Assert.Equal([(Path.Combine(_root, "app/Main.kt"), 2, 9, BuildProblemSeverity.Error, "Unresolved reference 'foo'."), ("/x/App.java", 4, 0, BuildProblemSeverity.Error, "';' expected")],
            Parse(new GradleOutputParser(_root), "> Task :app:compileKotlin\ne: file://" + _root + "/app/Main.kt:2:9 Unresolved reference 'foo'.\n/x/App.java:4: error: ';' expected"));
        Assert.Equal([("/p/App.java", 3, 10, BuildProblemSeverity.Error, "';' expected")],
            Parse(new MavenOutputParser(), "[INFO] Compiling 1 source file\n[ERROR] /p/App.java:[3,10] ';' expected"));
        // Android: AAPT's resource errors, and the manifest merger's message on the line after its place.
        var layout = Write("app/src/main/res/layout/main.xml", "<LinearLayout/>");
        Assert.Equal([(layout, 12, 0, BuildProblemSeverity.Error, "attribute android:txt not found."), ("/a/AndroidManifest.xml", 5, 3, BuildProblemSeverity.Error, "Missing 'package' key attribute.")],
            Parse(new AndroidOutputParser(_root, [Path.Combine(_root, "app")]),
                layout + ":12: AAPT: error: attribute android:txt not found.\n/a/AndroidManifest.xml:5:3-20 Error:\n\tMissing 'package' key attribute."));
    }

    [Fact]
    public void MavenPomResolvesPropertiesAndReadsProfilesDependenciesAndSpringBoot()
    {
        var pom = MavenPom.Parse("""
            <project xmlns="http://maven.apache.org/POM/4.0.0">
              <parent><groupId>org.springframework.boot</groupId><artifactId>spring-boot-starter-parent</artifactId><version>3.5.6</version></parent>
              <groupId>demo</groupId><artifactId>shop</artifactId><version>2.1</version><packaging>war</packaging>
              <properties><junit.version>5.9.2</junit.version><exec.mainClass>demo.App</exec.mainClass></properties>
              <profiles><profile><id>dev</id></profile><profile><id>ci</id></profile></profiles>
              <dependencies>
                <dependency><groupId>org.junit.jupiter</groupId><artifactId>junit-jupiter</artifactId><version>${junit.version}</version><scope>test</scope></dependency>
                <dependency><groupId>demo</groupId><artifactId>core</artifactId><version>${project.version}</version></dependency>
              </dependencies>
              <build><plugins><plugin><groupId>org.springframework.boot</groupId><artifactId>spring-boot-maven-plugin</artifactId></plugin></plugins></build>
            </project>
            """, Path.Combine(_root, "pom.xml"));
        // The Spring Boot version comes from the spring-boot-starter-parent parent, the main class
        // from the exec.mainClass property, and the display name from the artifactId.
        Assert.Equal(("shop", "war", "demo.App", true, "3.5.6"), (pom.DisplayName, pom.Packaging, pom.MainClass, pom.IsSpringBoot, pom.SpringBootVersion));
        Assert.Equal(["dev", "ci"], pom.Profiles);
        // ${junit.version} resolves through the properties and ${project.version} to the pom's own
        // 2.1. The second dependency names no scope and comes back as compile.
        Assert.Equal([new MavenDependency("org.junit.jupiter", "junit-jupiter", "5.9.2", "test"), new MavenDependency("demo", "core", "2.1", "compile")], pom.Dependencies);
    }

    [Fact]
    public void GradleBuildReadsItsProjectsPluginsAndCatalogDependencies()
    {
        // The include inside a // comment must not add a module, so only :app and :web appear.
        Write("settings.gradle.kts", "rootProject.name = \"store\"\n// include(\":old\")\ninclude(\":app\", \":web\")\n");
        // The version catalog maps libs.guava to its module, and the version is looked up through
        // version.ref.
        Write("gradle/libs.versions.toml", "[versions]\nguava = \"33.0.0-jre\"\n[libraries]\nguava = { module = \"com.google.guava:guava\", version.ref = \"guava\" }\n");
        // Kotlin DSL: the application plugin with a mainClass, a catalog dependency and a project
        // dependency.
        Write("app/build.gradle.kts", "plugins {\n    application\n}\ndependencies {\n    implementation(libs.guava)\n    implementation(project(\":web\"))\n}\napplication {\n    mainClass = \"store.Main\"\n}\n");
        // Groovy DSL: the war plugin and the Spring Boot plugin, given with a version.
        Write("web/build.gradle", "plugins {\n    id 'war'\n    id 'org.springframework.boot' version '3.5.6'\n}\n");
        var (name, root, modules) = GradleBuild.Read(_root);
        // No build file sits at the root, so the root project's BuildFile is null, while its name
        // comes from rootProject.name.
        Assert.Equal(("store", null), (name, root.BuildFile));
        Assert.Equal([":app", ":web"], modules.Select(m => m.Path));
        var app = modules[0];
        Assert.Equal((true, "store.Main", false), (app.IsApplication, app.MainClass, app.IsWar));
        // libs.guava is reported with the catalog's module and version, under its implementation
        // configuration.
        Assert.Contains(app.Dependencies, d => d.Name == "com.google.guava:guava" && d.Version == "33.0.0-jre" && d.Configuration == "implementation");
        Assert.Equal((true, true, "3.5.6"), (modules[1].IsWar, modules[1].IsSpringBoot, modules[1].SpringBootVersion));
    }

    [Fact]
    public async Task ClassFileNamesAnEnumsConstantsInOrder()
    {
        // Skipped unless javac is installed at /usr/bin.
        Assert.SkipUnless(File.Exists("/usr/bin/javac"), "needs a JDK");
        Write("Colour.java", "public enum Colour { RED, GREEN, BLUE; static final int COUNT = 3; }");
        // Compiles in the temporary root; exit code 0 means Colour.class was written there.
        Assert.Equal(0, await ProcessRunner.RunAsync("javac", ["Colour.java"], _root));
        using (var enumFile = File.OpenRead(Path.Combine(_root, "Colour.class")))
            Assert.Equal(["RED", "GREEN", "BLUE"], ClassFile.EnumConstants(enumFile));
        using var notAClass = new MemoryStream(Encoding.ASCII.GetBytes("PK\u0003\u0004 not a class"));
        // Bytes that don't form a class file raise InvalidDataException instead of yielding a
        // list.
        Assert.Throws<InvalidDataException>(() => ClassFile.EnumConstants(notAClass));
    }

    [Fact]
    public void SuiteAttributesContinueLinesAndTheManifestWrapsAt72BytesWholeCharacters()
    {
        // Traced rules: a line starting with a space continues the previous value with that one
        // space removed, so "A long" and " one" join as "A long one". A line without a colon is
        // dropped, and so is the continuation after it. The second MIDlet-Name overwrites the
        // first, and its trailing space is trimmed.
        var attributes = MidletSuite.ParseAttributes("MIDlet-Name: Game\r\nMIDlet-Description: A long\r\n  one\r\nNo colon here\r\n continued nothing\r\nMIDlet-Name: Again ");
        Assert.Equal(new Dictionary<string, string> { ["MIDlet-Name"] = "Again", ["MIDlet-Description"] = "A long one" }, attributes);

        // é takes two bytes in UTF-8, so the 150-character value is 151 bytes, enough to wrap more
        // than once.
        var value = new string('x', 69) + "é" + new string('y', 80);
        var manifest = JavaMeToolkit.Manifest([new("Name", value)]);
        var lines = manifest.Split("\r\n");
        Assert.Equal("Manifest-Version: 1.0", lines[0]);
        // Every physical line, the version line included, stays within 72 UTF-8 bytes.
        Assert.All(lines, line => Assert.True(Encoding.UTF8.GetByteCount(line) <= 72));
        // "Name: " is 6 bytes, so the first line takes 66 of the 69 x's to reach exactly 72 bytes.
        Assert.Equal("Name: " + new string('x', 66), lines[1]);
        // The continuation opens with one space, then the 3 remaining x's and the whole two-byte
        // é, which is not split across lines.
        Assert.StartsWith(" xxxé", lines[2]);
        // Reading the manifest back joins the continuations and returns the original value
        // unchanged.
        Assert.Equal(value, MidletSuite.ParseAttributes(manifest)["Name"]);

        var jad = Write("Web.jad", "MIDlet-Jar-URL: http://example.com/Game.jar\n");
        // Load rejects a JAD whose MIDlet-Jar-URL is an http address with InvalidDataException.
        Assert.Throws<InvalidDataException>(() => MidletSuite.Load(jad));
        // A JAD whose jar can't be found raises FileNotFoundException.
        Assert.Throws<FileNotFoundException>(() => MidletSuite.Load(Write("Lost.jad", "MIDlet-Name: Lost\n")));
    }

    [Fact]
    public void DeviceApisAreReadOnceEachIgnoringCaseWithTheUnknownSetApart()
    {
        // Names match regardless of case and take the known spelling. The empty item between the
        // commas is skipped, the second jsr-184 is dropped as a duplicate, and Bluetooth, which
        // matches no known API, goes to unknown.
        var apis = JavaMeApis.Parse("jsr-184, JSR-75,, Bluetooth, JSR-184", out var unknown);
        Assert.Equal(["JSR-184", "JSR-75"], apis.Select(a => a.Name));
        Assert.Equal(["Bluetooth"], unknown);
        // Format joins the names with ", " in the order they were read.
        Assert.Equal("JSR-184, JSR-75", JavaMeApis.Format(apis));
        // A null list gives no APIs.
        Assert.Empty(JavaMeApis.Parse(null, out _));
        // An API with a MicroEmulator jar compiles against it; one without, against FreeJ2ME-Plus's classes.
        Assert.All(JavaMeApis.All, api => Assert.True((api.Jar is null) != (api.Packages is null)));
        // Every jar named by an API must appear in MicroEmuJars by file name.
        Assert.All(JavaMeApis.All.Where(a => a.Jar is not null), api => Assert.Contains(JavaMeApis.MicroEmuJars, f => f.FileName == api.Jar));
    }

    [Fact]
    public async Task MidletPropertiesWriteTheirChangesIntoTheJad()
    {
        var jad = Path.Combine(_root, "Game.jad");
        // Written with File.WriteAllText rather than Write, so the JAD has \r\n endings, and the
        // saved file keeps them.
        File.WriteAllText(jad, "MIDlet-Name: Game\r\nMIDlet-Vendor: Me\r\nMIDlet-Description: Old\r\n  text\r\nMIDlet-1: Game, , demo.Game\r\n");
        // An empty source file for demo.Game, the class named in MIDlet-1.
        Write("src/demo/Game.java", "");
        var properties = new MidletProjectProperties(MidletProject.Load(jad));
        // A present key gives its value. An absent MicroEdition-Configuration gives CLDC-1.1, and
        // an absent Ixsavia-Device-APIs gives an empty string.
        Assert.Equal(("Game", "CLDC-1.1", ""), (properties.GetValue("MIDlet-Name"), properties.GetValue("MicroEdition-Configuration"), properties.GetValue("Ixsavia-Device-APIs")));
        await properties.SaveAsync(new Dictionary<string, object>
        {
            ["MIDlet-Vendor"] = " You ",
            ["MIDlet-Description"] = "",
            ["MicroEdition-Profile"] = "MIDP-2.1",
        }, default);
        // Traced: the vendor is trimmed to "You" and stays in its place. The empty description
        // removes the key together with its continuation line. The new MicroEdition-Profile is
        // added at the end, and the untouched lines keep their order.
        Assert.Equal("MIDlet-Name: Game\r\nMIDlet-Vendor: You\r\nMIDlet-1: Game, , demo.Game\r\nMicroEdition-Profile: MIDP-2.1\r\n", File.ReadAllText(jad));
    }

    [Fact]
    public void JavaSourceReadsPastCommentsAndStringsAndAddsImportsWhereTheyGo()
    {
        const string code = """"
            package demo;

            import java.util.List;

            /* void save() { */
            class Form {
                String text = "void save() {";
                char brace = '{';
                String block = """
                    save() { }
                    """;
                void load() { save(); }
                void save() throws Exception {
                    load();
                }
            }
            """";
        // Code returns the text with comments and with string, char and text-block contents
        // blanked, at unchanged length, so an offset found in it is the same offset in the source.
        var blank = JavaSource.Code(code);
        Assert.Equal(code.Length, blank.Length);
        // The decoy "save() {" in the block comment, in the string and in the text block must all
        // be gone before the real declaration.
        Assert.DoesNotContain("save() {", blank[..blank.IndexOf("void save() throws", StringComparison.Ordinal)]);
        var body = JavaSource.MethodBody(code, "Form", "save");
        // MethodBody finds the method by class and name past every decoy and returns the offset
        // just after its opening brace, which here follows throws Exception.
        Assert.Equal(code.IndexOf("throws Exception {", StringComparison.Ordinal) + "throws Exception {".Length, body);
        // From there, BodyOffset moves past the line break and the indentation to where the first
        // statement, load();, starts.
        Assert.Equal(code.IndexOf("load();\n    }", StringComparison.Ordinal), JavaSource.BodyOffset(code, body!.Value));
        // An absent method or class gives null rather than an offset.
        Assert.Null(JavaSource.MethodBody(code, "Form", "close"));
        Assert.Null(JavaSource.MethodBody(code, "Other", "save"));

        // Assert.Same checks that the very same string object comes back. No import is added for
        // java.lang, for the file's own package demo, or for a class already imported.
        Assert.Same(code, JavaSource.EnsureImport(code, "java.lang.String"));
        Assert.Same(code, JavaSource.EnsureImport(code, "demo.Helper"));
        Assert.Same(code, JavaSource.EnsureImport(code, "java.util.List"));
        // A new import goes right after the last existing one, before the blank line that closes
        // the import block.
        Assert.Contains("import java.util.List;\nimport java.util.Map;\n\n/*", JavaSource.EnsureImport(code, "java.util.Map"));
        // With no imports, the new import gets a blank line on each side, after the package line.
        Assert.Equal("package a;\n\nimport b.C;\n\nclass D { }", JavaSource.EnsureImport("package a;\n\nclass D { }", "b.C"));
        var wildcard = code.Replace("java.util.List", "java.util.*");
        // The wildcard import java.util.* already covers java.util.Map.
        Assert.Same(wildcard, JavaSource.EnsureImport(wildcard, "java.util.Map"));
    }

    [Fact]
    public void JavaFxModulesAreAddedToKotlinAndGroovyGradleBuilds()
    {
        // Kotlin form: the module is added to the modules(...) call's arguments.
        Assert.Equal("javafx {\n    modules(\"javafx.controls\", \"javafx.web\")\n}",
            JavaFxModules.AddToGradle("javafx {\n    modules(\"javafx.controls\")\n}", "javafx.web"));
        // Groovy form: the module is added to the list, keeping the quote style and spacing it
        // finds.
        Assert.Equal("javafx {\n    modules = [ 'javafx.controls', 'javafx.media' ]\n}",
            JavaFxModules.AddToGradle("javafx {\n    modules = [ 'javafx.controls' ]\n}", "javafx.media"));
        const string has = "javafx { modules = ['javafx.web'] }";
        // A module that is already listed leaves the same string object.
        Assert.Same(has, JavaFxModules.AddToGradle(has, "javafx.web"));
        // ModuleOf maps a qualified class name to its JavaFX module; the bare name Button gives
        // null.
        Assert.Equal(("javafx.web", null), (JavaFxModules.ModuleOf("javafx.scene.web.WebView"), JavaFxModules.ModuleOf("Button")));
    }

    [Fact]
    public void RuntimesAreReadFromTheirReleaseFileAndNamedAsTheLanguageServerNamesThem()
    {
        // Traced: 1.8.0_392 uses the old 1.x scheme and gives 8, 17.0.15 gives 17, a bare 21 gives
        // 21, and text that isn't a version gives 0.
        Assert.Equal([8, 17, 21, 0], new[] { "1.8.0_392", "17.0.15", "21", "abc" }.Select(JavaRuntimes.Major));
        var jdk = Path.Combine(_root, "jdk-17");
        Write("jdk-17/release", "IMPLEMENTOR=\"Test\"\nJAVA_VERSION=\"17.0.9\"\n");
        // The release file alone is not enough: without bin/java, Read returns null.
        Assert.Null(JavaRuntimes.Read(jdk));
        // The launcher's name depends on the operating system: java.exe on Windows, java
        // elsewhere.
        Write("jdk-17/bin/" + (OperatingSystem.IsWindows() ? "java.exe" : "java"), "");
        // The name is JavaSE-17, and the version is JAVA_VERSION's value without its quotes.
        Assert.Equal(new JavaRuntimes.Runtime("JavaSE-17", jdk, "17.0.9"), JavaRuntimes.Read(jdk));
        Write("jdk-8/release", "JAVA_VERSION=\"1.8.0_392\"\n");
        Write("jdk-8/bin/" + (OperatingSystem.IsWindows() ? "java.exe" : "java"), "");
        // The JDK folder given twice is reported once, and the missing none folder is not reported
        // at all.
        var found = JavaRuntimes.Find(detect: false, [Path.Combine(_root, "jdk-8"), jdk, jdk, Path.Combine(_root, "none")]);
        // Only results under the temporary root are compared. JDK 8 is named JavaSE-1.8, after its
        // 1.x version.
        Assert.Equal(["JavaSE-1.8", "JavaSE-17"], found.Where(r => r.Path.StartsWith(_root, StringComparison.Ordinal)).Select(r => r.Name));
    }

    sealed class Sink : ITestRunSink
    {
        /// <summary>
        /// Events are kept in arrival order, one string per start or finish.
        /// </summary>
        public List<string> Events { get; } = [];
        public void Started(string id) => Events.Add("started " + id);
        /// <summary>
        /// Records outcome, id and line, so the line of a merged result shows up in the comparison.
        /// </summary>
        public void Finished(TestResult result) => Events.Add($"{result.Outcome} {result.Id} {result.Line}");
    }

    [Fact]
    public void TestSourcesGradleEventsAndServerLinesAreReadAsTheRunsNeedThem()
    {
        // Only @Test and @ParameterizedTest methods become tests; helper() has neither and is left
        // out.
        var tests = JUnitProvider.ParseTestClass(
            "package shop;\n\nclass CartTest {\n    @Test\n    void adds() { }\n    void helper() { }\n    @ParameterizedTest @ValueSource(ints = 1)\n    void counts(int n) { }\n}\n",
            "/p/src/test/java/shop/CartTest.java", "shop");
        // Ids take the form package.Class#method, and the lines are the 1-based lines of the
        // method declarations, 5 and 8.
        Assert.Equal([("shop.CartTest#adds", 5), ("shop.CartTest#counts", 8)], tests.Select(t => (t.Id, t.Line)));

        // Gradle's events: a parameterized test's runs merge into one result, failed if any failed.
        var sink = new Sink();
        Write("src/test/java/shop/CartTest.java", "");
        // Reads Gradle's JSON test events one line at a time and reports them to the sink.
        var events = new JUnitProvider.GradleEvents(sink, _root);
        foreach (var line in new[]
        {
            """{"event": "started", "className": "shop.CartTest", "name": "counts(int)[1]"}""",
            """{"event": "finished", "className": "shop.CartTest", "name": "counts(int)[1]", "outcome": "SUCCESS"}""",
            """{"event": "started", "className": "shop.CartTest", "name": "counts(int)[2]"}""",
            """{"event": "finished", "className": "shop.CartTest", "name": "counts(int)[2]", "outcome": "FAILURE", "stackTrace": "java.lang.AssertionError\n\tat shop.CartTest.counts(CartTest.java:8)"}""",
            "not json",
            """{"event": "finished", "className": "shop.CartTest", "name": "adds()", "outcome": "SKIPPED"}""",
        })
            events.Read(line);
        events.Complete();
        Assert.Equal(["started shop.CartTest#counts", "Failed shop.CartTest#counts 8", "Skipped shop.CartTest#adds 0"], sink.Events);

        // The URL is built from the port and the context path; a log line that names no context
        // path gets /.
        Assert.Equal("http://localhost:8081/api/", SpringBootProvider.StartedUrl("o.s.b.w.e.tomcat.TomcatWebServer : Tomcat started on port 8081 (http) with context path '/api/'"));
        Assert.Equal("http://localhost:8080/", SpringBootProvider.StartedUrl("Netty started on port(s): 8080 (http)"));
        // An "initialized" line is not a start, so it yields no URL.
        Assert.Null(SpringBootProvider.StartedUrl("Tomcat initialized with port 8080 (http)"));

        var server = TomcatInstance.ServerXml("""
            <Server port="8005" shutdown="SHUTDOWN">
              <Service name="Catalina">
                <Connector port="8080" protocol="HTTP/1.1"/>
                <Connector port="8009" protocol="AJP/1.3"/>
                <Engine name="Catalina" defaultHost="localhost"/>
              </Service>
            </Server>
            """, new TomcatPorts(9090, 9005, 9000));
        // The shutdown port 8005 becomes 9005, and the HTTP connector's 8080 becomes 9090.
        Assert.Contains("port=\"9005\"", server);
        Assert.Contains("port=\"9090\"", server);
        // The AJP connector is removed altogether.
        Assert.DoesNotContain("AJP", server);
    }
}
