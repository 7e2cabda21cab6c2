/*
 * Runs one chat turn against the Gemini API. SendAsync adds a user turn carrying the IDE context,
 * then streams an answer through StreamWithFallbackAsync and StreamAsync, runs each tool call it
 * gets, and sends the results back as a user turn, repeating until an answer has no calls.
 * _history is the shared state: every request sends all of it. A blocked, cancelled or
 * recognised-failing turn is cut back to the count taken when it began. Explain turns known
 * exceptions into messages for the developer and returns null for all others.
 */
using System.Net.Http;
using System.Text.Json;
using Google.GenAI;
using Google.GenAI.Types;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Ai;

/// <summary>One conversation with Gemini on one agent, with its tools, kept in memory.</summary>
/// <remarks>
/// Gemini takes the conversation as <see cref="Content"/> parts; this keeps that list with every
/// thought signature the model sent, since thinking models (2.5 and 3) must see their
/// function-call turns handed back unchanged or answer a tool result with an empty one.
/// </remarks>
internal sealed class GeminiChatSession(RegisteredAgent agent, string? key, WorkspaceTools tools, Func<HttpClient>? http = null, string? baseUrl = null) : IChatSession, IAsyncDisposable
{
    /// <summary>
    /// The client is built from the key, the optional HttpClient factory and the base URL, and
    /// DisposeAsync releases it.
    /// </summary>
    private readonly Client _client = GeminiAgentKind.Client(key, http, baseUrl);
    /// <summary>
    /// Holds alternating user and model Contents. Model parts are stored exactly as streamed,
    /// thoughts included, and are resent on every request.
    /// </summary>
    private readonly List<Content> _history = [];
    /// <summary>
    /// Set by StreamWithFallbackAsync when the service rejects the thinking level, and never
    /// cleared, so every later request in this session leaves it out.
    /// </summary>
    private bool _noThinkingLevel;
    /// <summary>The most tool rounds one question lets the model run before answering.</summary>
    private const int MaxToolRounds = 25;

    public async Task SendAsync(string message, ChatContext context, Action<ChatEvent> report, CancellationToken cancellationToken)
    {
        // Marks where this turn's entries begin, so that Forget(start) removes only this turn's
        // user, model and tool-result entries.
        var start = _history.Count;
        _history.Add(new Content
        {
            Role = "user",
            Parts = [Part.FromText("<context>\n" + context.Describe() + "</context>\n\n" + message)],
        });
        try
        {
            var round = 0;
            while (true)
            {
                // Tools are offered only while round is under MaxToolRounds. After 25 tool rounds,
                // the 26th request carries no tools, so the model has to answer in text.
                var answer = await StreamWithFallbackAsync(report, round < MaxToolRounds, cancellationToken);
                // A blocked answer, or one cut off while holding calls (which may be incomplete),
                // discards the whole turn rather than keeping half of it in history.
                if (answer.Blocked is not null || (answer.FinishReason == FinishReason.MaxTokens && answer.Calls.Count > 0))
                {
                    Forget(start);
                    report(new ChatEvent.Error(answer.Blocked ?? "The answer was cut off at its length limit."));
                    return;
                }

                // Added before the calls run, so the function-call turn comes before its responses
                // in history.
                _history.Add(new Content { Role = "model", Parts = answer.Parts });
                if (answer.Calls.Count == 0)
                {
                    // A text answer cut off at the limit stays in history and is still shown; the
                    // error only flags it.
                    if (answer.FinishReason == FinishReason.MaxTokens)
                    {
                        report(new ChatEvent.Error("The answer was cut off at its length limit."));
                    }

                    return;
                }

                var responses = new List<Part>();
                foreach (var call in answer.Calls)
                {
                    var name = call.Name ?? "";
                    // Arguments go through JSON into WorkspaceFunction.Input, and missing
                    // arguments become "{}". When Input gives null, an error response is still
                    // sent, so each call gets exactly one response.
                    var json = JsonSerializer.Serialize(call.Args ?? new Dictionary<string, object>());
                    var args = WorkspaceFunction.Input(json);
                    if (args is not null)
                    {
                        // Reported before the tool runs. For tools that change things, a second
                        // activity with the outcome follows once the run is done.
                        report(new ChatEvent.Activity(WorkspaceTools.Describe(name, args), !WorkspaceTools.Changes(name)));
                    }

                    var (result, error) = args is not null
                        ? tools.Run(name, args, cancellationToken)
                        : ("The call's arguments weren't an object.", true);
                    // args may be null here, when the arguments weren't an object; Outcome
                    // receives it as it is.
                    if (WorkspaceTools.Changes(name))
                    {
                        report(new ChatEvent.Activity(WorkspaceTools.Outcome(name, args, result, error), true));
                    }

                    // The result is keyed "error" or "output" by the error flag. Id and Name
                    // repeat the call's, so the model can match each response to its call.
                    responses.Add(new Part
                    {
                        FunctionResponse = new FunctionResponse
                        {
                            Id = call.Id,
                            Name = name,
                            Response = new Dictionary<string, object> { [error ? "error" : "output"] = result },
                        },
                    });
                }

                // The results go back as a user turn, as the API wants them.
                _history.Add(new Content { Role = "user", Parts = responses });
                // Counts finished tool rounds for the MaxToolRounds check.
                round++;
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation rolls the turn back and rethrows, so the caller still sees it.
            Forget(start);
            throw;
        }
        catch (Exception ex) when (Explain(ex) is { } reason)
        {
            // Only exceptions that Explain recognises reach this point: the turn is dropped and
            // the reason is shown as an error instead of being thrown.
            Forget(start);
            report(new ChatEvent.Error(reason));
        }
    }

    /// <summary>Leaves behind what a turn that failed to answer added.</summary>
    private void Forget(int from) => _history.RemoveRange(from, _history.Count - from);

    /// <summary>The thinking level to send (none for copies that predate it).</summary>
    private ThinkingLevel? ThinkingLevel() => _noThinkingLevel || agent.Model.StartsWith("gemini-2", StringComparison.Ordinal)
        ? null
        : agent.Effort switch { "low" => Google.GenAI.Types.ThinkingLevel.Low, "high" => Google.GenAI.Types.ThinkingLevel.High, _ => Google.GenAI.Types.ThinkingLevel.Medium };

    /// <summary>
    /// Retries at most once: after _noThinkingLevel is set, ThinkingLevel() returns null, so the
    /// filter fails and a second rejection propagates.
    /// </summary>
    private async Task<Answer> StreamWithFallbackAsync(Action<ChatEvent> report, bool allowTools, CancellationToken cancellationToken)
    {
        while (true)
        {
            try
            {
                return await StreamAsync(report, allowTools, cancellationToken);
            }
            catch (Exception ex) when (Explain(ex) is not null && ThinkingLevel() is not null && RejectsThinkingLevel(ex))
            {
                // A copy that predates the thinking-level setting gets the pre-setting way.
                _noThinkingLevel = true;
            }
        }

        /// <summary>True when a rejection is about the thinking configuration itself.</summary>
        static bool RejectsThinkingLevel(Exception ex) => ex switch
        {
            ClientError c => c.Message.Contains("thinkingLevel", StringComparison.OrdinalIgnoreCase)
                || c.Message.Contains("thinking_level", StringComparison.OrdinalIgnoreCase),
            _ => false,
        };
    }

    private async Task<Answer> StreamAsync(Action<ChatEvent> report, bool allowTools, CancellationToken cancellationToken)
    {
        // Built fresh for each request. Tools and the thinking level can differ between rounds and
        // after the fallback.
        var config = new GenerateContentConfig
        {
            SystemInstruction = new Content
            {
                Parts = [Part.FromText("""
                    You are the assistant in Agent Explorer, a tool window of TordaTia Studio, an IDE. You answer
                    the developer's questions about their open project and the code in front of them.

                    Each message starts with what the IDE shows: the open project, the active document and the
                    selection (or the document) in focus. Use the tools to read more of the project when the
                    answer depends on it: list folders, search, and read the files involved before you answer
                    rather than guessing.

                    You can change files or run commands only while the developer allows it: then you have tools
                    to write, edit or delete files, or to run commands (each may need the developer's yes), and
                    the context says what's allowed. Without them, or when a change or command is refused, show
                    the code or the command and say where it goes; never look for another way to do it. Do only
                    what the developer asked for, and say what you changed and ran. Be concise, and use Markdown
                    code blocks for code.
                    """)],
            },
        };
        // Null for models starting "gemini-2" and after the fallback. Otherwise effort "low" and
        // "high" map directly, and any other value, null included, gives Medium.
        if (ThinkingLevel() is { } level)
        {
            config.ThinkingConfig = new ThinkingConfig { ThinkingLevel = level };
        }

        if (allowTools)
        {
            config.Tools = [new Tool
            {
                // Each offered tool becomes a declaration whose parameters are a JSON Schema
                // object built from the tool's properties and required list.
                FunctionDeclarations = tools.Offered().Select(t => new FunctionDeclaration
                {
                    Name = t.Name,
                    Description = t.Description,
                    ParametersJsonSchema = new { type = "object", properties = t.Parameters, required = t.Required },
                }).ToList(),
            }];
        }

        var parts = new List<Part>();
        var calls = new List<FunctionCall>();
        FinishReason? finish = null;
        string? blocked = null;
        // A snapshot of history is sent, so the request does not depend on later changes to
        // _history.
        await foreach (var response in _client.Models.GenerateContentStreamAsync(agent.Model, _history.ToList(), config, cancellationToken: cancellationToken))
        {
            // Any chunk may carry a block reason. A later one overwrites an earlier one, and so
            // can a stop reason found below.
            if (response.PromptFeedback?.BlockReason is { } b)
            {
                blocked = $"Gemini blocked the request ({b.Value}). Try asking another way.";
            }

            // Only the first candidate of each chunk is read.
            var candidate = response.Candidates?.FirstOrDefault();
            foreach (var part in candidate?.Content?.Parts ?? [])
            {
                // Every part is kept, thoughts and signatures included, so history holds the
                // answer unchanged. Only non-thought, non-empty text is streamed to the developer.
                parts.Add(part);
                if (part.FunctionCall is { } call)
                {
                    calls.Add(call);
                }
                else if (part.Thought != true && !string.IsNullOrEmpty(part.Text))
                {
                    report(new ChatEvent.Text(part.Text));
                }
            }

            // The last finish reason seen wins. The safety-type reasons listed here also turn the
            // answer into a blocked one.
            if (candidate?.FinishReason is { } r)
            {
                finish = r;
                if (r == FinishReason.Safety || r == FinishReason.ProhibitedContent || r == FinishReason.Blocklist || r == FinishReason.Spii || r == FinishReason.Recitation)
                {
                    blocked = $"Gemini stopped the answer ({r.Value}). Try asking another way.";
                }
            }
        }

        return new Answer(parts, calls, finish, blocked);
    }

    /// <summary>
    /// Parts is the full model turn for history, and Calls holds the function calls found among
    /// those parts.
    /// </summary>
    private sealed record Answer(List<Part> Parts, List<FunctionCall> Calls, FinishReason? FinishReason, string? Blocked);

    /// <summary>
    /// Order matters: a 400 that mentions an API key is matched before the catch-all ClientError
    /// arm, and anything unlisted gives null, so callers' exception filters let it propagate.
    /// </summary>
    private string? Explain(Exception ex) => ex switch
    {
        ClientError { StatusCode: 400 } c when c.Message.Contains("API key", StringComparison.OrdinalIgnoreCase) =>
            "Google didn't accept the API key. Check it in Agent Explorer › Edit Agent.",
        ClientError { StatusCode: 401 or 403 } =>
            "Google didn't accept the API key, or it can't use that model. Check it in Agent Explorer › Edit Agent.",
        ClientError { StatusCode: 404 } =>
            "Google doesn't know the model " + agent.Model + ". Edit the agent to choose another.",
        ClientError { StatusCode: 429 } =>
            "The Gemini API's rate limit or quota was reached (the free tier's is small); try again later.",
        ServerError => "The Gemini API had a problem; try again in a moment.",
        ClientError api => "Gemini: " + api.Message,
        HttpRequestException or IOException => "Couldn't reach the Gemini API. Check the network connection.",
        _ => null,
    };

    /// <inheritdoc/>
    public ValueTask DisposeAsync() => _client.DisposeAsync();
}
