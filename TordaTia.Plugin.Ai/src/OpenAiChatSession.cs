using System.ClientModel;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using OpenAI.Chat;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Ai;

/// <summary>
/// A conversation with a model that speaks the OpenAI API. Providers of that API differ only in
/// the address and the key, and that is the <see cref="OpenAI.Chat.ChatClient"/> this holds.
///
/// The history it keeps is the API's own, <see cref="ChatMessage"/>s: a system message, then each
/// exchange as the developer -> the assistant -> any tool calls the assistant made and their
/// results, any number of rounds, then usually the final text. The context travels in front of
/// each question.
///
/// A model that won't call tools - not every local one does - is asked again without them and
/// answers from the context alone, which is what a developer got before the tools existed.
/// </summary>
internal sealed class OpenAiChatSession : IChatSession
{
    public OpenAiChatSession(RegisteredAgent agent, OpenAiProvider provider, Uri endpoint, string key,
        WorkspaceTools tools, HttpClient? http = null)
    {
        _agent = agent;
        _provider = provider;
        _endpoint = endpoint;
        _textToolCalls = tools;
        _client = new ChatClient(_agent.Model, OpenAiAgentKind.Credential(key), OpenAiAgentKind.Options(_endpoint, http));
        _history = new List<ChatMessage>
        {
            new SystemChatMessage(
                "You are the assistant in Agent Explorer, a tool window of TordaTia Studio, an IDE. You answer\r\n" +
                "the developer's questions about their open project and the code in front of them.\r\n" +
                "\r\n" +
                "Each message starts with what the IDE shows: the open project, the active document and the\r\n" +
                "selection (or the document) in focus. Use the tools to read more of the project when the\r\n" +
                "answer depends on it: list folders, search, and read the files involved before you answer\r\n" +
                "rather than guessing.\r\n" +
                "\r\n" +
                "You can change files or run commands only while the developer allows it: then you have tools\r\n" +
                "to write, edit or delete files, or to run commands (each may need the developer's yes), and\r\n" +
                "the context says what's allowed. Without them, or when a change or command is refused, show\r\n" +
                "the code or the command and say where it goes; never look for another way to do it. Do only\r\n" +
                "what the developer asked for, and say what you changed and ran. Be concise, and use Markdown\r\n" +
                "code blocks for code.")
        };
    }

    // Tools are offered for at most this many rounds of one question, so a model that keeps calling
    // them can't loop forever; after that it is asked without them.
    private const int MaxToolRounds = 25;

    private readonly RegisteredAgent _agent;
    private readonly OpenAiProvider _provider;
    private readonly Uri _endpoint;
    private readonly WorkspaceTools _textToolCalls;
    private readonly ChatClient _client;
    private readonly List<ChatMessage> _history;

    // Set the first time a provider refuses tools, so the next question goes straight there.
    private bool _noTools;

    public async Task SendAsync(string message, ChatContext context, Action<ChatEvent> report, CancellationToken cancellationToken)
    {
        // The history's length before this question, so a failed or cancelled question can be
        // taken back out to exactly here.
        var keep = _history.Count;
        // Each question carries its own copy of the context, so earlier questions keep the context
        // they were asked in.
        _history.Add(new UserChatMessage("<context>\n" + context.Describe() + "</context>\n\n" + message));

        try
        {
            for (var round = 0; ; round++)
            {
                // Rounds 0 to 24 offer tools; from round 25 on the model is asked without them,
                // and text calls are no longer lifted out, so that round normally ends the loop.
                var result = await StreamWithFallbackAsync(report, allowTools: round < MaxToolRounds, cancellationToken);

                // Calls cut off at the length limit may have half-written arguments, so they are
                // never run, and the whole exchange is dropped.
                if (result.FinishReason == ChatFinishReason.ContentFilter || (result.FinishReason == ChatFinishReason.Length && result.ToolCalls.Count > 0))
                {
                    Forget(keep);
                    report(new ChatEvent.Error(result.FinishReason == ChatFinishReason.ContentFilter
                        ? _provider.Name + " filtered the answer. Try asking another way."
                        : "The answer was cut off at its length limit."));
                    return;
                }

                if (result.ToolCalls.Count == 0)
                {
                    // A plain answer cut off at its length limit is still kept in the history; the
                    // developer is only told it was cut.
                    _history.Add(new AssistantChatMessage(result.Text));
                    if (result.FinishReason == ChatFinishReason.Length)
                    {
                        report(new ChatEvent.Error("The answer was cut off at its length limit."));
                    }
                    return;
                }

                // The assistant's turn that called the tools, with any words it spoke about it too.
                var call = new AssistantChatMessage(result.ToolCalls.Select(c => ChatToolCall.CreateFunctionToolCall(c.Id, c.Name, BinaryData.FromString(c.Arguments))));
                if (result.Text.Length > 0)
                {
                    call.Content.Add(ChatMessageContentPart.CreateTextPart(result.Text));
                }
                _history.Add(call);

                foreach (var tool in result.ToolCalls)
                {
                    // A call streamed with no arguments is taken as an empty object, which is how
                    // a tool without parameters may be called.
                    var arguments = WorkspaceFunction.Input(tool.Arguments.Length == 0 ? "{}" : tool.Arguments);
                    if (arguments is not null)
                    {
                        report(new ChatEvent.Activity(WorkspaceTools.Describe(tool.Name, arguments), !WorkspaceTools.Changes(tool.Name)));
                    }

                    // Arguments that don't parse still get a tool message, because every call the
                    // assistant turn holds needs a result with its id.
                    var (output, failed) = arguments is null
                        ? ("The tool's arguments weren't valid JSON.", true)
                        : _textToolCalls.Run(tool.Name, arguments, cancellationToken);
                    if (WorkspaceTools.Changes(tool.Name))
                    {
                        report(new ChatEvent.Activity(WorkspaceTools.Outcome(tool.Name, arguments, output, failed), true));
                    }

                    // The "Error: " prefix is what tells the model that the result is a failure
                    // rather than the tool's output.
                    _history.Add(new ToolChatMessage(tool.Id, failed ? "Error: " + output : output));
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation takes the question back out and still reaches the caller.
            Forget(keep);
            throw;
        }
        catch (Exception ex) when (Explain(ex) is { } reason)
        {
            Forget(keep);
            report(new ChatEvent.Error(reason));
        }
    }

    /// <summary>
    /// Takes this question's exchange back out, tools and all, when it didn't finish: the question
    /// is asked again next time and the model shouldn't remember the half-answer to it.
    /// </summary>
    private void Forget(int from) => _history.RemoveRange(from, _history.Count - from);

    /// <summary>
    /// One round of the answer with the developer's tools offered. A local model that doesn't know
    /// how to call a tool still answers, just without reading anything, so once it refuses them
    /// they go and it answers again.
    /// </summary>
    private async Task<Answer> StreamWithFallbackAsync(Action<ChatEvent> report, bool allowTools, CancellationToken cancellationToken)
    {
        try
        {
            // Once _noTools is set it stays set for this session, so later questions never offer
            // tools.
            return await StreamAsync(report, allowTools && !_noTools, cancellationToken);
        }
        catch (ClientResultException refused) when (allowTools && !_noTools && RefusesTools(refused))
        {
            _noTools = true;
            report(new ChatEvent.Activity(_agent.Model + " can't use tools, so it answers without reading the project", true));
            // The same round is asked again without tools.
            return await StreamAsync(report, allowTools: false, cancellationToken);
        }
    }

    /// <summary>
    /// A provider answering on tools with 400 is refusing the tools, not the question: plenty of
    /// local models won't call them, and the same chat without them works.
    /// </summary>
    internal static bool RefusesTools(ClientResultException ex) =>
        ex.Status == 400 && (ex.Message.Contains("tool", StringComparison.OrdinalIgnoreCase) || ex.Message.Contains("function", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// One round of the answer, streamed to <paramref name="report"/> as it comes.
    /// </summary>
    /// <remarks>
    /// Text that opens like a tool request gets held: a local model may write
    /// <c>&lt;tool_call&gt;{"name":"WriteFile", ...}&lt;/tool_call&gt;</c> as plain text rather than as
    /// a tool call the API knows, and is acting, not replying. Once the text can't be a request any
    /// more it is shown; when the round ends without the API's own calls, requests written out as
    /// text that name an offered tool are lifted out as calls.
    /// </remarks>
    private async Task<Answer> StreamAsync(Action<ChatEvent> report, bool allowTools, CancellationToken cancellationToken)
    {
        var options = new ChatCompletionOptions();
        if (allowTools)
        {
            foreach (var (name, description, rawParameters, required) in _textToolCalls.Offered())
            {
                // Each tool's parameters become the properties of one object schema, with its
                // required names.
                options.Tools.Add(ChatTool.CreateFunctionTool(name, description, BinaryData.FromObjectAsJson(
                    new { type = "object", properties = rawParameters, required }), null));
            }
        }
        var text = new StringBuilder();
        // The whole text; whether it is still held back because it may be a tool request (0) or
        // shown as it comes (-1); and the round's tool calls as the API streams them in.
        var shown = allowTools ? 0 : -1;
        // Keyed by the stream's index, so calls come out in index order whatever order their
        // pieces arrive in.
        var calls = new SortedDictionary<int, (StringBuilder Id, StringBuilder Name, StringBuilder Arguments)>();
        ChatFinishReason? finish = null;
        await foreach (var update in _client.CompleteChatStreamingAsync(_history.AsEnumerable(), options, cancellationToken))
        {
            foreach (var part in update.ContentUpdate)
            {
                if (string.IsNullOrEmpty(part.Text))
                {
                    continue;
                }
                text.Append(part.Text);
                if (shown < 0)
                {
                    report(new ChatEvent.Text(part.Text));
                }
                else if (!MayBeToolCall(text.ToString()))
                {
                    // The first time the text can't be a call, everything held so far goes out as
                    // one piece; after that each piece goes out as it comes.
                    report(new ChatEvent.Text(text.ToString()));
                    shown = -1;
                }
            }

            foreach (var change in update.ToolCallUpdates)
            {
                if (!calls.TryGetValue(change.Index, out var call))
                {
                    call = (new StringBuilder(), new StringBuilder(), new StringBuilder());
                    calls[change.Index] = call;
                }
                // The id, the name and the arguments arrive in pieces.
                call.Id.Append(change.ToolCallId);
                call.Name.Append(change.FunctionName);
                if (change.FunctionArgumentsUpdate is { IsEmpty: false } arguments)
                {
                    call.Arguments.Append(arguments);
                }
            }

            // The last reason the stream gave is kept, since later updates may carry none.
            finish = update.FinishReason ?? finish;
        }

        // A call the stream gave no id gets one from its position, for example "call_2" for the
        // third, so its tool message can still name it.
        var toolCalls = calls.Values.Select((call, i) => new ToolCall(
            call.Id.Length > 0 ? call.Id.ToString() : "call_" + i, call.Name.ToString(), call.Arguments.ToString())).ToList();
        var answer = text.ToString();

        // A model that doesn't make tool calls through the API may write them out instead: they are
        // lifted out and run as the calls they are.
        if (allowTools && toolCalls.Count == 0)
        {
            var fallen = TextToolCalls(answer, [.. _textToolCalls.Offered().Select(t => t.Item1)]);
            if (fallen is { Count: > 0 })
            {
                // Text already shown stays in the answer; text still held back was only the call.
                return new Answer(shown < 0 ? answer : "", fallen, finish);
            }
        }
        // The buffered tail is spoken now, as the answer it was rather than as an action.
        if (shown >= 0 && answer.Length > 0)
        {
            report(new ChatEvent.Text(answer));
        }
        return new Answer(answer, toolCalls, finish);
    }

    /// <summary>
    /// Whether a stream's opening could still turn out to be a model writing the tool call it means
    /// to make rather than answering in words. Whether the finished text holds a call is decided by
    /// <see cref="TextToolCalls"/>.
    /// </summary>
    internal static bool MayBeToolCall(string text)
    {
        var probe = text.TrimStart();
        if (probe.Length == 0)
        {
            return true; // nothing said yet, so there is nothing to misjudge
        }
        // A JSON object or array may be the request itself.
        if (probe[0] == '[' || probe[0] == '{')
        {
            return true;
        }
        if (probe[0] == '<')
        {
            // Eleven is the length of "<tool_call>": "<tool" is still a prefix and stays held,
            // while "<div" is shown.
            return "<tool_call>".StartsWith(probe[..Math.Min(probe.Length, 11)], StringComparison.Ordinal);
        }
        if (probe[0] == '`')
        {
            // "``" may still become a fence, while "`x" is inline code and shown at once.
            if (!"```".StartsWith(probe[..Math.Min(probe.Length, 3)], StringComparison.Ordinal))
            {
                return false;
            }
            var newline = probe.IndexOf('\n');
            if (newline < 0)
            {
                return true; // still naming the block, which says what it holds
            }
            // The tag is what follows the fence on its first line: "```json\n" gives "json" and
            // stays held, while "```csharp\n" is shown.
            var tag = probe[3..newline].Trim().ToLowerInvariant();
            return tag is "" or "json" or "tool_call"; // anything else is an example of code, not a call
        }
        return false;
    }

    /// <summary>
    /// A call a model wrote out as text rather than made: a <c>&lt;tool_call&gt;</c> tag around its
    /// JSON, the fence around a lone call, or that JSON on its own. Only a request that names a tool
    /// this question offered counts, so an example of the syntax isn't one.
    /// </summary>
    internal static List<ToolCall> TextToolCalls(string text, IReadOnlyCollection<string> offered)
    {
        var candidates = new List<string>();
        // The closing tag may be missing, so a request cut off at the end of the text still counts
        // as a candidate.
        foreach (Match match in Regex.Matches(text, @"<tool_call>(.*?)(?:</tool_call>|$)", RegexOptions.Singleline))
        {
            candidates.Add(match.Groups[1].Value);
        }
        // Fenced blocks are only looked at when there are no tags, and the whole text only when
        // there are neither.
        if (candidates.Count == 0)
        {
            // Unlike MayBeToolCall, any language tag on the fence is accepted here, since only a
            // block naming an offered tool becomes a call.
            foreach (Match match in Regex.Matches(text, @"```[\w-]*[ \t]*\r?\n(.*?)```", RegexOptions.Singleline))
            {
                candidates.Add(match.Groups[1].Value);
            }
        }
        if (candidates.Count == 0)
        {
            candidates.Add(text);
        }

        var calls = new List<ToolCall>();
        foreach (var candidate in candidates)
        {
            JsonElement root;
            try
            {
                // Text that isn't JSON is skipped, so prose around a call never fails the search.
                root = JsonDocument.Parse(candidate.Trim()).RootElement.Clone();
            }
            catch (JsonException)
            {
                continue;
            }
            // An array of requests gives one call for each object in it.
            foreach (var node in root.ValueKind == JsonValueKind.Array ? root.EnumerateArray().ToArray() : [root])
            {
                if (node.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }
                // Both the flat form and the API's own form, with the request under "function",
                // are read.
                var request = node.TryGetProperty("function", out var nested) && nested.ValueKind == JsonValueKind.Object ? nested : node;
                if (!request.TryGetProperty("name", out var name) || name.ValueKind != JsonValueKind.String || !offered.Contains(name.GetString()))
                {
                    continue;
                }
                // Either "arguments" or "parameters" is taken. A string is used as the JSON text
                // it holds and checked only when the call runs, and anything else becomes an empty
                // object.
                var arguments = request.TryGetProperty("arguments", out var a) ? a : request.TryGetProperty("parameters", out var b) ? b : default;
                var json = arguments.ValueKind switch
                {
                    JsonValueKind.Object => arguments.GetRawText(),
                    JsonValueKind.String => arguments.GetString()!,
                    _ => "{}"
                };
                // Ids count only the calls kept, "call_0", "call_1" and so on, across all
                // candidates.
                calls.Add(new ToolCall("call_" + calls.Count, name.GetString()!, json));
            }
        }
        return calls;
    }

    // What to tell the developer about a failed request, or null when it isn't one to explain.
    private string? Explain(Exception ex) => ex switch
    {
        AggregateException aggregate when aggregate.InnerExceptions is { Count: > 0 } inner => Explain(inner[0]),
        ClientResultException failure => failure.Status switch
        {
            0 when failure.InnerException is HttpRequestException or IOException => Unreachable(),
            401 or 403 => _provider.Name + " didn't accept the API key. Check it in Agent Explorer › Edit Agent.",
            404 => _provider.Name + " doesn't know the model " + _agent.Model + ", or the address is wrong. Edit the agent to check them.",
            429 => _provider.Name + "'s rate limit or quota was reached; try again in a moment.",
            >= 500 => _provider.Name + " had a problem; try again in a moment.",
            _ => _provider.Name + ": " + failure.Message
        },
        HttpRequestException or IOException => Unreachable(),
        _ => null
    };

    /// <summary>
    /// A local provider most likely isn't running, while a remote one points to the network.
    /// </summary>
    private string Unreachable() => _provider.IsLocal
        ? $"Couldn't reach {_provider.Name} at {_endpoint}. Is it running?"
        : $"Couldn't reach {_provider.Name} at {_endpoint}. Check the network connection.";

    // What one round of the stream came to: its text, any tool calls, and why it ended.
    private sealed record Answer(string Text, List<ToolCall> ToolCalls, ChatFinishReason? FinishReason);

    // A call the stream finished assembling: which tool, with the arguments the model wrote.
    internal sealed record ToolCall(string Id, string Name, string Arguments);
}
