/*
 * Tests the C++ plug-in end to end, with real cmake, g++, clangd and lldb, on a project made from
 * its own console template. The constructor activates CppPlugin on a RecordingPluginContext,
 * creates the Hello project in a fresh temp root, and appends two CTest tests to its
 * CMakeLists.txt. Each test then takes one of the plug-in's registered services from the context
 * and drives it. The debugger and language-server tests start the tool's process, exchange
 * messages with it through MessagePeer, and kill it in a finally block. The output-parser and
 * presets tests call those classes directly. Dispose deletes the whole temp root.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using TordaTia.Plugin.Cpp;
using TordaTia.Sdk;
using TordaTia.Tests;
using TestResult = TordaTia.Sdk.TestResult;

namespace TordaTia.Plugin.Cpp.Tests;

/// <summary>
/// The plug-in as the shell activates it, on a project its console template makes, with Debian's cmake, ninja,
/// g++, clangd and lldb (.ci/run installs them).
/// </summary>
public sealed class CppPluginTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own temp root and project,
    /// and Dispose removes that root afterwards.
    /// </summary>
    readonly string _root = Directory.CreateTempSubdirectory("cpp").FullName;
    readonly string _project;
    readonly RecordingPluginContext _context;

    public CppPluginTests()
    {
        // The check runs in the constructor, so every test in the class is skipped without cmake
        // and g++, including the parser and presets tests that never run them.
        Assert.SkipUnless(File.Exists("/usr/bin/cmake") && File.Exists("/usr/bin/g++"), "needs cmake and g++");
        _context = new RecordingPluginContext("tordatia.cpp", _root);
        // Activation registers the template, project system, build, test, debug and
        // language-server services that the tests later find through _context.All.
        new CppPlugin().Activate(_context);
        // Configured by the tests themselves, not in the background.
        _context.Values["configureOnOpen"] = false;
        // The project sits inside the root, so Dispose's recursive delete clears it too.
        _project = Path.Combine(_root, "Hello");
        // A constructor can't await, so the template's task is waited on with Result.
        var made = _context.All<ProjectTemplate>().First(t => t.Id == "cpp.console")
            .Create(new ProjectTemplateRequest("Hello", _project, null, _project), new RecordingPane(), CancellationToken.None).Result;
        Assert.True(made.Succeeded);
        // "greets" runs Hello with no arguments. "fails" passes an unknown option, and because it
        // has a PASS_REGULAR_EXPRESSION, CTest judges it by its output alone. Its output lacks
        // "Goodbye", so CTestListsAndRunsTheProjectTests expects it to fail.
        File.AppendAllText(Path.Combine(_project, "CMakeLists.txt"), """

            enable_testing()
            add_test(NAME greets COMMAND Hello)
            add_test(NAME fails COMMAND Hello --no-such-option)
            set_tests_properties(fails PROPERTIES WILL_FAIL FALSE PASS_REGULAR_EXPRESSION "Goodbye")
            """);
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Single throws if the plug-in registered none, or more than one, of T.
    /// </summary>
    T Registered<T>() => _context.All<T>().Single();

    string MainCpp => Path.Combine(_project, "src", "main.cpp");

    [Fact]
    public async Task ACMakeProjectOpensBuildsAndRuns()
    {
        var system = Registered<IProjectSystem>();
        Assert.True(system.CanLoad(_project));
        var declared = await system.LoadAsync(_project, CancellationToken.None);
        var target = Assert.Single(declared.Children.Single(c => c.Name == "Targets").Children);
        // Before any build, the target comes from reading CMakeLists.txt, and its detail says it
        // isn't configured.
        Assert.Equal(("Hello", ProjectNodeKind.Project, "executable (not configured yet)"), (target.Name, target.Kind, target.Detail));

        var build = Registered<IBuildProvider>();
        var pane = new RecordingPane();
        // StartupProject is the target node's path. The argument "TordaTia" is what turns up in
        // the program's greeting checked below.
        var context = new BuildContext(_project, MainCpp) { StartupProject = target.Path, Run = RunSettings.Empty with { Arguments = "TordaTia" } };
        Assert.Equal(120, build.GetAffinity(context));
        // RunAsync configures, builds and runs; the program's output goes to the pane.
        Assert.Equal(0, await build.RunAsync(context, pane, CancellationToken.None));
        Assert.Contains("Hello, TordaTia!", pane.Text);

        // Configured, the targets come from CMake's file API, with their sources.
        var configured = (await system.LoadAsync(_project, CancellationToken.None)).Children.Single(c => c.Name == "Targets").Children.Single();
        Assert.Equal(MainCpp, configured.Children.Single().Path);
        Assert.True(configured.IsRunnable);
    }

    [Fact]
    public async Task CTestListsAndRunsTheProjectTests()
    {
        var ctest = Registered<ITestProvider>();
        var tests = await ctest.DiscoverAsync(_project, new RecordingPane(), CancellationToken.None);
        // The ids come back in the order of the add_test calls.
        Assert.Equal(["greets", "fails"], tests.Select(t => t.Id));
        var sink = new Sink();
        await ctest.RunAsync(_project, tests, sink, new RecordingPane(), CancellationToken.None);
        // Outcomes are looked up by id in the sink, so a test that never reported Finished fails
        // here with a missing key.
        Assert.Equal([TestOutcome.Passed, TestOutcome.Failed], tests.Select(t => sink.Finished[t.Id].Outcome));
    }

    [Fact]
    public async Task ADebugSessionStopsAtABreakpointThroughLldb()
    {
        // The first versioned adapter binary in /usr/bin is used. If there is none, the test is
        // skipped.
        var adapter = Directory.GetFiles("/usr/bin", "lldb-vscode-*").FirstOrDefault();
        Assert.SkipWhen(adapter is null, "needs Debian's lldb (lldb-vscode-NN)");
        // The setting must be in place before PrepareAsync builds the launch description.
        _context.Values["lldbDapPath"] = adapter!;
        var launch = await Registered<IDebugProvider>().PrepareAsync(new BuildContext(_project, MainCpp), new RecordingPane(), CancellationToken.None);

        using var process = Process.Start(new ProcessStartInfo(launch!.Adapter.FileName!, launch.Adapter.Arguments)
            { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false })!;
        try
        {
            var dap = MessagePeer.Start(process);
            await dap.RequestAsync("initialize", new JsonObject { ["adapterID"] = launch.AdapterId, ["linesStartAt1"] = true, ["pathFormat"] = "path" });
            // The launch request is sent but not awaited yet. The adapter sends "initialized" and
            // expects breakpoints and configurationDone before it answers the launch, so awaiting
            // it here could hang.
            var launched = dap.RequestAsync(launch.Request, launch.Arguments);
            await dap.EventAsync("initialized");
            await dap.RequestAsync("setBreakpoints", new JsonObject
            {
                ["source"] = new JsonObject { ["path"] = MainCpp },
                ["breakpoints"] = new JsonArray(new JsonObject { ["line"] = 7 }),
            });
            await dap.RequestAsync("configurationDone", new JsonObject());
            // The launch answer is awaited only after configurationDone; the program then runs
            // until it hits the breakpoint.
            await launched;
            var stopped = await dap.EventAsync("stopped");
            Assert.Equal("breakpoint", (string?)stopped["body"]!["reason"]);
        }
        finally
        {
            // Killing the whole tree also ends the debuggee, and it runs even when an assertion
            // fails.
            process.Kill(entireProcessTree: true);
        }
    }

    [Fact]
    public async Task ClangdAnswersWithTheFilesErrors()
    {
        Assert.SkipUnless(File.Exists("/usr/bin/clangd"), "needs clangd");
        // Launch gives the command and arguments for the single registered language server, for
        // the file given.
        var launch = _context.All<LanguageServerDefinition>().Single().Launch(MainCpp)!;
        using var process = Process.Start(new ProcessStartInfo(launch.Command, launch.Arguments)
            { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false, WorkingDirectory = _project })!;
        try
        {
            var lsp = MessagePeer.Start(process);
            var uri = new Uri(MainCpp).AbsoluteUri;
            // LSP requires the initialize request to be answered before the initialized
            // notification and any document messages.
            await lsp.CallAsync("initialize", new JsonObject { ["processId"] = Environment.ProcessId, ["rootUri"] = new Uri(_project).AbsoluteUri, ["capabilities"] = new JsonObject() });
            lsp.Notify("initialized", new JsonObject());
            lsp.Notify("textDocument/didOpen", new JsonObject
            {
                ["textDocument"] = new JsonObject { ["uri"] = uri, ["languageId"] = "cpp", ["version"] = 1, ["text"] = "int main() { return missing; }\n" },
            });
            // NextAsync waits for the first message that matches, passing over others such as logs
            // or diagnostics for other URIs.
            var published = await lsp.NextAsync(m => (string?)m["method"] == "textDocument/publishDiagnostics" && (string?)m["params"]!["uri"] == uri);
            Assert.Contains(published["params"]!["diagnostics"]!.AsArray(), d => ((string?)d!["message"])!.Contains("'missing'"));
        }
        finally
        {
            process.Kill(entireProcessTree: true);
        }
    }

    [Fact]
    public void TheOutputParserReadsCompilerAndCMakeProblems()
    {
        // Relative paths in compiler output resolve against the build folder: "../src/main.cpp"
        // seen from _project/build becomes _project/src/main.cpp.
        var parser = new CMakeOutputParser(_project, Path.Combine(_project, "build"));
        var gcc = Assert.Single(parser.ParseLine("../src/main.cpp:7:5: error: 'missing' was not declared in this scope"));
        Assert.Equal((MainCpp, 7, 5, BuildProblemSeverity.Error), (gcc.Path, gcc.Line, gcc.Column, gcc.Severity));
        // Notes yield no problem; only the error line above did.
        Assert.Empty(parser.ParseLine("../src/main.cpp:3:1: note: declared here"));

        Assert.Empty(parser.ParseLine("CMake Error at CMakeLists.txt:4 (add_executable):"));
        Assert.Empty(parser.ParseLine("  Cannot find source file:"));
        Assert.Empty(parser.ParseLine("    src/nope.cpp"));
        var cmake = Assert.Single(parser.ParseLine("-- Configuring incomplete, errors occurred!"));
        // The CMakeLists.txt path is resolved against the project folder, not the build folder.
        Assert.Equal((Path.Combine(_project, "CMakeLists.txt"), 4, "Cannot find source file: src/nope.cpp"), (cmake.Path, cmake.Line, cmake.Message));
    }

    [Fact]
    public void PresetsInheritAndHideAsCMakeDoes()
    {
        // The hidden "base" preset isn't listed. "debug" inherits its generator and binaryDir, and
        // ${presetName} expands to "debug", so the binary folder is out/debug under the project.
        File.WriteAllText(Path.Combine(_project, "CMakePresets.json"), """
            { "version": 3,
              "configurePresets": [
                { "name": "base", "hidden": true, "generator": "Ninja", "binaryDir": "${sourceDir}/out/${presetName}" },
                { "name": "debug", "inherits": "base" } ],
              "buildPresets": [ { "name": "debug-build", "configurePreset": "debug" } ] }
            """);
        var presets = CMakePresets.Read(_project)!;
        var debug = Assert.Single(presets.ConfigurePresets);
        Assert.Equal(("debug", Path.Combine(_project, "out", "debug"), "Ninja"), (debug.Name, debug.BinaryDirectory, debug.Generator));
        // The build preset is found through its configurePreset.
        Assert.Equal("debug-build", presets.BuildPresetFor("debug"));
        // The root holds only the Hello folder and no CMakePresets.json, so Read returns null.
        Assert.Null(CMakePresets.Read(_root));
    }

    /// <summary>
    /// Keeps only finished results, keyed by id; a second result for the same id replaces the
    /// first.
    /// </summary>
    sealed class Sink : ITestRunSink
    {
        public Dictionary<string, TestResult> Finished { get; } = [];
        void ITestRunSink.Started(string id) { }
        void ITestRunSink.Finished(TestResult result) => Finished[result.Id] = result;
    }
}
