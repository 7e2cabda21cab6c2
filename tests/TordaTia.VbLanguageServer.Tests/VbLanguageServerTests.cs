/*
 * Drives VbLanguageServer end to end over an in-memory duplex stream while the test plays the
 * JSON-RPC client. Each test instance writes a temporary Sample.vbproj and Program.vb, starts the
 * server's run loop, sends initialize, then opens the file with the same text that is on disk. The
 * tests then send LSP requests through Ask, which builds positions with At, and read the answers
 * as raw JsonElement. Diagnostics catches the first publishDiagnostics notification the server
 * pushes. DisposeAsync sends exit, waits for the run loop to end and only then deletes the folder.
 */
using System.Text.Json;
using Microsoft.CodeAnalysis.Text;
using Nerdbank.Streams;
using StreamJsonRpc;
using Xunit;

namespace TordaTia.VbLanguageServer.Tests;

public sealed class VbLanguageServerTests : IAsyncLifetime
{
    private const string Source = """
        Module Program
            ''' <summary>Adds two numbers.</summary>
            Function Add(a As Integer, b As Integer) As Integer
                Return a + b
            End Function

            Sub Main()
                Dim total = Add(1, 2)
                Undefined()
            End Sub
        End Module
        """;

    /// <summary>
    /// A field initializer, so xUnit's new instance for each test gets its own folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("vbls").FullName;
    private readonly Diagnostics _diagnostics = new();
    /// <summary>
    /// These four are set in InitializeAsync, which xUnit runs before each test, hence the null!
    /// initializers.
    /// </summary>
    private VbLanguageServer _server = null!;
    private JsonRpc _client = null!;
    private Task _run = null!;
    private string _uri = null!;

    public async ValueTask InitializeAsync()
    {
        // A project file in the root folder lets the server load the file as part of a project;
        // the first test expects that project to be named Sample.
        File.WriteAllText(Path.Combine(_folder, "Sample.vbproj"), """
            <Project Sdk="Microsoft.NET.Sdk">
              <PropertyGroup><OutputType>Exe</OutputType><TargetFramework>net10.0</TargetFramework><RootNamespace>Sample</RootNamespace></PropertyGroup>
            </Project>
            """);
        var file = Path.Combine(_folder, "Program.vb");
        File.WriteAllText(file, Source);
        _uri = new Uri(file).AbsoluteUri;
        // Bytes written to one end of the pair are read from the other, so the server uses its end
        // for both input and output.
        var (serverStream, clientStream) = FullDuplexStream.CreatePair();
        _server = new VbLanguageServer(serverStream, serverStream);
        // The run loop is started but not awaited; keeping the task lets DisposeAsync wait for it
        // to finish after exit.
        _run = _server.RunAsync();
        // HeaderDelimitedMessageHandler frames each message with a Content-Length header as LSP
        // does, and the System.Text.Json formatter lets results be read as JsonElement.
        _client = new JsonRpc(new HeaderDelimitedMessageHandler(clientStream, clientStream, new SystemTextJsonFormatter()));
        // Registered before listening starts, so diagnostics the server sends after didOpen are
        // not missed.
        _client.AddLocalRpcTarget(_diagnostics);
        _client.StartListening();
        var initialize = await _client.InvokeWithParameterObjectAsync<JsonElement>("initialize", new { processId = (int?)null, rootUri = new Uri(_folder).AbsoluteUri, capabilities = new { } });
        Assert.True(initialize.GetProperty("capabilities").GetProperty("hoverProvider").GetBoolean());
        // didOpen is a notification, so nothing is awaited from the server; diagnostics arrive
        // later through Diagnostics.
        await _client.NotifyWithParameterObjectAsync("textDocument/didOpen", new { textDocument = new { uri = _uri, languageId = "vb", version = 1, text = Source } });
    }

    public async ValueTask DisposeAsync()
    {
        // The exit notification makes RunAsync complete; WaitAsync throws a TimeoutException if it
        // hasn't within 10 seconds.
        await _client.NotifyAsync("exit");
        await _run.WaitAsync(TimeSpan.FromSeconds(10));
        _client.Dispose();
        _server.Dispose();
        // The folder is deleted recursively, and only after client and server are disposed.
        Directory.Delete(_folder, true);
    }

    private static object At(string text, int shift = 0)
    {
        var line = SourceText.From(Source).Lines.GetLinePosition(Source.IndexOf(text, StringComparison.Ordinal) + shift);
        return new { line = line.Line, character = line.Character };
    }

    /// <summary>
    /// Sends the textDocument and position shape that definition, completion and hover all take,
    /// cancelled with the test's token.
    /// </summary>
    private Task<JsonElement> Ask(string method, object position) =>
        _client.InvokeWithParameterObjectAsync<JsonElement>(method, new { textDocument = new { uri = _uri }, position }, TestContext.Current.CancellationToken);

    [Fact]
    public async Task ProjectIsLoadedAndItsErrorsSymbolsAndDefinitionsAnswered()
    {
        // Loading the project can be slow, so the first diagnostics are awaited for up to 90
        // seconds; any later publish is ignored.
        var published = await _diagnostics.Received.Task.WaitAsync(TimeSpan.FromSeconds(90), TestContext.Current.CancellationToken);
        Assert.Equal(_uri, published.GetProperty("uri").GetString());
        // Exactly one error is expected: BC30451, the VB compiler's undeclared-name error, on the
        // Undefined() line.
        var error = Assert.Single(published.GetProperty("diagnostics").EnumerateArray());
        Assert.Equal("BC30451", error.GetProperty("code").GetString());
        Assert.Equal(8, error.GetProperty("range").GetProperty("start").GetProperty("line").GetInt32());
        // Workspace.Find takes a local file path, not the URI.
        Assert.Equal("Sample", _server.Workspace.Find(new Uri(_uri).LocalPath)!.Project.Name);

        var symbols = await _client.InvokeWithParameterObjectAsync<JsonElement>("textDocument/documentSymbol", new { textDocument = new { uri = _uri } }, TestContext.Current.CancellationToken);
        var module = Assert.Single(symbols.EnumerateArray());
        Assert.Equal("Program", module.GetProperty("name").GetString());
        // Member names carry their parameter types, so Add shows as "Add(Integer, Integer)".
        Assert.Equal(["Add(Integer, Integer)", "Main()"], module.GetProperty("children").EnumerateArray().Select(c => c.GetProperty("name").GetString()));

        var definition = Assert.Single((await Ask("textDocument/definition", At("Add(1"))).EnumerateArray());
        Assert.Equal(_uri, definition.GetProperty("uri").GetString());
        Assert.Equal(2, definition.GetProperty("range").GetProperty("start").GetProperty("line").GetInt32());
    }

    [Fact]
    public async Task CompletionAndHoverAnswerForVisualBasic()
    {
        // The position sits in the middle of "Add"; kind 2 is LSP's Method kind, and the text edit
        // inserts the whole name.
        var completion = await Ask("textDocument/completion", At("Add(1", 2));
        var item = completion.GetProperty("items").EnumerateArray().Single(i => i.GetProperty("label").GetString() == "Add");
        Assert.Equal(2, item.GetProperty("kind").GetInt32());
        Assert.Equal("Add", item.GetProperty("textEdit").GetProperty("newText").GetString());
        // The item goes back to the server unchanged, and the resolved copy gains the signature as
        // detail and the XML doc summary as documentation.
        var resolved = await _client.InvokeWithParameterObjectAsync<JsonElement>("completionItem/resolve", item, TestContext.Current.CancellationToken);
        Assert.Contains("Add(a As Integer, b As Integer) As Integer", resolved.GetProperty("detail").GetString());
        Assert.Equal("Adds two numbers.", resolved.GetProperty("documentation").GetProperty("value").GetString());

        var hover = await Ask("textDocument/hover", At("Add(1"));
        var markdown = hover.GetProperty("contents").GetProperty("value").GetString();
        // The hover markdown is a vb code fence holding the signature, followed by the summary
        // text.
        Assert.StartsWith("```vb\n", markdown);
        Assert.Contains("Add(a As Integer, b As Integer) As Integer", markdown);
        Assert.EndsWith("Adds two numbers.", markdown);
    }

    private sealed class Diagnostics
    {
        /// <summary>
        /// Continuations run asynchronously so the awaiting test doesn't resume inline on the
        /// thread that dispatched the notification.
        /// </summary>
        public TaskCompletionSource<JsonElement> Received { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>
        /// The whole params object binds to the single parameter; Clone gives an element that
        /// outlives the message's JSON document, and TrySetResult keeps only the first
        /// notification.
        /// </summary>
        [JsonRpcMethod("textDocument/publishDiagnostics", UseSingleObjectParameterDeserialization = true)]
        public void Publish(JsonElement parameters) => Received.TrySetResult(parameters.Clone());
    }
}
