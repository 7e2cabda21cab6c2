/*
 * Checks what WorkspaceTools lets an agent see and change inside a temporary project. It covers
 * paths excluded by .agentignore, files and folders treated as holding secrets, paths outside the
 * project, and locations agents may not change. It also checks that secret values are masked on
 * read and put back on write. Edit is unlocked on AgentPermissions first, so write_file reaches
 * these rules instead of stopping at the permission check. Tool results compare as (Text, IsError)
 * tuples.
 */
using TordaTia.Sdk;

namespace TordaTia.Plugin.Ai.Tests;

public sealed class WorkspaceRulesTests
{
    /// <summary>
    /// Builds the single "path" argument used by read_file and list_files.
    /// </summary>
    static Dictionary<string, string> Path(string path) => new() { ["path"] = path };

    /// <summary>
    /// Turns alternating key and value strings into tool arguments, e.g. ("path", "a", "content",
    /// "x") gives path=a and content=x. An odd count leaves a one-element chunk, and p[1] then
    /// throws.
    /// </summary>
    static Dictionary<string, string> Input(params string[] pairs) => pairs.Chunk(2).ToDictionary(p => p[0], p => p[1]);

    [Fact]
    public void What_agentignore_and_the_secret_rules_keep_from_an_agent()
    {
        using var project = new TempFolder();
        project.Write(".agentignore", "# not for agents\nprivate/\n*.log\n");
        project.Write("private/notes.txt", "mine");
        project.Write("build.log", "log");
        project.Write(".env", "API_KEY=abc");
        project.Write(".ssh/config", "Host x");
        project.Write("appsettings.json", "{ \"Db\": { \"Password\": \"hunter2\", \"Host\": \"db\" } }");
        project.Write("src/a.cs", "class A {}");
        var permissions = new AgentPermissions();
        permissions.Unlock(AgentAbilities.Edit, null, false, true);
        var tools = new WorkspaceTools(() => project.Path, permissions);

        // The listing leaves out private/ and build.log (ignored), .env and .ssh (secrets), but
        // keeps .agentignore and appsettings.json. Folders end in "/", and here src/ is listed
        // before the files.
        Assert.Equal("src/\n.agentignore\nappsettings.json\n", tools.Run("list_files", Path("")).Text.ReplaceLineEndings("\n"));
        Assert.Equal(("private/notes.txt is excluded by the project's .agentignore.", true), tools.Run("read_file", Path("private/notes.txt")));
        Assert.Equal((".env may hold secrets, so it isn't read.", true), tools.Run("read_file", Path(".env")));
        Assert.Equal((".ssh/config is in a folder that holds credentials (.ssh), so it isn't read.", true), tools.Run("read_file", Path(".ssh/config")));
        Assert.Equal(("../outside.txt is outside the project.", true), tools.Run("read_file", Path("../outside.txt")));
        // The file stays readable, but the Password value is replaced by "***"; the searches below
        // show that the Host line is still found and the value never appears in results.
        Assert.Contains("\"Password\": \"***\"", tools.Run("read_file", Path("appsettings.json")).Text);
        Assert.Contains("appsettings.json:1:", tools.Run("search_files", Input("pattern", "Host")).Text);
        Assert.DoesNotContain("hunter2", tools.Run("search_files", Input("pattern", "Password")).Text);
        // A pattern that takes longer than the match timeout on a line is an error the agent is told.
        project.Write("src/long.txt", new string('a', 40) + "!");
        // With 40 "a"s followed by "!", "$" never matches, and nested (a+)+ tries an exponential
        // number of splits, so the regex match timeout fires and the tool returns an error.
        Assert.True(tools.Run("search_files", Input("pattern", "(a+)+$")).IsError);

        // Even with Edit unlocked, writes are refused for .agentignore, ignored paths and bin.
        Assert.Equal((".agentignore says what agents may see, so agents don't change it.", true),
            tools.Run("write_file", Input("path", ".agentignore", "content", "")));
        Assert.Equal(("build.log is excluded by the project's .agentignore.", true),
            tools.Run("write_file", Input("path", "build.log", "content", "x")));
        Assert.Equal(("bin/x.txt is in bin, which agents don't change.", true),
            tools.Run("write_file", Input("path", "bin/x.txt", "content", "x")));
    }

    [Fact]
    public void A_secret_shown_hidden_is_written_back_with_its_value()
    {
        using var project = new TempFolder();
        var file = project.Write("app.properties", "password=hunter2\nname=a\n");
        var permissions = new AgentPermissions();
        permissions.Unlock(AgentAbilities.Edit, null, false, true);
        var tools = new WorkspaceTools(() => project.Path, permissions);

        // Read returns the masked text: hunter2 becomes ***.
        var shown = tools.Read("app.properties");
        Assert.Equal("password=***\nname=a\n", shown.ReplaceLineEndings("\n"));
        // The masked password line comes back unchanged, so WriteText restores hunter2 there and
        // writes only the changed name line.
        tools.WriteText(file, shown.Replace("name=a", "name=b"));

        Assert.Equal("password=hunter2\nname=b\n", File.ReadAllText(file).ReplaceLineEndings("\n"));
        // write_file goes through the same restore, so the stored secret survives a second edit
        // made by the agent.
        Assert.False(tools.Run("write_file", Input("path", "app.properties", "content", shown.Replace("name=a", "name=c"))).IsError);
        Assert.Equal("password=hunter2\nname=c\n", File.ReadAllText(file).ReplaceLineEndings("\n"));
        // The text has two masked values, but the file holds only one secret to put back, so the
        // write is refused instead of storing a literal ***.
        Assert.Throws<InvalidOperationException>(() => tools.WriteText(file, "password=***\nother=***\n"));
    }
}
