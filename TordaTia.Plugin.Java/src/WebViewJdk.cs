using System.Text.RegularExpressions;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Java;

// A project whose WebView is JavaFX's (javafx-web) needs the JDK's jdk.jsobject, which JDK 24 and later leave out; the same project under a JavaFX that lets it off the module still runs under a new JDK. Only that dependency decides the JDK, never the JavaFX version alone, or a project already on the newer module stack would be pointed at an older JDK for nothing.
internal static partial class WebViewJdk
{
    // The first JDK without jdk.jsobject.
    private const int WithoutJsObject = 24;

    // javafx-web is the WebView's only home; a project free of it leaves the decision to the build.
    internal static bool UsesWebView(string buildText) => buildText.Contains("javafx-web", StringComparison.Ordinal) || buildText.Contains("javafx.web", StringComparison.Ordinal);

    /// <summary>
    /// The pom property is tried first, then the javafx-controls dependency, then a Gradle javafx
    /// block; 21.0.2 gives 21, and a version that doesn't start with a number gives null.
    /// </summary>
    internal static int? JavaFxMajor(string buildText) => (PomProperty().Match(buildText) is { Success: true } property ? property.Groups[1].Value
            : PomDependency().Match(buildText) is { Success: true } amongDependencies ? amongDependencies.Groups[1].Value
            : GradleVersion().Match(buildText) is { Success: true } gradle ? gradle.Groups[1].Value : null)
        is { } version && int.TryParse(version.Split('.')[0], out var major) ? major : null;

    // Keeps a default JDK that already fits, otherwise the newest installed that lands inside the range the WebView's jdk.jsobject spans, preferring the one JavaFX records as built for.
    internal static (bool Adjust, JavaRuntimes.Runtime? Runtime) Choose(string buildText, int? defaultMajor, IReadOnlyList<JavaRuntimes.Runtime> installed)
    {
        // An unknown default JDK counts as not fitting, because a null defaultMajor makes the
        // lifted comparison false.
        if (!UsesWebView(buildText) || JavaFxMajor(buildText) is not { } javaFx || javaFx >= WithoutJsObject || defaultMajor < WithoutJsObject)
        {
            return (false, null);
        }
        // JavaFX 21 and later take a JDK of at least 17, earlier ones at least 11; either stays below the first JDK without jdk.jsobject.
        var lowest = javaFx >= 21 ? 17 : 11;
        // An exact JavaFX match wins, then the newest. JavaFX 21 with 11, 17, 21 and 23 installed
        // picks 21; JavaFX 19 with 11, 17 and 23 picks 23. Nothing in range gives null.
        return (true, installed.Where(r => { var major = JavaRuntimes.Major(r.Version); return major >= lowest && major < WithoutJsObject; }).OrderByDescending(r => JavaRuntimes.Major(r.Version) == javaFx).ThenByDescending(r => JavaRuntimes.Major(r.Version)).FirstOrDefault());
    }

    // JAVA_HOME when it is set, otherwise the first java on PATH, followed up to its Java folder.
    internal static int? DefaultMajor()
    {
        var home = System.Environment.GetEnvironmentVariable("JAVA_HOME");
        if (home is { Length: > 0 })
        {
            // A set JAVA_HOME decides alone, even when it can't be read; PATH is then not
            // searched.
            return JavaRuntimes.Read(home) is { } fromHome ? JavaRuntimes.Major(fromHome.Version) : null;
        }
        var name = OperatingSystem.IsWindows() ? "java.exe" : "java";
        foreach (var folder in (System.Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            // PATH entries may be quoted, so the quotes are trimmed before joining.
            var executable = Path.Combine(folder.Trim('"'), name);
            if (File.Exists(executable))
            {
                // Two parents up from bin/java is the JDK folder; only the first java found
                // counts, even if that folder can't be read.
                return Path.GetDirectoryName(Path.GetDirectoryName(executable)) is { } home2 && JavaRuntimes.Read(home2) is { } runtime ? JavaRuntimes.Major(runtime.Version) : null;
            }
        }
        return null;
    }

    // JAVA_HOME is set only when the environment names none, the project uses the WebView and the default JDK doesn't fit.
    // The environments on its way pass through when nothing applies.
    internal static IReadOnlyDictionary<string, string> Environment(string buildFile, IReadOnlyDictionary<string, string> environment, IPluginSettings settings, IOutputPane output)
    {
        string buildText;
        try
        {
            buildText = File.ReadAllText(buildFile);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // An unreadable build file leaves the environment unchanged.
            return environment;
        }
        // A JAVA_HOME already in the environment is never overridden.
        if (environment.ContainsKey("JAVA_HOME") || !UsesWebView(buildText))
        {
            return environment;
        }
        var detect = settings.GetBool("detectRuntimes");
        // Folders are separated by semicolons; blank entries are dropped and the rest trimmed.
        var folders = settings.GetString("runtimes").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var (adjust, runtime) = Choose(buildText, DefaultMajor(), JavaRuntimes.Find(detect, folders));
        if (!adjust)
        {
            return environment;
        }
        var javaFx = JavaFxMajor(buildText);
        if (runtime is null)
        {
            output.WriteLine($"Note: this project's WebView needs a JDK before {WithoutJsObject} (JavaFX {javaFx} uses the JDK's jdk.jsobject, which JDK {WithoutJsObject} and later don't have), and none is installed, " +
                $"so web pages won't load. Install JDK {javaFx} (add its folder in Tools › Options › Java if it isn't found), or move the project to Java and JavaFX {WithoutJsObject} or later.");
            return environment;
        }
        output.WriteLine($"Running on JDK {JavaRuntimes.Major(runtime.Version)} ({runtime.Path}): JavaFX {javaFx}'s WebView needs the JDK's jdk.jsobject, which JDK {WithoutJsObject} and later don't have.");
        // The change goes into a copy, so the dictionary passed in is left unchanged.
        return new Dictionary<string, string>(environment) { ["JAVA_HOME"] = runtime.Path };
    }

    [GeneratedRegex(@"<javafx\.version>\s*([\d.]+)\s*</javafx\.version>")] private static partial Regex PomProperty();

    /// <summary>
    /// This matches only when the version element directly follows the javafx-controls artifactId.
    /// </summary>
    [GeneratedRegex(@"<artifactId>javafx-controls</artifactId>\s*<version>\s*([\d.]+)\s*</version>")] private static partial Regex PomDependency();
    /// <summary>
    /// The version may be in single or double quotes, and the lazy match stops at the block's first
    /// closing brace.
    /// </summary>
    [GeneratedRegex(@"javafx\s*\{[^}]*?\bversion\s*=\s*[""']([\d.]+)[""']", RegexOptions.Singleline)] private static partial Regex GradleVersion();
}
