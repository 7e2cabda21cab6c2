/*
 * Checks that AgentStore keeps registered agents in a file under a data folder and their API keys
 * through a secret-tool command found on PATH. Each test sets PATH itself. Dispose restores the
 * PATH read at construction and then deletes both temp folders, so the change doesn't reach later
 * tests.
 */
using TordaTia.Sdk;

namespace TordaTia.Plugin.Ai.Tests;

public sealed class AgentStoreTests : IDisposable
{
    readonly TempFolder _data = new();
    readonly TempFolder _bin = new();
    readonly string? _path = Environment.GetEnvironmentVariable("PATH");

    // libsecret's secret-tool, as a test stand-in keeping each secret in a file beside it.
    const string SecretTool = """
        #!/bin/sh
        cmd=$1; shift
        while [ $# -gt 0 ]; do case $1 in service) service=$2; shift 2;; account) account=$2; shift 2;; *) shift;; esac; done
        file="$(dirname "$0")/$service.$account"
        case $cmd in store) cat > "$file";; lookup) [ -f "$file" ] && cat "$file";; clear) rm -f "$file";; esac
        """;

    static RegisteredAgent Agent() => new() { Name = "Local", Kind = "openai", Model = "llama3", Provider = "ollama" };

    [Fact]
    public void A_registered_agent_is_kept_in_the_data_folder_and_its_key_in_the_secret_store()
    {
        // CRLF is turned into LF, since a shebang script with CR endings won't run. The script is
        // then made executable and its folder put first on PATH.
        var tool = _bin.Write("secret-tool", SecretTool.Replace("\r\n", "\n"));
        File.SetUnixFileMode(tool, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Environment.SetEnvironmentVariable("PATH", _bin.Path + Path.PathSeparator + _path);
        var agent = Agent();

        Assert.True(new AgentStore(_data.Path).Put(agent, "sk-test", forgetKey: false));

        var again = new AgentStore(_data.Path).Load();
        Assert.Equal(agent, Assert.Single(again));
        // The key stays out of the agent file and is read back through the secret store.
        Assert.DoesNotContain("sk-test", File.ReadAllText(Path.Combine(_data.Path, AgentStore.FileName)));
        Assert.Equal("sk-test", AgentStore.ApiKey(agent));

        // Edited for another service with no new key: the old key goes.
        new AgentStore(_data.Path).Put(agent with { Provider = "openai" }, null, forgetKey: true);
        Assert.Null(AgentStore.ApiKey(agent));

        new AgentStore(_data.Path).Remove(agent);
        Assert.Empty(new AgentStore(_data.Path).Load());
    }

    [Fact]
    public void Without_a_secret_store_a_key_is_refused_and_kept_nowhere()
    {
        // PATH holds only the empty bin folder, so no secret-tool can be found.
        Environment.SetEnvironmentVariable("PATH", _bin.Path);
        var agent = Agent();

        Assert.False(AgentStore.CanKeepKeys);
        // Put returns false, yet the agent file is still written, since the assertion below reads
        // it.
        Assert.False(new AgentStore(_data.Path).Put(agent, "sk-test", forgetKey: false));
        Assert.Null(AgentStore.ApiKey(agent));
        Assert.DoesNotContain("sk-test", File.ReadAllText(Path.Combine(_data.Path, AgentStore.FileName)));
    }

    [Fact]
    public void The_kinds_are_the_five_built_in_ones_then_the_other_plugins()
    {
        // The built-in kinds come in this order. Kind returns null for an unknown id, and Source
        // returns null for the openai kind when given null.
        Assert.Equal(["openai", "gemini", "copilot", "gemini-cli", "opencode"], AgentStore.Kinds.Select(k => k.Id));
        Assert.Null(AgentStore.Kind("claude"));
        Assert.Null(AgentStore.Source(AgentStore.Kind("openai")!, null));
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("PATH", _path);
        _data.Dispose();
        _bin.Dispose();
    }
}
