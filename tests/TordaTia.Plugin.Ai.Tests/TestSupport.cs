using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using TordaTia.Sdk;

// The tests change PATH and XDG_DATA_HOME, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TordaTia.Plugin.Ai.Tests;

/// <summary>A folder of its own for one test, removed afterwards.</summary>
sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("ai-tests-").FullName;

    public string Write(string relative, string text)
    {
        var file = System.IO.Path.Combine(Path, relative);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file)!);
        File.WriteAllText(file, text);
        return file;
    }

    public void Dispose()
    {
        try { Directory.Delete(Path, recursive: true); } catch (IOException) { }
    }
}

/// <summary>A clock the test moves by hand.</summary>
sealed class ManualClock : TimeProvider
{
    DateTimeOffset _now = new(2026, 1, 1, 12, 0, 0, TimeSpan.Zero);

    public override DateTimeOffset GetUtcNow() => _now;

    public void Advance(TimeSpan by) => _now += by;
}

/// <summary>
/// A plain stand-in for an OpenAI-compatible server, on 127.0.0.1: it lists one model, and answers a streamed chat
/// from the request it gets. Offered tools and no tool result yet: it calls <c>read_file</c> on the path the user's
/// message names last ("… file NAME"); with a tool result, it answers with that result and the user's words.
/// </summary>
sealed class FakeOpenAiServer : IDisposable
{
    readonly HttpListener _listener = new();
    readonly Task _serving;

    public FakeOpenAiServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Address = $"http://127.0.0.1:{port}/v1";
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _serving = Task.Run(ServeAsync);
    }

    public string Address { get; }

    /// <summary>Every chat request's body, in order.</summary>
    public List<JsonNode> Requests { get; } = [];

    async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }

            using var response = context.Response;
            if (context.Request.Url!.AbsolutePath.EndsWith("/models"))
            {
                await WriteAsync(response, "application/json", """{"object":"list","data":[{"id":"fake-model","object":"model","created":0,"owned_by":"tests"}]}""");
                continue;
            }

            var request = JsonNode.Parse(await new StreamReader(context.Request.InputStream).ReadToEndAsync())!;
            lock (Requests) Requests.Add(request);
            var messages = request["messages"]!.AsArray();
            var user = messages.Last(m => (string?)m!["role"] == "user")!["content"]!;
            var said = user is JsonArray parts ? string.Concat(parts.Select(p => (string?)p!["text"])) : (string?)user ?? "";
            var last = messages[^1]!;

            var chunks = new List<object>();
            if ((string?)last["role"] == "tool")
            {
                var result = last["content"] is JsonArray content ? string.Concat(content.Select(p => (string?)p!["text"])) : (string?)last["content"];
                chunks.Add(Delta(new { role = "assistant", content = "The tool said: " }));
                chunks.Add(Delta(new { content = result!.Trim() + ". You asked: " + said[(said.LastIndexOf("</context>") + 10)..].Trim() }));
                chunks.Add(Delta(new { }, "stop"));
            }
            else if (request["tools"] is JsonArray { Count: > 0 })
            {
                var path = said.Split(' ').Last().Trim('.', '?');
                var arguments = JsonSerializer.Serialize(new { path });
                chunks.Add(Delta(new { role = "assistant", tool_calls = new[] { new { index = 0, id = "call_1", type = "function", function = new { name = "read_file", arguments = "" } } } }));
                chunks.Add(Delta(new { tool_calls = new[] { new { index = 0, function = new { arguments } } } }));
                chunks.Add(Delta(new { }, "tool_calls"));
            }
            else
            {
                chunks.Add(Delta(new { role = "assistant", content = said }));
                chunks.Add(Delta(new { }, "stop"));
            }

            var body = new StringBuilder();
            foreach (var chunk in chunks) body.Append("data: ").Append(JsonSerializer.Serialize(chunk)).Append("\n\n");
            body.Append("data: [DONE]\n\n");
            await WriteAsync(response, "text/event-stream", body.ToString());
        }
    }

    static object Delta(object delta, string? finish = null) => new
    {
        id = "chatcmpl-1",
        @object = "chat.completion.chunk",
        created = 0,
        model = "fake-model",
        choices = new[] { new { index = 0, delta, finish_reason = finish } },
    };

    static async Task WriteAsync(HttpListenerResponse response, string type, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        response.ContentType = type;
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes);
    }

    public void Dispose()
    {
        _listener.Stop();
        _listener.Close();
        _serving.Wait(TimeSpan.FromSeconds(5));
    }
}

static class Chat
{
    /// <summary>Sends one message and gathers what the session reports.</summary>
    public static async Task<List<ChatEvent>> SendAsync(IChatSession session, string message, string? root, AgentAbilities allowed = AgentAbilities.None)
    {
        var events = new List<ChatEvent>();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        await session.SendAsync(message, new ChatContext { ProjectRoot = root, Allowed = allowed }, e => { lock (events) events.Add(e); }, timeout.Token);
        return events;
    }

    public static string Text(IEnumerable<ChatEvent> events) => string.Concat(events.OfType<ChatEvent.Text>().Select(t => t.Delta));
}
