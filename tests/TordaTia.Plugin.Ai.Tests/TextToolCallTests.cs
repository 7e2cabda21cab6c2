/*
 * Checks how the chat session pulls tool calls out of a model's reply text and how tool arguments
 * become a string map. The cases cover tagged, fenced and function-wrapped JSON, the refusal of
 * tools that weren't offered and of plain prose, and which partial texts are held back while they
 * could still turn into a call.
 */
namespace TordaTia.Plugin.Ai.Tests;

public sealed class TextToolCallTests
{
    /// <summary>
    /// Only these two names count as tools; JSON naming any other tool yields no call.
    /// </summary>
    static readonly string[] Offered = ["list_files", "read_file"];

    [Theory]
    [InlineData("<tool_call>{\"name\":\"read_file\",\"arguments\":{\"path\":\"a.cs\"}}</tool_call>", "read_file", "{\"path\":\"a.cs\"}")]
    [InlineData("Let me look.\n```json\n{\"name\":\"list_files\",\"parameters\":{\"path\":\"src\"}}\n```", "list_files", "{\"path\":\"src\"}")]
    [InlineData("{\"type\":\"function\",\"function\":{\"name\":\"read_file\",\"arguments\":\"{\\\"path\\\":\\\"b\\\"}\"}}", "read_file", "{\"path\":\"b\"}")]
    public void A_call_written_as_text_is_lifted_out(string text, string name, string arguments)
    {
        var call = Assert.Single(OpenAiChatSession.TextToolCalls(text, Offered));

        // Lifted calls are numbered from "call_0". "parameters" is read like "arguments", and an
        // arguments value given as a JSON string is unwrapped to the object it holds.
        Assert.Equal(new OpenAiChatSession.ToolCall("call_0", name, arguments), call);
    }

    [Fact]
    public void Only_offered_tools_written_as_JSON_count_as_calls()
    {
        Assert.Empty(OpenAiChatSession.TextToolCalls("{\"name\":\"delete_file\",\"arguments\":{}}", Offered));
        Assert.Empty(OpenAiChatSession.TextToolCalls("Use read_file to read it.", Offered));
        // A JSON array gives one call per offered entry, even when an entry has no arguments.
        Assert.Equal(2, OpenAiChatSession.TextToolCalls("[{\"name\":\"read_file\"},{\"name\":\"list_files\"}]", Offered).Count);
    }

    [Theory]
    [InlineData("", true)]
    [InlineData("<tool", true)]
    [InlineData("<div>", false)]
    [InlineData("```json\n{", true)]
    [InlineData("```csharp\n", false)]
    [InlineData("The answer", false)]
    public void Text_is_held_back_only_while_it_may_still_be_a_call(string text, bool held)
        => Assert.Equal(held, OpenAiChatSession.MayBeToolCall(text));

    [Fact]
    public void Arguments_are_read_as_the_tools_take_them()
    {
        // A number becomes its text and a nested object stays as raw JSON. A top-level array or
        // malformed text gives null instead of a map.
        Assert.Equal(new Dictionary<string, string> { ["path"] = "a", ["start_line"] = "3", ["deep"] = "{\"x\":1}" },
            WorkspaceFunction.Input("{\"path\":\"a\",\"start_line\":3,\"deep\":{\"x\":1}}"));
        Assert.Null(WorkspaceFunction.Input("[1]"));
        Assert.Null(WorkspaceFunction.Input("{not json"));
    }
}
