using System.IO.Compression;
using System.Text.Json.Nodes;
using TordaTia.Sdk;
using TordaTia.Tests;

namespace TordaTia.Plugin.Java.Tests;

public sealed class JavaPluginTests : IDisposable
{
    readonly JavaTestContext _context = new();

    public void Dispose() => _context.Dispose();

    string Write(string relative, string text)
    {
        var path = Path.Combine(_context.Work, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text.ReplaceLineEndings("\n"));
        return path;
    }

    static bool OnPath(string tool) =>
        (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator).Any(d => File.Exists(Path.Combine(d, tool)));

    /// <summary>The build's problems, as the host reads them: each line the build printed, through the provider's parser.</summary>
    static List<BuildProblem> Problems(IBuildProvider provider, BuildContext context, RecordingPane pane)
    {
        var parser = provider.CreateOutputParser(context)!;
        var problems = pane.Text.Split('\n').SelectMany(parser.ParseLine).ToList();
        problems.AddRange(parser.Complete());
        return problems;
    }

    [Fact]
    public void ActivatingRegistersTheJavaToolsDesignersDevicesAndTheJspGrammar()
    {
        Assert.Equal(["javac", "maven", "gradle", "android-gradle", "java-web", "spring-boot", "java-linux", "javame"],
            _context.Recording.All<IBuildProvider>().Distinct().Select(p => p.Id));
        Assert.Equal(["maven", "gradle", "javame"], _context.Recording.All<IProjectSystem>().Select(p => p.Id));
        Assert.Equal(["javafx", "swing", "midp"], _context.Recording.All<IUiFramework>().Select(f => f.Id));
        Assert.Equal(["tomcat", "microemulator", "freej2me-plus"], _context.Recording.All<IDeviceProvider>().Select(d => d.Id));
        Assert.Contains(_context.Recording.All<ProjectTemplate>(), t => t.Id == "java.springboot.gradle");
        var jsp = _context.Recording.All<LanguageDefinition>().Single(l => l.Id == "jsp");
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
        Assert.Equal((file, 3, 48, BuildProblemSeverity.Error), (problem.Path, problem.Line, problem.Column, problem.Severity));

        File.WriteAllText(file, File.ReadAllText(file).Replace("args[0])", "args[0]);"));
        pane = new RecordingPane();
        Assert.Equal(0, await javac.RunAsync(build with { Run = new RunSettings { Arguments = "Java" } }, pane, default));
        Assert.Contains("Hello, Java", pane.Text);
    }
}
