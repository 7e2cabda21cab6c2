/*
 * Tests the Python plugin by activating it into a recording context over a temporary folder with
 * the interpreter value set. Registered looks up what the plugin registered by Id, and the tests
 * exercise each piece: the project system, build and run, pytest discovery and runs, a debugpy
 * session over the debug adapter protocol, the templates, the output parser, and the environment
 * and dependency readers. Tests that start Python call NeedsPython first, which skips them unless
 * the interpreter exists and can import the module they need. The tests that only read files never
 * call it.
 */
using System.Text.Json.Nodes;
using System.Xml.Linq;
using TordaTia.Plugin.Python;
using TordaTia.Sdk;
using TordaTia.Tests;
using TestResult = TordaTia.Sdk.TestResult;

namespace TordaTia.Plugin.Python.Tests;

public sealed class PythonPluginTests : IDisposable
{
    /// <summary>Debian's Python, which has python3-venv, python3-pytest and python3-debugpy (.ci/run installs them).</summary>
    const string Python = "/usr/bin/python3";

    readonly string _root = Directory.CreateTempSubdirectory("python").FullName;
    readonly RecordingPluginContext _context;

    public PythonPluginTests()
    {
        _context = new RecordingPluginContext("tordatia.python", _root);
        new PythonPlugin().Activate(_context);
        _context.Values["interpreter"] = Python;
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Picks the one registered T whose public Id property equals id, reading it by reflection so
    /// any provider type works. The ! makes the lookup throw for a type with no Id, and Single
    /// fails on zero or several matches.
    /// </summary>
    T Registered<T>(string id) where T : class =>
        _context.All<T>().Single(p => (string)p.GetType().GetProperty("Id")!.GetValue(p)! == id);

    string Write(string relative, string text)
    {
        var path = Path.Combine(_root, relative);
        // Parent folders are created first so nested paths such as "tests/test_calc.py" or
        // ".venv/bin/python" can be written.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text.ReplaceLineEndings("\n"));
        return path;
    }

    /// <summary>
    /// The &amp;&amp; short-circuits, so no process starts when the interpreter file is missing;
    /// otherwise "python -c import module" exiting 0 means the module imports. The call blocks on
    /// Result.
    /// </summary>
    static void NeedsPython(string module = "venv") =>
        Assert.SkipUnless(File.Exists(Python) && ProcessRunner.RunAsync(Python, ["-c", $"import {module}"]).Result == 0,
            $"needs {Python} with {module}");

    [Fact]
    public void ActivatingRegistersThePythonToolsAndTheTomlGrammar()
    {
        Assert.NotNull(Registered<IBuildProvider>("python"));
        Assert.NotNull(Registered<IDebugProvider>("python"));
        Assert.NotNull(Registered<ITestProvider>("pytest"));
        Assert.NotNull(Registered<IProjectSystem>("python"));
        // The sequence comparison checks order as well, and the template test later relies on
        // First being the application template.
        Assert.Equal(["python.application", "python.library"], _context.All<ProjectTemplate>().Select(t => t.Id));
        Assert.Equal(["python.selectInterpreter", "python.createEnvironment"], _context.All<CommandDefinition>().Select(c => c.Id));
        var toml = _context.All<LanguageDefinition>().Single(l => l.Id == "toml");
        // The grammar delegate opens a disposable stream, which is parsed as JSON to read
        // scopeName.
        using var grammar = toml.TextMateGrammar!();
        Assert.Equal("source.toml", (string?)JsonNode.Parse(grammar!)!["scopeName"]);
    }

    [Fact]
    public async Task AProjectFolderOpensWithItsDependencies()
    {
        Write("pyproject.toml", """
            [project]
            name = "shop"
            version = "1.2.0"
            dependencies = ["requests>=2", "rich"]

            [project.optional-dependencies]
            test = ["pytest"]
            """);
        Write(".venv/pyvenv.cfg", "version = 3.11.2\n");
        // A pyvenv.cfg beside an empty bin/python is enough to stand for an environment; the test
        // expects that folder among the excluded directories.
        Write(".venv/bin/python", "");
        var system = Registered<IProjectSystem>("python");
        Assert.True(system.CanLoad(_root));

        var project = await system.LoadAsync(_root, CancellationToken.None);
        Assert.Equal(("shop", "1.2.0"), (project.Name, project.Detail));
        // Each optional-dependency group becomes its own node after the main one, named with the
        // group in parentheses.
        Assert.Equal(["Dependencies", "Dependencies (test)"], project.Children.Select(c => c.Name));
        // Version specifiers are dropped from node names, so "requests>=2" is listed as
        // "requests".
        Assert.Equal(["requests", "rich"], project.Children[0].Children.Select(c => c.Name));
        Assert.Equal(ProjectNodeKind.Dependency, project.Children[0].Children[0].Kind);
        Assert.Contains(Path.Combine(_root, ".venv"), project.ExcludedDirectories);
    }

    [Fact]
    public async Task BuildChecksAScriptAndRunShowsItsOutput()
    {
        NeedsPython();
        var build = Registered<IBuildProvider>("python");
        var broken = Write("broken.py", "def f(:\n    pass\n");
        var pane = new RecordingPane();
        var context = new BuildContext(_root, broken);
        Assert.NotEqual(0, await build.BuildAsync(context, pane, CancellationToken.None));
        var parser = build.CreateOutputParser(context);
        var problem = Assert.Single(pane.Text.Split('\n').SelectMany(parser.ParseLine));
        Assert.Equal((broken, 1, "SyntaxError"), (problem.Path, problem.Line, problem.Code));

        Write("main.py", "import sys\nprint('hello', sys.argv[1:])\n");
        var run = new RecordingPane();
        // The context has an empty file path. The provider still claims it with affinity 40 and
        // runs main.py, written just above. The quoted "b c" reaches the script as one argument.
        var runContext = new BuildContext(_root, "") { Run = RunSettings.Empty with { Arguments = "a \"b c\"" } };
        Assert.Equal(40, build.GetAffinity(runContext));
        Assert.Equal(0, await build.RunAsync(runContext, run, CancellationToken.None));
        Assert.Contains("hello ['a', 'b c']", run.Text);
    }

    [Fact]
    public async Task PytestFindsAndRunsTheFolderTests()
    {
        NeedsPython("pytest");
        Write("tests/test_calc.py", """
            import pytest

            class TestCalc:
                def test_add(self):
                    assert 1 + 1 == 2

                def test_wrong(self):
                    assert 1 + 1 == 3

            @pytest.mark.skip(reason="later")
            def test_later():
                pass
            """);
        var pytest = Registered<ITestProvider>("pytest");
        var tests = await pytest.DiscoverAsync(_root, new RecordingPane(), CancellationToken.None);
        // Ids are pytest node ids: the file path relative to the root, then the class and function
        // joined by "::".
        Assert.Equal(["tests/test_calc.py::TestCalc::test_add", "tests/test_calc.py::TestCalc::test_wrong", "tests/test_calc.py::test_later"],
            tests.Select(t => t.Id));
        // The group splits the id into folder, file and class, without the test name.
        Assert.Equal(["tests", "test_calc.py", "TestCalc"], tests[0].Group);

        var sink = new Sink();
        await pytest.RunAsync(_root, tests, sink, new RecordingPane(), CancellationToken.None);
        // Started is called once for each test, the skipped one included.
        Assert.Equal(3, sink.Started.Count);
        Assert.Equal([TestOutcome.Passed, TestOutcome.Failed, TestOutcome.Skipped], tests.Select(t => sink.Finished[t.Id].Outcome));
        Assert.Contains("assert", sink.Finished[tests[1].Id].Message);
    }

    [Fact]
    public async Task DebuggingStopsAtABreakpointThroughDebugpy()
    {
        NeedsPython("debugpy");
        var script = Write("main.py", "x = 1\ny = x + 1\nprint(y)\n");
        // PrepareAsync gives the adapter's command line, its id, and the request name and
        // arguments to send for the launch.
        var launch = await Registered<IDebugProvider>("python").PrepareAsync(new BuildContext(_root, script), new RecordingPane(), CancellationToken.None);
        Assert.Equal("python", launch.AdapterId);

        // Standard input and output are redirected because MessagePeer exchanges the protocol
        // messages over them.
        using var adapter = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(launch.Adapter.FileName!, launch.Adapter.Arguments)
            { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false })!;
        var dap = MessagePeer.Start(adapter);
        try
        {
            await dap.RequestAsync("initialize", new JsonObject { ["adapterID"] = launch.AdapterId, ["linesStartAt1"] = true });
            // The launch request is sent now but awaited only after configurationDone. In between
            // come the initialized event and the breakpoints, the order the debug adapter protocol
            // sets.
            var launched = dap.RequestAsync(launch.Request, launch.Arguments);
            await dap.EventAsync("initialized");
            await dap.RequestAsync("setBreakpoints", new JsonObject
            {
                ["source"] = new JsonObject { ["path"] = script },
                ["breakpoints"] = new JsonArray(new JsonObject { ["line"] = 2 }),
            });
            await dap.RequestAsync("configurationDone", new JsonObject());
            await launched;
            var stopped = await dap.EventAsync("stopped");
            Assert.Equal("breakpoint", (string?)stopped["body"]!["reason"]);
        }
        finally
        {
            // Runs whether or not the assertions passed, ending the adapter and every process
            // under it.
            adapter.Kill(entireProcessTree: true);
        }
    }

    [Fact]
    public async Task TheApplicationTemplateMakesAProjectWithItsOwnEnvironment()
    {
        NeedsPython();
        // This is python.application, by the order checked in the first test.
        var template = _context.All<ProjectTemplate>().First();
        var directory = Path.Combine(_root, "Hello App");
        var result = await template.Create(new ProjectTemplateRequest("Hello App", directory, null, directory), new RecordingPane(), CancellationToken.None);
        Assert.True(result.Succeeded);
        Assert.Equal(Path.Combine(directory, "main.py"), result.FileToOpen);
        // The display name "Hello App" becomes the package name "hello-app".
        Assert.Contains("name = \"hello-app\"", File.ReadAllText(Path.Combine(directory, "pyproject.toml")));
        // The template must leave exactly one virtual environment in the project folder, labelled
        // with its Python version and "(.venv)".
        var environment = Assert.Single(PythonEnvironments.FindVirtualEnvironments(directory));
        Assert.StartsWith("Python 3.", environment.Label);
        Assert.EndsWith("(.venv)", environment.Label);

        // An interpreter named "tordatia-no-python" cannot be started, and the result must report
        // failure instead of throwing.
        var missing = await PythonTemplates.CreateApplicationAsync("tordatia-no-python", new ProjectTemplateRequest("X", Path.Combine(_root, "x"), null, _root),
            new RecordingPane(), CancellationToken.None);
        Assert.False(missing.Succeeded);
    }

    [Fact]
    public void TheOutputParserPlacesTracebacksAndInlineLocations()
    {
        var parser = new PythonOutputParser(_root);
        Assert.Empty(parser.ParseLine("  File \"pkg/mod.py\", line 7"));
        var traced = Assert.Single(parser.ParseLine("IndentationError: unexpected indent"));
        Assert.Equal((Path.Combine(_root, "pkg/mod.py"), 7), (traced.Path, traced.Line));

        var inline = Assert.Single(parser.ParseLine("Sorry: TabError: inconsistent use of tabs (a.py, line 3)"));
        Assert.Equal((Path.Combine(_root, "a.py"), 3, "inconsistent use of tabs"), (inline.Path, inline.Line, inline.Message));
        // Once the traceback place has been used, an error line carrying no place of its own gives
        // nothing.
        Assert.Empty(parser.ParseLine("NameError: name 'x' is not defined"));
    }

    [Fact]
    public void VirtualEnvironmentsAreFoundTwoLevelsDownWithTheRootVenvFirst()
    {
        // Of these, a/b/venv lies three folders down and node_modules/venv sits under
        // node_modules, and neither is expected to be found. The root .venv must come first though
        // it is written second.
        foreach (var folder in new[] { "backend/venv", ".venv", "a/b/venv", "node_modules/venv" })
        {
            Write(folder + "/pyvenv.cfg", "version_info = 3.12.1.final.0\n");
            Write(folder + "/bin/python", "");
        }
        var found = PythonEnvironments.FindVirtualEnvironments(_root);
        Assert.Equal([".venv", "backend/venv"], found.Select(e => e.Environment));
        // The version_info 3.12.1.final.0 is cut to "3.12" and followed by the environment's
        // folder relative to the root.
        Assert.Equal("Python 3.12 (backend/venv)", found[1].Label);
    }

    [Fact]
    public void PyprojectAndRequirementsGiveTheDependencies()
    {
        var poetry = PythonProject.ParsePyproject("""
            [tool.poetry]
            name = "app"
            [tool.poetry.dependencies]
            python = "^3.11"
            flask = "^3.0"
            [tool.poetry.group.dev.dependencies]
            black = { version = "24.1" }
            """);
        Assert.Equal("app", poetry.Name);
        // The python entry is left out. Plain tables belong to group "main", tool.poetry.group.dev
        // to "dev", and an inline table gives its version field.
        Assert.Equal([("flask", "^3.0", "main"), ("black", "24.1", "dev")], poetry.Dependencies.Select(d => (d.Name, d.Specifier, d.Group)));

        Write("requirements.txt", "# pinned\nnumpy==2.0\n-r other.txt\n");
        // The comment line and the "-r other.txt" include are skipped, and "numpy==2.0" gives the
        // name numpy.
        Assert.Equal(["numpy"], PythonProject.Read(_root).Dependencies.Select(d => d.Name));
    }

    /// <summary>
    /// Records each start notice in order and the last result for each test id.
    /// </summary>
    sealed class Sink : ITestRunSink
    {
        public List<string> Started { get; } = [];
        public Dictionary<string, TestResult> Finished { get; } = [];
        void ITestRunSink.Started(string id) => Started.Add(id);
        void ITestRunSink.Finished(TestResult result) => Finished[result.Id] = result;
    }
}
