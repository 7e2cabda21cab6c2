/*
 * Activates the Node plug-in against a recording context and drives its parts with the machine's
 * node and npm. It covers loading a package.json project and building and running it through its
 * scripts, discovering and running node --test and jest tests, talking to the TypeScript language
 * server, parsing tsc output, and choosing a Node version. The constructor skips every test when
 * node or npm is missing, and the tests that need jest or the language server skip on their own.
 * Each test writes into its own temporary root, which Dispose deletes. FindAndRun holds the steps
 * the two test-runner tests share.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using TordaTia.Plugin.Node;
using TordaTia.Sdk;
using TordaTia.Tests;
using TestResult = TordaTia.Sdk.TestResult;

namespace TordaTia.Plugin.Node.Tests;

/// <summary>
/// The plug-in as the shell activates it, with the machine's node and npm, and typescript,
/// typescript-language-server and jest installed globally from npm (.ci/run installs them).
/// </summary>
public sealed class NodePluginTests : IDisposable
{
    readonly string _root = Directory.CreateTempSubdirectory("node").FullName;
    readonly RecordingPluginContext _context;

    public NodePluginTests()
    {
        // Checked first, so without node or npm the test is skipped before the plug-in is
        // activated.
        Assert.SkipUnless(File.Exists("/usr/bin/node") && File.Exists("/usr/bin/npm"), "needs node and npm");
        _context = new RecordingPluginContext("tordatia.node", _root);
        new NodePlugin().Activate(_context);
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Single fails the test unless exactly one registration of that kind exists.
    /// </summary>
    T Registered<T>() => _context.All<T>().Single();

    /// <summary>
    /// Writes the text with its line endings as given, creating the parent folders, and returns the
    /// full path.
    /// </summary>
    string Write(string relative, string text)
    {
        var path = Path.Combine(_root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// The $$ raw string makes {{test}} the interpolation, so single braces stay literal JSON. The
    /// build script prints "built it", and start runs index.js.
    /// </summary>
    void WritePackage(string test) => Write("package.json", $$"""
        { "name": "shop", "version": "1.0.0",
          "scripts": { "build": "node -e \"console.log('built it')\"", "start": "node index.js", "test": "{{test}}" },
          "dependencies": { "left-pad": "^1.3.0" }, "devDependencies": { "eslint": "^9.0.0" } }
        """);

    [Fact]
    public async Task APackageOpensWithItsScriptsAndDependenciesBuildsAndRuns()
    {
        WritePackage("node --test");
        Write("index.js", "console.log('started', process.argv.slice(2).join(' '));\n");
        var project = await Registered<IProjectSystem>().LoadAsync(_root, CancellationToken.None);
        Assert.Equal(("shop", ProjectNodeKind.Project), (project.Name, project.Kind));
        // Scripts are listed in package.json's order.
        Assert.Equal(["build", "start", "test"], project.Children.Single(c => c.Kind == ProjectNodeKind.Scripts).Children.Select(c => c.Name));
        var dependencies = project.Children.Where(c => c.Kind == ProjectNodeKind.Dependencies).ToList();
        // dependencies and devDependencies each form a group, read in that order.
        Assert.Equal(["left-pad", "eslint"], dependencies.SelectMany(d => d.Children).Select(c => c.Name));
        // No npm install ran, so every group reports (not installed).
        Assert.All(dependencies, d => Assert.Equal("(not installed)", d.Detail));

        var build = Registered<IBuildProvider>();
        // The run arguments "on time" are passed to the start script, so index.js prints "started
        // on time".
        var context = new BuildContext(_root, "") { StartupProject = project.Path, Run = RunSettings.Empty with { Arguments = "on time" } };
        // 120 is the affinity the provider gives this folder.
        Assert.Equal(120, build.GetAffinity(context));
        var pane = new RecordingPane();
        Assert.Equal(0, await build.BuildAsync(context, pane, CancellationToken.None));
        Assert.Contains("built it", pane.Text);
        Assert.Equal(0, await build.RunAsync(context, pane, CancellationToken.None));
        Assert.Contains("started on time", pane.Text);
    }

    [Fact]
    public async Task NodeTestFindsAndRunsTheTests()
    {
        // Node 20's and 22's junit report names no test's file (24's does), so the names place each result.
        // Two tests of one name share an id, and it is listed once.
        WritePackage("node --test");
        var file = Write("test/math.test.js", """
            const { describe, it } = require('node:test');
            const assert = require('node:assert');
            describe('math', () => {
              it('adds', () => assert.strictEqual(1 + 1, 2));
              it('adds', () => assert.strictEqual(2 + 2, 4));
              it('is wrong', () => assert.strictEqual(1 + 1, 3));
            });
            """);
        // Ids take the form file::describe::it. The two adds tests share one id, which is listed
        // once, so three tests give two ids.
        var tests = await FindAndRun(["test/math.test.js::math::adds", "test/math.test.js::math::is wrong"]);
        Assert.Equal((file, 4), (tests[0].File, tests[0].Line));
    }

    [Fact]
    public async Task JestFindsAndRunsTheTests()
    {
        Assert.SkipUnless(File.Exists("/usr/bin/jest"), "needs jest (npm install --global jest)");
        WritePackage("jest");
        // Symlinks the global jest into node_modules/.bin, where a project's own jest would sit.
        Directory.CreateDirectory(Path.Combine(_root, "node_modules", ".bin"));
        File.CreateSymbolicLink(Path.Combine(_root, "node_modules", ".bin", "jest"), "/usr/bin/jest");
        Write("sum.test.js", """
            describe('sum', () => {
              test('adds', () => expect(1 + 1).toBe(2));
              test('is wrong', () => expect(1 + 1).toBe(3));
            });
            """);
        await FindAndRun(["sum.test.js::sum::adds", "sum.test.js::sum::is wrong"]);
    }

    async Task<IReadOnlyList<TestCase>> FindAndRun(string[] ids)
    {
        // Discovery must return exactly the expected ids in order. Running them must then give
        // exactly two results: the first passed and the second failed.
        var provider = Registered<ITestProvider>();
        var tests = await provider.DiscoverAsync(_root, new RecordingPane(), CancellationToken.None);
        Assert.Equal(ids, tests.Select(t => t.Id));
        var sink = new Sink();
        var pane = new RecordingPane();
        await provider.RunAsync(_root, tests, sink, pane, CancellationToken.None);
        // The pane's text is the failure message, so a run that fails shows its own output.
        Assert.True(sink.Finished.Count == 2, pane.Text);
        Assert.Equal([TestOutcome.Passed, TestOutcome.Failed], tests.Select(t => sink.Finished[t.Id].Outcome));
        return tests;
    }

    [Fact]
    public async Task TheTypeScriptServerAnswersWithTheFilesErrors()
    {
        Assert.SkipUnless(File.Exists("/usr/bin/typescript-language-server"), "needs typescript-language-server (npm)");
        Write("package.json", """{ "name": "typed" }""");
        Write("tsconfig.json", """{ "compilerOptions": { "strict": true } }""");
        var file = Write("index.ts", "const count: number = 'three';\n");
        // Launch gives the command and arguments for this root; the server speaks LSP over the
        // redirected stdin and stdout.
        var launch = _context.All<LanguageServerDefinition>().Single(d => d.Id == "typescript").Launch(_root)!;
        var start = new ProcessStartInfo(launch.Command, launch.Arguments) { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false, WorkingDirectory = _root };
        using var process = Process.Start(start)!;
        try
        {
            var lsp = MessagePeer.Start(process);
            var uri = new Uri(file).AbsoluteUri;
            // LSP order: the initialize request is answered before initialized is sent, and only
            // then is the file opened.
            await lsp.CallAsync("initialize", new JsonObject
            {
                ["processId"] = Environment.ProcessId, ["rootUri"] = new Uri(_root).AbsoluteUri,
                ["capabilities"] = new JsonObject { ["textDocument"] = new JsonObject { ["publishDiagnostics"] = new JsonObject() } },
            });
            lsp.Notify("initialized", new JsonObject());
            lsp.Notify("textDocument/didOpen", new JsonObject
            {
                ["textDocument"] = new JsonObject { ["uri"] = uri, ["languageId"] = "typescript", ["version"] = 1, ["text"] = File.ReadAllText(file) },
            });
            // Waits for diagnostics for this file's URI with at least one entry, so an empty
            // publish for the file is passed over.
            var published = await lsp.NextAsync(m => (string?)m["method"] == "textDocument/publishDiagnostics" && (string?)m["params"]!["uri"] == uri
                && m["params"]!["diagnostics"]!.AsArray().Count > 0);
            // Strict TypeScript rejects assigning the string 'three' to a number.
            Assert.Contains("not assignable to type 'number'", (string?)published["params"]!["diagnostics"]![0]!["message"]);
        }
        finally
        {
            // Kills the server and everything it started, whether or not the test passed.
            process.Kill(entireProcessTree: true);
        }
    }

    [Fact]
    public void TscLinesBecomeProblemsInTheirFiles()
    {
        var parser = new TypeScriptOutputParser(_root, _root);
        // Plain tsc form, path(line,column): the relative path resolves under the root, and the TS
        // code is split out from the message.
        var plain = Assert.Single(parser.ParseLine("src/a.ts(3,7): error TS2322: Type 'string' is not assignable to type 'number'."));
        Assert.Equal((Path.Combine(_root, "src", "a.ts"), 3, 7, BuildProblemSeverity.Error, "TS2322"), (plain.Path, plain.Line, plain.Column, plain.Severity, plain.Code));
        // The pretty form's ANSI colour escapes are stripped before path:line:column and the
        // message after the code are read.
        var pretty = Assert.Single(parser.ParseLine("\u001b[96msrc/b.ts\u001b[0m:10:2 - \u001b[91merror\u001b[0m\u001b[90m TS1005: \u001b[0m';' expected."));
        Assert.Equal((Path.Combine(_root, "src", "b.ts"), 10, "';' expected."), (pretty.Path, pretty.Line, pretty.Message));
        // An error that names no file still becomes a problem, with a null path.
        Assert.Null(Assert.Single(parser.ParseLine("error TS5083: Cannot read file 'tsconfig.base.json'.")).Path);
        // The summary line yields nothing.
        Assert.Empty(parser.ParseLine("Found 2 errors."));
    }

    [Fact]
    public void TheNodeVersionComesFromThePickThenTheVersionFileThenOptionsThenEnginesThenPath()
    {
        NodeInstall v18 = new("/opt/node18/bin/node", "18.19.0", "nvm"), v20 = new("/usr/bin/node", "20.11.1", "PATH"), v22 = new("/opt/node22/bin/node", "22.1.0", "nvm");
        IReadOnlyList<NodeInstall> installed = [v18, v20, v22];
        // Arguments: the picked path, the (version file, engines) pair, the installs and the
        // options path. A picked path wins over the version file's 18.
        Assert.Equal(v22, NodeVersions.Select("/opt/node22/bin/node", ("18", null), installed, ""));
        // The version file's 18 wins over engines >=22.
        Assert.Equal(v18, NodeVersions.Select(null, ("18", ">=22"), installed, ""));
        // With nothing else given, a non-empty options path is used and reported with the source
        // Options.
        Assert.Equal("Options", NodeVersions.Select(null, (null, null), installed, "/x/node")!.Source);
        // Engines >=21 is met only by 22.1.0.
        Assert.Equal(v22, NodeVersions.Select(null, (null, ">=21"), installed, ""));
        // Both 20.11.1 and 22.1.0 meet ^20 || ^22, and v20 is the one returned.
        Assert.Equal(v20, NodeVersions.Select(null, (null, "^20 || ^22"), installed, ""));
        Write(".nvmrc", "  # pinned\n 20.11 # lts\n");
        // The whole-line comment is skipped, and the trailing # comment and the surrounding spaces
        // are stripped, leaving 20.11.
        Assert.Equal("20.11", NodeVersions.ReadVersionFile(_root));
    }

    sealed class Sink : ITestRunSink
    {
        /// <summary>
        /// Keyed by test id, so a later result for the same id replaces the earlier one.
        /// </summary>
        public Dictionary<string, TestResult> Finished { get; } = [];
        void ITestRunSink.Started(string id) { }
        void ITestRunSink.Finished(TestResult result) => Finished[result.Id] = result;
    }
}
