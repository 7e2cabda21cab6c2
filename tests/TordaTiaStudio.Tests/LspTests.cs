/*
 * Starts the LSP client against real language servers and checks the static helpers that convert
 * editor offsets to LSP positions and apply edits. Events stands in for the session side: it
 * completes one task with the first non-empty diagnostics push and another when the server exits,
 * and refuses workspace edits. The first test runs the VB language server built beside the tests
 * through dotnet on a temp project, opens a file that calls an undefined method and waits for the
 * error. The second does the same with typescript-language-server and is skipped when that server
 * isn't installed.
 */
using AvaloniaEdit.Document;
using TordaTia.Sdk;
using TordaTia.Studio.Services.Lsp;
using Xunit;

namespace TordaTia.Studio.Tests;

public sealed class LspTests
{
    /// <summary>
    /// The third line calls a method that is never declared, which the server reports as the only
    /// error.
    /// </summary>
    private const string Source = """
        Module Program
            Sub Main()
                Undefined()
            End Sub
        End Module
        """;

    /// <summary>What the client hands on, as a session would get it.</summary>
    private sealed class Events : ILspClientEvents
    {
        /// <summary>
        /// RunContinuationsAsynchronously keeps the test's awaiting code from running inline on the
        /// thread that delivers the notification.
        /// </summary>
        public TaskCompletionSource<(string Path, IReadOnlyList<LspDiagnostic> Diagnostics)> Diagnostics { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        public TaskCompletionSource Exited { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public void OnDiagnostics(string path, IReadOnlyList<LspDiagnostic> diagnostics)
        {
            // Empty pushes are ignored, so the task completes only with a push that carries
            // diagnostics.
            if (diagnostics.Count > 0) Diagnostics.TrySetResult((path, diagnostics));
        }
        public void OnDiagnosticsRefresh() { }
        public void OnSemanticTokensRefresh() { }
        public void OnInlayHintsRefresh() { }
        public void OnDiagnosticSourcesChanged() { }
        public object? GetConfiguration(string? section) => null;
        public void OnProgress(string? title, string? message, int? percentage, bool end) { }
        public void OnLog(string message) { }
        public Task<bool> ApplyEditAsync(LspWorkspaceEdit edit) => Task.FromResult(false);
        public void OnExited() => Exited.TrySetResult();
    }

    [Fact]
    public async Task ClientStartsAServerOpensADocumentAndGetsItsDiagnostics()
    {
        // The VB language server, built beside the tests.
        var server = Path.Combine(AppContext.BaseDirectory, "TordaTia.VbLanguageServer.dll");
        var folder = Directory.CreateTempSubdirectory("studio-lsp").FullName;
        // A minimal project file gives the server a project to load for the folder.
        File.WriteAllText(Path.Combine(folder, "Sample.vbproj"), """
            <Project Sdk="Microsoft.NET.Sdk">
              <PropertyGroup><OutputType>Exe</OutputType><TargetFramework>net10.0</TargetFramework></PropertyGroup>
            </Project>
            """);
        var file = Path.Combine(folder, "Program.vb");
        File.WriteAllText(file, Source);
        var events = new Events();
        var ct = TestContext.Current.CancellationToken;

        // Starts the server process; InitializeAsync then does the initialize handshake before the
        // document is opened.
        var client = LspClient.Start(new LanguageServerLaunch("dotnet", [server]), folder, events);
        try
        {
            await client.InitializeAsync(folder, null, ct);
            Assert.True(client.Supports("hoverProvider"));
            Assert.NotEqual(TextDocumentSyncKind.None, client.SyncKind);

            await client.NotifyAsync("textDocument/didOpen",
                new { textDocument = new { uri = Lsp.ToUri(file), languageId = "vb", version = 1, text = Source } });
            // Analysis can be slow on a cold start, hence the long timeout; cancelling the test
            // run still ends the wait.
            var (path, diagnostics) = await events.Diagnostics.Task.WaitAsync(TimeSpan.FromSeconds(120), ct);

            Assert.Equal(file, path);
            var error = Assert.Single(diagnostics);
            Assert.Equal(DiagnosticSeverity.Error, error.Severity);
            Assert.Equal("BC30451", error.Code);
            Assert.Equal(new LspPosition(2, 8), error.Range.Start);
        }
        finally
        {
            // Disposing the client stops the server, and the Exited wait after cleanup checks that
            // OnExited was raised.
            await client.DisposeAsync();
            Directory.Delete(folder, true);
        }
        await events.Exited.Task.WaitAsync(TimeSpan.FromSeconds(10), ct);
    }

    [Fact]
    public async Task AServerThatOnlyPushesDiagnosticsSendsThemToTheClient()
    {
        // typescript-language-server has no pull mode: it pushes only to a client that declares publishDiagnostics.
        Assert.SkipUnless(File.Exists("/usr/bin/typescript-language-server"), "needs typescript-language-server (npm)");
        var folder = Directory.CreateTempSubdirectory("studio-lsp").FullName;
        var file = Path.Combine(folder, "index.ts");
        File.WriteAllText(file, "const count: number = 'three';\n");
        var events = new Events();
        var ct = TestContext.Current.CancellationToken;
        var client = LspClient.Start(new LanguageServerLaunch("typescript-language-server", ["--stdio"]), folder, events);
        try
        {
            await client.InitializeAsync(folder, null, ct);
            await client.NotifyAsync("textDocument/didOpen",
                new { textDocument = new { uri = Lsp.ToUri(file), languageId = "typescript", version = 1, text = File.ReadAllText(file) } });
            var (path, diagnostics) = await events.Diagnostics.Task.WaitAsync(TimeSpan.FromSeconds(60), ct);
            Assert.Equal(file, path);
            Assert.Contains("not assignable to type 'number'", Assert.Single(diagnostics).Message);
        }
        finally
        {
            await client.DisposeAsync();
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void PositionsAndOffsetsConvertBothWaysAndClamp()
    {
        var document = new TextDocument("ab\ncdef\n");
        Assert.Equal(new LspPosition(1, 2), Lsp.PositionAt(document, 5));
        Assert.Equal(5, Lsp.OffsetOf(document, new LspPosition(1, 2)));
        // Past the end of a line lands at its end, not on the next line; below the last line, in the last.
        Assert.Equal(2, Lsp.OffsetOf(document, new LspPosition(0, 9)));
        Assert.Equal(8, Lsp.OffsetOf(document, new LspPosition(7, 0)));
        Assert.Equal(new LspPosition(2, 0), Lsp.PositionAt(document, 99));
    }

    [Fact]
    public void EditsApplyAgainstTheOriginalTextInOneUndoStep()
    {
        var document = new TextDocument("let x = 1;\nlet y = x;\n");
        LspRange At(int line, int start, int end) => new(new LspPosition(line, start), new LspPosition(line, end));
        Lsp.ApplyEdits(document, [
            new LspTextEdit(At(0, 4, 5), "count"),
            new LspTextEdit(At(1, 8, 9), "count"),
            // Two inserts at one spot stay in list order.
            new LspTextEdit(At(1, 0, 0), "// a"),
            new LspTextEdit(At(1, 0, 0), "b\n"),
        ]);
        Assert.Equal("let count = 1;\n// ab\nlet y = count;\n", document.Text);
        // One undo reverts all four edits.
        document.UndoStack.Undo();
        Assert.Equal("let x = 1;\nlet y = x;\n", document.Text);
    }
}
