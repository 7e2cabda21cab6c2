/*
 * Builds one small solution on disk and drives the .NET plug-in over it: the project system loads
 * it and edits its properties, the build provider builds and runs the app, the test provider finds
 * and runs its tests, and the debug provider prepares a launch. The SampleSolution fixture is
 * created once and shared by every test in the class, so a test that changes a file or an option
 * puts it back before it ends.
 */
using TordaTia.Sdk;
using TordaTia.Tests;
using TestResult = TordaTia.Sdk.TestResult;

namespace TordaTia.Plugin.DotNet.Tests;

/// <summary>
/// A solution of a console app and its test project, made on disk once for the tests of this class: opened by the
/// plug-in's project system, built and run by its build provider, its tests found and run by its test provider.
/// </summary>
public sealed class SampleSolution : IDisposable
{
    /// <summary>
    /// A fresh temporary folder per fixture; Dispose deletes it with everything under it.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("tordatia-dotnet").FullName;
    public string App => Path.Combine(Root, "App", "App.csproj");
    public RecordingPluginContext Context { get; }

    public SampleSolution()
    {
        // The solution file in the XML .slnx form, listing both projects by relative path.
        File.WriteAllText(Path.Combine(Root, "Shop.slnx"), """
            <Solution>
              <Project Path="App/App.csproj" />
              <Project Path="App.Tests/App.Tests.csproj" />
            </Solution>
            """);
        Write("App/App.csproj", """
            <Project Sdk="Microsoft.NET.Sdk">
              <PropertyGroup>
                <OutputType>Exe</OutputType>
                <TargetFramework>net10.0</TargetFramework>
              </PropertyGroup>
              <ItemGroup>
                <PackageReference Include="Newtonsoft.Json" Version="13.0.3" />
              </ItemGroup>
            </Project>
            """);
        // Prints hello, the arguments joined by commas, and GREETING, which the run test checks as
        // 'hello a,b hi'.
        Write("App/Program.cs", """System.Console.WriteLine($"hello {string.Join(",", args)} {System.Environment.GetEnvironmentVariable("GREETING")}");""");
        Write("App.Tests/App.Tests.csproj", """
            <Project Sdk="Microsoft.NET.Sdk">
              <PropertyGroup>
                <TargetFramework>net10.0</TargetFramework>
                <OutputType>Exe</OutputType>
              </PropertyGroup>
              <ItemGroup>
                <PackageReference Include="xunit.v3" Version="3.2.2" />
                <PackageReference Include="Microsoft.NET.Test.Sdk" Version="18.0.1" />
                <PackageReference Include="xunit.runner.visualstudio" Version="3.1.5" />
              </ItemGroup>
            </Project>
            """);
        // One test passes and one fails, since 1 + 1 is not 3, so both outcomes can be checked.
        Write("App.Tests/CartTests.cs", """
            namespace App.Tests;

            public class CartTests
            {
                [Xunit.Fact] public void Adds() => Xunit.Assert.Equal(2, 1 + 1);
                [Xunit.Fact] public void Rounds() => Xunit.Assert.Equal(3, 1 + 1);
            }
            """);
        // The context is rooted at the solution folder, and activation registers the plug-in's
        // providers in it for the tests to look up by id.
        Context = new RecordingPluginContext("tordatia.dotnet", Root);
        new DotNetPlugin().Activate(Context);
    }

    private void Write(string path, string text)
    {
        var file = Path.Combine(Root, path);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, text);
    }

    /// <summary>
    /// Removes the folder along with any build output the tests left in it.
    /// </summary>
    public void Dispose() => Directory.Delete(Root, true);
}

public sealed class DotNetProjectTests(SampleSolution sample) : IClassFixture<SampleSolution>
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test holds the token of its own run.
    /// </summary>
    private readonly CancellationToken _cancel = TestContext.Current.CancellationToken;

    [Fact]
    public async Task SolutionOpensWithItsProjectsPackagesAndProperties()
    {
        var system = sample.Context.All<IProjectSystem>().Single(s => s.Id == "dotnet");
        Assert.True(system.CanLoad(sample.Root));
        // A test project says so (IsTestProject) through its test packages' props, which a restore brings in.
        Assert.Equal(0, await ProcessRunner.RunAsync("dotnet", ["restore", Path.Combine(sample.Root, "App.Tests", "App.Tests.csproj")], cancellationToken: _cancel));
        // Children come in solution order, App then App.Tests.
        var solution = await system.LoadAsync(sample.Root, _cancel);
        Assert.Equal(ProjectNodeKind.Solution, solution.Kind);
        Assert.Equal(["App", "App.Tests"], solution.Children.Select(c => c.Name));
        var app = solution.Children[0];
        Assert.True(app.IsRunnable);
        // App.Tests sets OutputType Exe too, yet it is not runnable.
        Assert.False(solution.Children[1].IsRunnable);
        Assert.Equal("net10.0", app.Detail);
        // The app's single child holds the dependency groups.
        var groups = Assert.Single(app.Children).Children;
        var package = Assert.Single(groups.Single(g => g.Name == "Packages").Children);
        Assert.Equal(("Newtonsoft.Json", "13.0.3"), (package.Name, package.Detail));
        Assert.Contains(groups.Single(g => g.Name == "Frameworks").Children, f => f.Name == "Microsoft.NETCore.App");
        Assert.Equal("Manage NuGet _Packages…", Assert.Single(system.GetCommands(app)).Title);

        var properties = (await system.GetPropertiesAsync(app, _cancel))!;
        Assert.Equal("Exe", properties.GetValue("OutputType"));
        Assert.Equal("net10.0", properties.GetValue("TargetFramework"));
        // NotSet removes a property: OutputType disappears, and Nullable is written as a new
        // element indented four spaces and ending in a line feed.
        await properties.SaveAsync(new Dictionary<string, object> { ["Nullable"] = "enable", ["OutputType"] = DotNetProjectProperties.NotSet }, _cancel);
        var saved = File.ReadAllText(sample.App);
        Assert.Contains("    <Nullable>enable</Nullable>\n", saved);
        Assert.DoesNotContain("OutputType", saved);
        // Puts OutputType back where Nullable went, so later tests on the shared solution still
        // find an executable App.
        File.WriteAllText(sample.App, saved.Replace("<Nullable>enable</Nullable>", "<OutputType>Exe</OutputType>"));
    }

    [Fact]
    public async Task ConsoleProjectBuildsAndRunsWithItsArgumentsAndEnvironment()
    {
        var build = sample.Context.All<IBuildProvider>().Single(p => p.Id == "dotnet");
        // Program.cs is the current file and App the startup project; the run adds two arguments
        // and GREETING.
        var context = new BuildContext(sample.Root, Path.Combine(sample.Root, "App", "Program.cs"))
        {
            StartupProject = sample.App,
            Run = new RunSettings { Arguments = "a b", Environment = new Dictionary<string, string> { ["GREETING"] = "hi" } },
        };
        // The test pins the value 120 as the affinity this provider gives the context.
        Assert.Equal(120, build.GetAffinity(context));
        var output = new RecordingPane();
        // Builds the whole solution with StartupProject cleared; the pane's text serves as the
        // failure message.
        Assert.True(await build.BuildAsync(context with { StartupProject = null }, output, _cancel) == 0, output.Text);
        Assert.Equal(0, await build.RunAsync(context, output, _cancel));
        // The arguments "a b" reach the program as two, joined back as a,b.
        Assert.Contains("hello a,b hi", output.Text);
    }

    [Fact]
    public async Task TestsAreFoundAndRunWithTheirOutcomes()
    {
        var tests = sample.Context.All<ITestProvider>().Single(p => p.Id == "dotnet");
        var output = new RecordingPane();
        var found = await tests.DiscoverAsync(sample.Root, output, _cancel);
        // Sorted, so the order of discovery doesn't matter.
        Assert.Equal(["Adds", "Rounds"], found.Select(t => t.Name).Order());
        // Each test's group is its project followed by its full class name.
        Assert.All(found, t => Assert.Equal(["App.Tests", "App.Tests.CartTests"], t.Group));

        var sink = new Sink();
        await tests.RunAsync(sample.Root, found, sink, output, _cancel);
        // Every found test is started exactly once, in any order.
        Assert.Equal(found.Select(t => t.Id).Order(), sink.Starts.Order());
        // Results are keyed by test name through each result's Id; Single fails on an unknown Id,
        // and ToDictionary on a repeated name.
        var results = sink.Results.ToDictionary(r => found.Single(t => t.Id == r.Id).Name);
        Assert.Equal(TestOutcome.Passed, results["Adds"].Outcome);
        Assert.Equal(TestOutcome.Failed, results["Rounds"].Outcome);
        Assert.Contains("Expected: 3", results["Rounds"].Message);
        Assert.Contains("CartTests.cs", results["Rounds"].StackTrace);
    }

    [Fact]
    public async Task DebuggingLaunchesTheBuiltProgramUnderNetcoredbg()
    {
        // netcoredbg isn't packaged here: any existing file stands for it, as the debuggerPath option allows.
        sample.Context.Values["debuggerPath"] = "/bin/true";
        var settings = Path.Combine(sample.Root, "App", "Properties", "launchSettings.json");
        Directory.CreateDirectory(Path.GetDirectoryName(settings)!);
        // The profile supplies its own arguments and two variables, while the run settings also
        // set GREETING.
        File.WriteAllText(settings, """{ "profiles": { "App": { "commandName": "Project", "commandLineArgs": "--from-profile", "environmentVariables": { "GREETING": "profile", "MODE": "dev" } } } }""");
        try
        {
            var debug = sample.Context.All<IDebugProvider>().Single(p => p.Id == "dotnet");
            var context = new BuildContext(sample.Root, Path.Combine(sample.Root, "App", "Program.cs"))
            {
                Run = new RunSettings { Environment = new Dictionary<string, string> { ["GREETING"] = "hi" } },
            };
            // No startup project is named, yet the launch targets App, the project holding
            // Program.cs.
            var launch = (await debug.PrepareAsync(context, new RecordingPane(), _cancel))!;
            Assert.Equal(("/bin/true", "--interpreter=vscode"), (launch.Adapter.FileName, Assert.Single(launch.Adapter.Arguments)));
            Assert.Equal("coreclr", launch.AdapterId);
            // The program is the built App.dll under the Debug configuration, and it must exist by
            // the time PrepareAsync returns.
            Assert.Equal(Path.Combine(sample.Root, "App", "bin", "Debug", "net10.0", "App.dll"), (string?)launch.Arguments["program"]);
            Assert.True(File.Exists((string?)launch.Arguments["program"]));
            Assert.Equal("--from-profile", (string?)launch.Arguments["args"]![0]);
            // For GREETING the run settings win over the profile, giving hi, while MODE comes from
            // the profile.
            Assert.Equal(("hi", "dev"), ((string?)launch.Arguments["env"]!["GREETING"], (string?)launch.Arguments["env"]!["MODE"]));
        }
        finally
        {
            // Removes Properties with the settings file and clears debuggerPath, leaving the
            // shared fixture as the other tests expect.
            Directory.Delete(Path.GetDirectoryName(settings)!, true);
            sample.Context.Values["debuggerPath"] = "";
        }
    }

    /// <summary>
    /// Records started ids and finished results in call order for the asserts.
    /// </summary>
    private sealed class Sink : ITestRunSink
    {
        public List<string> Starts { get; } = [];
        public List<TestResult> Results { get; } = [];
        public void Started(string id) => Starts.Add(id);
        public void Finished(TestResult result) => Results.Add(result);
    }
}
