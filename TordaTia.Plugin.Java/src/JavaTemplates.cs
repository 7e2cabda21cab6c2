/*
 * Builds the new-project wizard's Java templates and, when one runs, writes a starter project into
 * the request's directory. Each public list pairs a Maven and a Gradle variant of one kind of
 * project, made by Template around a writer method. When a template runs, it derives the package
 * from the project name and calls the writer. The writer puts each file down through Write and
 * returns the path of the source file to open. Template then checks whether the writer left a
 * settings.gradle.kts, and if so tries to add a Gradle wrapper before reporting success.
 */
using System.Text;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Java;

/// <summary>The new-project wizard's Java templates: applications, web applications on Tomcat, and Spring Boot applications, each with Maven or Gradle.</summary>
internal static class JavaTemplates
{
    /// <summary>The Spring Boot a new project starts on.</summary>
    internal const string SpringBoot = "3.5.6";
    /// <summary>
    /// The JUnit Jupiter version both application builds test with; the Gradle build names it only
    /// for junit-jupiter and leaves junit-platform-launcher unversioned.
    /// </summary>
    internal const string JUnit = "5.13.4";
    /// <summary>
    /// The Jakarta Servlet API version both web builds compile against, also shown in the web
    /// templates' descriptions.
    /// </summary>
    internal const string ServletApi = "6.0.0";

    /// <summary>Java applications.</summary>
    public static IEnumerable<ProjectTemplate> All(IPluginSettings settings, GradleBuildProvider gradle) =>
    [
        Template(gradle, "java.maven", "Java Application (Maven)", "Java", ProjectTemplateIcon.Console, "J", "JavaApplication", 0,
            "A Java program with a main class and a JUnit test, built with Maven",
            (request, package) => MavenApplication(request, package, Release(settings))),
        Template(gradle, "java.gradle", "Java Application (Gradle)", "Java", ProjectTemplateIcon.Console, "J", "JavaApplication", 10,
            "A Java program with a main class and a JUnit test, built with Gradle",
            (request, package) => GradleApplication(request, package, Release(settings))),
    ];

    /// <summary>Web applications, run on Tomcat.</summary>
    public static IEnumerable<ProjectTemplate> Web(GradleBuildProvider gradle) =>
    [
        Template(gradle, "java.web.maven", "Web Application (Maven)", "Java/Web", ProjectTemplateIcon.Web, "war", "WebApplication", 0,
            $"A servlet and a JSP page (Jakarta Servlet {ServletApi}), packaged as a war with Maven and run on Tomcat",
            (request, package) => WebApplication(request, package, maven: true)),
        Template(gradle, "java.web.gradle", "Web Application (Gradle)", "Java/Web", ProjectTemplateIcon.Web, "war", "WebApplication", 10,
            $"A servlet and a JSP page (Jakarta Servlet {ServletApi}), packaged as a war with Gradle and run on Tomcat",
            (request, package) => WebApplication(request, package, maven: false)),
    ];

    /// <summary>Spring Boot web applications.</summary>
    public static IEnumerable<ProjectTemplate> SpringBootTemplates(GradleBuildProvider gradle) =>
    [
        Template(gradle, "java.springboot.maven", "Spring Boot Application (Maven)", "Java/Spring Boot", ProjectTemplateIcon.Web, "SB", "DemoApplication", 0,
            $"A Spring Boot {SpringBoot} web application with one REST endpoint, built with Maven",
            (request, package) => SpringBootApplication(request, package, maven: true)),
        Template(gradle, "java.springboot.gradle", "Spring Boot Application (Gradle)", "Java/Spring Boot", ProjectTemplateIcon.Web, "SB", "DemoApplication", 10,
            $"A Spring Boot {SpringBoot} web application with one REST endpoint, built with Gradle",
            (request, package) => SpringBootApplication(request, package, maven: false)),
    ];

    /// <summary>
    /// A template that writes its files and returns the one to open; a Gradle build also gets a
    /// Gradle wrapper when a Gradle is found (without one, the files stay and it still succeeds).
    /// </summary>
    private static ProjectTemplate Template(GradleBuildProvider gradle, string id, string name, string category,
        ProjectTemplateIcon icon, string badge, string defaultName, int order, string description,
        Func<ProjectTemplateRequest, string, string> write)
    {
        // The delegate is what the wizard runs; everything inside it happens per project, not when
        // the template list is built.
        var template = new ProjectTemplate(id, name, category, async (request, output, cancellationToken) =>
        {
            // The package is computed once and passed to the writer, so the build file, the
            // folders and each Java file's package line all agree.
            var package = AndroidTemplates.PackageName(request.Name);
            // The files must be written first, because the wrapper step that follows decides what
            // to do by looking at them.
            var main = write(request, package);
            // Only the Gradle writers create settings.gradle.kts, so its presence is how a Maven
            // project skips the wrapper step.
            if (File.Exists(Path.Combine(request.ProjectDirectory, "settings.gradle.kts")))
            {
                // A null result is treated as no Gradle found; any other value is run as the
                // Gradle executable.
                var gradleExe = await gradle.EnsureGradleAsync(request.ProjectDirectory, output, cancellationToken);
                // Without Gradle the project files stay as written and the template still reports
                // success; only a hint is printed.
                if (gradleExe is null)
                {
                    output.WriteLine("Gradle wasn't found, so there's no wrapper (gradlew). Install Gradle, or set it in Tools › Options › Java, to build.");
                }
                else if (await ProcessRunner.RunAsync(gradleExe, ["wrapper", "--quiet"], request.ProjectDirectory, output, cancellationToken) != 0)
                {
                    // A non-zero exit code from "gradle wrapper --quiet" is reported but not
                    // treated as failure, so the result below is still true.
                    output.WriteLine("Adding the Gradle wrapper didn't finish; the project builds with your Gradle instead.");
                }
            }
            output.WriteLine($"Made {request.Name} ({package}).");
            // The result always reports success and names the path the writer returned, the file
            // the wizard opens.
            return new ProjectTemplateResult(true, main);
        })
        {
            Description = description,
            Icon = icon,
            Badge = badge,
            DefaultName = defaultName,
        };
        template.Order = order;
        return template;
    }

    /// <summary>The Java release new projects compile for: the Java builds run on (JAVA_HOME, or java on the PATH), else the newest found, else 17.</summary>
    internal static int Release(IPluginSettings settings)
    {
        // A non-null major version here wins outright, ahead of any runtimes found through the
        // settings.
        if (WebViewJdk.DefaultMajor() is { } major)
        {
            return major;
        }
        // The "runtimes" setting holds ';'-separated folders; empty entries are dropped and each
        // one is trimmed, so "a; ;b" gives two folders.
        var folders = settings.GetString("runtimes").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Each runtime found gives its major version and the largest is kept; DefaultIfEmpty(0)
        // turns an empty list into 0 rather than letting Max throw. For majors 11 and 21 the
        // result is 21.
        var newest = JavaRuntimes.Find(settings.GetBool("detectRuntimes"), folders).Select(r => JavaRuntimes.Major(r.Version)).DefaultIfEmpty(0).Max();
        // 0 means nothing was found, so the release falls back to 17.
        return newest > 0 ? newest : 17;
    }

    /// <summary>
    /// Unlike the web and Spring Boot writers, the application writers take the release from the
    /// caller, so the compiled Java level follows the runtimes found.
    /// </summary>
    internal static string MavenApplication(ProjectTemplateRequest request, string package, int release)
    {
        var directory = request.ProjectDirectory;
        // The $$ raw string interpolates only {{...}}, so single braces stay literal; that matters
        // most in the Kotlin build scripts. The groupId is the package without its last segment:
        // "com.example.app" gives "com.example".
        Write(directory, "pom.xml", $$"""
            <?xml version="1.0" encoding="UTF-8"?>
            <project xmlns="http://maven.apache.org/POM/4.0.0"
                     xmlns:xsi="http://www.w3.org/2001/XMLSchema-instance"
                     xsi:schemaLocation="http://maven.apache.org/POM/4.0.0 https://maven.apache.org/xsd/maven-4.0.0.xsd">
                <modelVersion>4.0.0</modelVersion>

                <groupId>{{package[..package.LastIndexOf('.')]}}</groupId>
                <artifactId>{{ArtifactId(request.Name)}}</artifactId>
                <version>1.0-SNAPSHOT</version>
                <name>{{Xml(request.Name)}}</name>

                <properties>
                    <maven.compiler.release>{{release}}</maven.compiler.release>
                    <project.build.sourceEncoding>UTF-8</project.build.sourceEncoding>
                    <exec.mainClass>{{package}}.App</exec.mainClass>
                </properties>

                <dependencies>
                    <dependency>
                        <groupId>org.junit.jupiter</groupId>
                        <artifactId>junit-jupiter</artifactId>
                        <version>{{JUnit}}</version>
                        <scope>test</scope>
                    </dependency>
                </dependencies>
            </project>
            """);
        // Maven builds into target/, so that is all the ignore file lists.
        Write(directory, ".gitignore", "target/");
        // Maven and Gradle share the same source layout, so both application writers hand the same
        // folders to Sources.
        return Sources(directory, Path.Combine("src", "main", "java"), Path.Combine("src", "test", "java"), package);
    }

    internal static string GradleApplication(ProjectTemplateRequest request, string package, int release)
    {
        var directory = request.ProjectDirectory;
        // The artifact id contains only lowercase letters, digits and '-', so it can sit inside
        // the Kotlin string quotes without escaping.
        Write(directory, "settings.gradle.kts", $"rootProject.name = \"{ArtifactId(request.Name)}\"");
        // The Gradle build sets the Java level through a toolchain, and the application plugin's
        // mainClass plays the part that exec.mainClass plays in the Maven build.
        Write(directory, "build.gradle.kts", $$"""
            plugins {
                application
            }

            repositories {
                mavenCentral()
            }

            dependencies {
                testImplementation("org.junit.jupiter:junit-jupiter:{{JUnit}}")
                testRuntimeOnly("org.junit.platform:junit-platform-launcher")
            }

            java {
                toolchain {
                    languageVersion = JavaLanguageVersion.of({{release}})
                }
            }

            application {
                mainClass = "{{package}}.App"
            }

            tasks.test {
                useJUnitPlatform()
            }
            """);
        // Gradle keeps its cache in .gradle/ and its output in build/; Write turns the \n into the
        // file's only line break anyway.
        Write(directory, ".gitignore", ".gradle/\nbuild/");
        return Sources(directory, Path.Combine("src", "main", "java"), Path.Combine("src", "test", "java"), package);
    }

    /// <summary>App.java, with a greeting its test checks.</summary>
    private static string Sources(string directory, string main, string test, string package)
    {
        // Package segments become nested folders: "com.example.app" gives com/example/app, under
        // both the main and test roots.
        var folder = Path.Combine(package.Split('.'));
        // The test calls App.greeting("Java") and expects "Hello, Java!", so any change to the
        // greeting in App.java must be matched here.
        Write(directory, Path.Combine(test, folder, "AppTest.java"), $$"""
            package {{package}};

            import static org.junit.jupiter.api.Assertions.assertEquals;

            import org.junit.jupiter.api.Test;

            class AppTest {
                @Test
                void greetsByName() {
                    assertEquals("Hello, Java!", App.greeting("Java"));
                }
            }
            """);
        // App.java is written last and its path is returned, making it the file that opens. The
        // test above only reaches greeting because both classes share one package and the method
        // is package-private.
        return Write(directory, Path.Combine(main, folder, "App.java"), $$"""
            package {{package}};

            public class App {
                static String greeting(String name) {
                    return "Hello, " + name + "!";
                }

                public static void main(String[] args) {
                    System.out.println(greeting(args.length > 0 ? args[0] : "Java"));
                }
            }
            """);
    }

    /// <summary>
    /// Both web variants compile for Java 17 whatever runtimes are installed, and get the servlet
    /// API only at compile time ("provided" in Maven, compileOnly in Gradle).
    /// </summary>
    internal static string WebApplication(ProjectTemplateRequest request, string package, bool maven)
    {
        var directory = request.ProjectDirectory;
        var artifact = ArtifactId(request.Name);
        if (maven)
        {
            // The war packaging makes Maven produce a web archive; the Gradle branch gets the same
            // from its war plugin.
            Write(directory, "pom.xml", $$"""
                <?xml version="1.0" encoding="UTF-8"?>
                <project xmlns="http://maven.apache.org/POM/4.0.0"
                         xmlns:xsi="http://www.w3.org/2001/XMLSchema-instance"
                         xsi:schemaLocation="http://maven.apache.org/POM/4.0.0 https://maven.apache.org/xsd/maven-4.0.0.xsd">
                    <modelVersion>4.0.0</modelVersion>

                    <groupId>{{package[..package.LastIndexOf('.')]}}</groupId>
                    <artifactId>{{artifact}}</artifactId>
                    <version>1.0-SNAPSHOT</version>
                    <packaging>war</packaging>
                    <name>{{Xml(request.Name)}}</name>

                    <properties>
                        <maven.compiler.release>17</maven.compiler.release>
                        <project.build.sourceEncoding>UTF-8</project.build.sourceEncoding>
                    </properties>

                    <dependencies>
                        <dependency>
                            <groupId>jakarta.servlet</groupId>
                            <artifactId>jakarta.servlet-api</artifactId>
                            <version>{{ServletApi}}</version>
                            <scope>provided</scope>
                        </dependency>
                    </dependencies>
                </project>
                """);
            Write(directory, ".gitignore", "target/");
        }
        else
        {
            Write(directory, "settings.gradle.kts", $"rootProject.name = \"{artifact}\"");
            Write(directory, "build.gradle.kts", $$"""
                plugins {
                    war
                }

                repositories {
                    mavenCentral()
                }

                dependencies {
                    compileOnly("jakarta.servlet:jakarta.servlet-api:{{ServletApi}}")
                }

                java {
                    toolchain {
                        languageVersion = JavaLanguageVersion.of(17)
                    }
                }
                """);
            Write(directory, ".gitignore", ".gradle/\nbuild/");
        }

        // src/main/webapp is the web content root both the Maven war packaging and the Gradle war
        // plugin read by default.
        var webapp = Path.Combine("src", "main", "webapp");
        // The welcome file makes the context root serve index.jsp.
        Write(directory, Path.Combine(webapp, "WEB-INF", "web.xml"), $$"""
            <?xml version="1.0" encoding="UTF-8"?>
            <web-app xmlns="https://jakarta.ee/xml/ns/jakartaee"
                     xmlns:xsi="http://www.w3.org/2001/XMLSchema-instance"
                     xsi:schemaLocation="https://jakarta.ee/xml/ns/jakartaee https://jakarta.ee/xml/ns/jakartaee/web-app_6_0.xsd"
                     version="6.0">
                <display-name>{{Xml(request.Name)}}</display-name>
                <welcome-file-list>
                    <welcome-file>index.jsp</welcome-file>
                </welcome-file-list>
            </web-app>
            """);
        // The project name is XML-escaped here because it is placed in HTML text and a title.
        Write(directory, Path.Combine(webapp, "index.jsp"), $$"""
            <%@ page contentType="text/html;charset=UTF-8" %>
            <!DOCTYPE html>
            <html>
            <head><title>{{Xml(request.Name)}}</title></head>
            <body>
            <h1>{{Xml(request.Name)}}</h1>
            <p>Served by <%= application.getServerInfo() %>. <a href="hello">Ask the servlet</a>.</p>
            </body>
            </html>
            """);
        // The servlet's @WebServlet("/hello") matches the relative "hello" link in index.jsp, so
        // the page's link reaches it. This servlet is the file opened after creation.
        return Write(directory, Path.Combine("src", "main", "java", Path.Combine(package.Split('.')), "HelloServlet.java"), $$"""
            package {{package}};

            import java.io.IOException;

            import jakarta.servlet.annotation.WebServlet;
            import jakarta.servlet.http.HttpServlet;
            import jakarta.servlet.http.HttpServletRequest;
            import jakarta.servlet.http.HttpServletResponse;

            @WebServlet("/hello")
            public class HelloServlet extends HttpServlet {
                @Override
                protected void doGet(HttpServletRequest request, HttpServletResponse response) throws IOException {
                    response.setContentType("text/plain;charset=UTF-8");
                    response.getWriter().println("Hello from " + request.getContextPath() + "!");
                }
            }
            """);
    }

    /// <summary>
    /// Spring Boot projects also compile for Java 17 always; the Boot version comes from the
    /// SpringBoot constant in both builds.
    /// </summary>
    internal static string SpringBootApplication(ProjectTemplateRequest request, string package, bool maven)
    {
        var directory = request.ProjectDirectory;
        var artifact = ArtifactId(request.Name);
        if (maven)
        {
            // Inheriting spring-boot-starter-parent supplies the versions, which is why the
            // starters below name none.
            Write(directory, "pom.xml", $$"""
                <?xml version="1.0" encoding="UTF-8"?>
                <project xmlns="http://maven.apache.org/POM/4.0.0"
                         xmlns:xsi="http://www.w3.org/2001/XMLSchema-instance"
                         xsi:schemaLocation="http://maven.apache.org/POM/4.0.0 https://maven.apache.org/xsd/maven-4.0.0.xsd">
                    <modelVersion>4.0.0</modelVersion>

                    <parent>
                        <groupId>org.springframework.boot</groupId>
                        <artifactId>spring-boot-starter-parent</artifactId>
                        <version>{{SpringBoot}}</version>
                        <relativePath/>
                    </parent>

                    <groupId>{{package[..package.LastIndexOf('.')]}}</groupId>
                    <artifactId>{{artifact}}</artifactId>
                    <version>0.0.1-SNAPSHOT</version>
                    <name>{{Xml(request.Name)}}</name>

                    <properties>
                        <java.version>17</java.version>
                    </properties>

                    <dependencies>
                        <dependency>
                            <groupId>org.springframework.boot</groupId>
                            <artifactId>spring-boot-starter-web</artifactId>
                        </dependency>
                        <dependency>
                            <groupId>org.springframework.boot</groupId>
                            <artifactId>spring-boot-starter-test</artifactId>
                            <scope>test</scope>
                        </dependency>
                    </dependencies>

                    <build>
                        <plugins>
                            <plugin>
                                <groupId>org.springframework.boot</groupId>
                                <artifactId>spring-boot-maven-plugin</artifactId>
                            </plugin>
                        </plugins>
                    </build>
                </project>
                """);
            Write(directory, ".gitignore", "target/");
        }
        else
        {
            Write(directory, "settings.gradle.kts", $"rootProject.name = \"{artifact}\"");
            // Gradle has no parent POM, so the dependency-management plugin supplies the starters'
            // versions in its place.
            Write(directory, "build.gradle.kts", $$"""
                plugins {
                    java
                    id("org.springframework.boot") version "{{SpringBoot}}"
                    id("io.spring.dependency-management") version "1.1.7"
                }

                java {
                    toolchain {
                        languageVersion = JavaLanguageVersion.of(17)
                    }
                }

                repositories {
                    mavenCentral()
                }

                dependencies {
                    implementation("org.springframework.boot:spring-boot-starter-web")
                    testImplementation("org.springframework.boot:spring-boot-starter-test")
                    testRuntimeOnly("org.junit.platform:junit-platform-launcher")
                }

                tasks.withType<Test> {
                    useJUnitPlatform()
                }
                """);
            Write(directory, ".gitignore", ".gradle/\nbuild/");
        }

        var folder = Path.Combine(package.Split('.'));
        // The application name is the artifact id, the same value the build file uses for the
        // project.
        Write(directory, Path.Combine("src", "main", "resources", "application.properties"), $"spring.application.name={artifact}");
        // The controller answers GET "/" with a greeting; without a name parameter it uses
        // "Spring".
        Write(directory, Path.Combine("src", "main", "java", folder, "HelloController.java"), $$"""
            package {{package}};

            import org.springframework.web.bind.annotation.GetMapping;
            import org.springframework.web.bind.annotation.RequestParam;
            import org.springframework.web.bind.annotation.RestController;

            @RestController
            public class HelloController {
                @GetMapping("/")
                public String hello(@RequestParam(defaultValue = "Spring") String name) {
                    return "Hello, " + name + "!";
                }
            }
            """);
        // Application.java, not the controller, is returned as the file to open.
        return Write(directory, Path.Combine("src", "main", "java", folder, "Application.java"), $$"""
            package {{package}};

            import org.springframework.boot.SpringApplication;
            import org.springframework.boot.autoconfigure.SpringBootApplication;

            @SpringBootApplication
            public class Application {
                public static void main(String[] args) {
                    SpringApplication.run(Application.class, args);
                }
            }
            """);
    }

    /// <summary>A Maven artifact id from a project name: lowercase, with runs of anything but letters and digits as one '-': "My Web App" gives "my-web-app".</summary>
    internal static string ArtifactId(string name)
    {
        var text = new StringBuilder();
        // The name is lowercased before filtering, so only lowercase ASCII letters and digits
        // survive.
        foreach (var c in name.ToLowerInvariant())
        {
            // Non-ASCII letters count as separators, so "Café" gives "caf". A separator is added
            // only after some text and never twice in a row, so leading runs vanish: "  C# Tool!"
            // gives "c-tool-".
            if (char.IsAsciiLetterOrDigit(c)) text.Append(c);
            else if (text.Length > 0 && text[^1] != '-') text.Append('-');
        }
        // The trim removes a '-' left by trailing symbols, turning "c-tool-" into "c-tool".
        var id = text.ToString().Trim('-');
        // A name with no ASCII letters or digits, or an empty one, becomes "app", so a build file
        // never gets an empty id.
        return id.Length > 0 ? id : "app";
    }

    /// <summary>
    /// Replaces the characters that are special in XML (&lt;, &gt;, &amp;, quotes) with entities,
    /// for names placed in the POMs, web.xml and the JSP.
    /// </summary>
    private static string Xml(string text) => System.Security.SecurityElement.Escape(text)!;

    /// <summary>
    /// Overwrites any file already at the path, and returns the full path so writers can hand back
    /// the file to open.
    /// </summary>
    private static string Write(string directory, string relative, string text)
    {
        var path = Path.Combine(directory, relative);
        // Creates every missing folder on the way, so writers never have to make the package
        // folders themselves.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // LF endings, exactly one trailing newline, UTF-8 without a byte order mark.
        File.WriteAllText(path, text.ReplaceLineEndings("\n").TrimEnd('\n') + "\n", new UTF8Encoding(false));
        return path;
    }
}
