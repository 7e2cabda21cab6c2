/*
 * Tests the PowerShell plugin end to end. It activates the plugin into a recording plugin context
 * rooted at a fresh temporary folder and sets the context's powershellPath value to the pwsh tool.
 * It then drives the registered build provider, test provider and project templates against
 * scripts written into that folder. Each test runs real scripts through pwsh, so the whole class
 * is skipped when the tool is absent, and the folder is deleted when the instance is disposed.
 */
using System.Reflection;
using TordaTia.Sdk;
using TordaTia.Tests;
using TestResult = TordaTia.Sdk.TestResult;

namespace TordaTia.Plugin.PowerShell.Tests;

public sealed class PowerShellPluginTests : IDisposable
{
    /// <summary>pwsh from the dotnet tool `PowerShell` (.ci/run installs it into ~/.dotnet/tools).</summary>
    static readonly string Pwsh = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dotnet", "tools", "pwsh");

    /// <summary>
    /// xUnit makes one instance per test, so each test gets its own temporary folder and never sees
    /// another test's files.
    /// </summary>
    readonly string _root = Directory.CreateTempSubdirectory("powershell").FullName;
    readonly RecordingPluginContext _context;

    public PowerShellPluginTests()
    {
        // Skipping here, before the plugin is activated, skips every test in the class when pwsh
        // is missing.
        Assert.SkipUnless(File.Exists(Pwsh), "needs pwsh (dotnet tool install --global PowerShell)");
        _context = new RecordingPluginContext("tordatia.powershell", _root);
        new PowerShellPlugin().Activate(_context);
        // The pwsh location is put into the context values after activation; the providers are
        // expected to find it there when a test uses them.
        _context.Values["powershellPath"] = Pwsh;
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);

    string Write(string name, string text)
    {
        var path = Path.Combine(_root, name);
        // Line endings are forced to "\n" so a script has the same lines on every platform, which
        // the line-number assertions rely on.
        File.WriteAllText(path, text.ReplaceLineEndings("\n"));
        return path;
    }

    /// <summary>
    /// Single fails the test if activation registered no build provider or more than one.
    /// </summary>
    IBuildProvider Build => _context.All<IBuildProvider>().Single();

    [Fact]
    public async Task BuildReportsASyntaxErrorWithItsLine()
    {
        var script = Write("broken.ps1", "Write-Output 'fine'\nif ($true) {\n");
        var context = new BuildContext(_root, script);
        var pane = new RecordingPane();
        Assert.Equal(100, Build.GetAffinity(context));
        Assert.Equal(1, await Build.BuildAsync(context, pane, CancellationToken.None));
        var parser = Build.CreateOutputParser(context);
        // The recorded pane text is split into lines, each line is fed to the parser, and the
        // first problem any line yields is taken.
        var problem = pane.Text.Split('\n').SelectMany(parser.ParseLine).First();
        Assert.Equal((script, 2, BuildProblemSeverity.Error), (problem.Path, problem.Line, problem.Severity));

        // A script with no errors must build with exit code 0, even with the same pane reused.
        Assert.Equal(0, await Build.BuildAsync(new BuildContext(_root, Write("good.ps1", "Write-Output 'fine'\n")), pane, CancellationToken.None));
    }

    [Fact]
    public async Task RunStartsTheScriptWithItsArguments()
    {
        var script = Write("hello.ps1", "param($Name)\nWrite-Output \"Hello, $Name\"\nexit 4\n");
        var pane = new RecordingPane();
        // Arguments is one string; "-Name World" binds to the script's Name parameter.
        var context = new BuildContext(_root, script) { Run = RunSettings.Empty with { Arguments = "-Name World" } };
        // The script ends with exit 4, and RunAsync must hand back that exit code.
        Assert.Equal(4, await Build.RunAsync(context, pane, CancellationToken.None));
        Assert.Contains("Hello, World", pane.Text);
        // An empty .psm1 module is expected to give 1 instead of running.
        Assert.Equal(1, await Build.RunAsync(new BuildContext(_root, Write("m.psm1", "")), pane, CancellationToken.None));
    }

    [Fact]
    public async Task PesterTestsAreFoundAndRun()
    {
        var modules = Directory.CreateDirectory(Path.Combine(_root, "modules")).FullName;
        // Pester's folder comes from an AssemblyMetadata attribute keyed "Pester" on the test
        // assembly; Single fails if the attribute is absent or repeated.
        var pester = typeof(PowerShellPluginTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "Pester").Value!;
        Directory.CreateSymbolicLink(Path.Combine(modules, "Pester"), pester);
        // PSModulePath is set for this process to a folder holding only the Pester link, so a pwsh
        // started afterwards loads Pester from there.
        Environment.SetEnvironmentVariable("PSModulePath", modules);
        Write("Calc.Tests.ps1", """
            Describe 'Calc' {
                It 'adds' { 1 + 1 | Should -Be 2 }
                It 'fails' { 1 + 1 | Should -Be 3 }
            }
            """);
        var provider = _context.All<ITestProvider>().Single();
        var tests = await provider.DiscoverAsync(_root, new RecordingPane(), CancellationToken.None);
        Assert.Equal(["adds", "fails"], tests.Select(t => t.Name));
        // A test's group runs from the script file name to its Describe block.
        Assert.Equal(["Calc.Tests.ps1", "Calc"], tests[0].Group);

        var sink = new Sink();
        await provider.RunAsync(_root, tests, sink, new RecordingPane(), CancellationToken.None);
        // Outcomes are read by test id in discovery order: "adds" passes and "fails" fails.
        Assert.Equal([TestOutcome.Passed, TestOutcome.Failed], tests.Select(t => sink.Finished[t.Id].Outcome));
        Assert.Contains("Expected 3", sink.Finished[tests[1].Id].Message);
    }

    [Fact]
    public async Task TheTemplatesMakeAScriptAndAModule()
    {
        // Each registered template is created into a folder named after its id, and its entry file
        // must then build with exit code 0.
        foreach (var template in _context.All<ProjectTemplate>())
        {
            var directory = Path.Combine(_root, template.Id);
            var result = await template.Create(new ProjectTemplateRequest("Tools", directory, null, directory), new RecordingPane(), CancellationToken.None);
            Assert.True(result.Succeeded);
            Assert.True(File.Exists(result.FileToOpen));
            Assert.Equal(0, await Build.BuildAsync(new BuildContext(directory, result.FileToOpen!), new RecordingPane(), CancellationToken.None));
        }
        Assert.Equal(2, _context.All<ProjectTemplate>().Count());
    }

    /// <summary>
    /// Keeps the last result reported for each test id and ignores start notices.
    /// </summary>
    sealed class Sink : ITestRunSink
    {
        public Dictionary<string, TestResult> Finished { get; } = [];
        void ITestRunSink.Started(string id) { }
        void ITestRunSink.Finished(TestResult result) => Finished[result.Id] = result;
    }
}
