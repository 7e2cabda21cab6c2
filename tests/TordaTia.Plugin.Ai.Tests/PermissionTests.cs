/*
 * Checks AgentPermissions and how WorkspaceTools enforces them. It covers an unlock for a set time
 * that runs out on a ManualClock, an unlock without a time that lasts until Lock, confirmation
 * through ICommandHost before run_command, and a timeout that still ends a command whose
 * background child keeps running. Run returns the tool's text and a flag; here the flag is true
 * for a refusal, a decline or a timeout, and false on success.
 */
using TordaTia.Sdk;

namespace TordaTia.Plugin.Ai.Tests;

public sealed class PermissionTests
{
    /// <summary>
    /// Records each command it is asked to confirm and gives every one the same answer.
    /// </summary>
    sealed class Host(bool answer) : ICommandHost
    {
        public List<string> Asked { get; } = [];
        public bool Confirm(string command, string folder) { Asked.Add(command); return answer; }
        public void Output(string line) { }
    }

    /// <summary>
    /// write_file arguments with one line of content.
    /// </summary>
    static Dictionary<string, string> Write(string path) => new() { ["path"] = path, ["content"] = "changed\n" };

    [Fact]
    public void An_unlock_for_a_time_runs_out_and_changes_are_refused_again()
    {
        using var project = new TempFolder();
        var clock = new ManualClock();
        var permissions = new AgentPermissions(clock);
        var tools = new WorkspaceTools(() => project.Path, permissions);

        // While locked, the write is refused with NotAllowed and the flag set.
        Assert.Equal((WorkspaceTools.NotAllowed, true), tools.Run("write_file", Write("a.txt")));

        permissions.Unlock(AgentAbilities.Edit, TimeSpan.FromMinutes(15), chatOnly: false, ask: true);
        // Unlocked for 15 minutes, the one-line write reports 1 line, and write_file is now
        // offered.
        Assert.Equal(("Created a.txt (1 line).", false), tools.Run("write_file", Write("a.txt")));
        Assert.Contains(tools.Offered(), t => t.Name == "write_file");

        // Advancing by exactly the 15 minutes already counts as expired, and the tool is withdrawn
        // again.
        clock.Advance(TimeSpan.FromMinutes(15));
        Assert.True(permissions.HasExpired);
        Assert.False(permissions.IsUnlocked);
        Assert.Equal((WorkspaceTools.NotAllowed, true), tools.Run("write_file", Write("b.txt")));
        Assert.DoesNotContain(tools.Offered(), t => t.Name == "write_file");
        Assert.False(File.Exists(Path.Combine(project.Path, "b.txt")));

        // Lock clears the expired state along with the abilities.
        permissions.Lock();
        Assert.False(permissions.HasExpired);
    }

    [Fact]
    public void An_unlock_without_a_time_lasts_until_locked_and_allows_only_what_it_names()
    {
        var clock = new ManualClock();
        var permissions = new AgentPermissions(clock);
        var changes = 0;
        permissions.Changed += (_, _) => changes++;

        // Unlocks only Delete, with no time, for this chat only, and without asking. Two days
        // later it still holds.
        permissions.Unlock(AgentAbilities.Delete, null, chatOnly: true, ask: false);
        clock.Advance(TimeSpan.FromDays(2));

        Assert.True(permissions.Allows(AgentAbilities.Delete));
        Assert.False(permissions.Allows(AgentAbilities.Edit));
        Assert.True(permissions.ChatOnly);
        Assert.False(permissions.HasExpired);
        Assert.Equal("for this chat only", permissions.DescribeLength());

        permissions.Lock();
        Assert.False(permissions.Allows(AgentAbilities.Delete));
        // Changed fired twice across Unlock, two days passing and Lock.
        Assert.Equal(2, changes);
    }

    [Fact]
    public void A_command_is_asked_about_before_it_runs()
    {
        using var project = new TempFolder();
        var permissions = new AgentPermissions();
        permissions.Unlock(AgentAbilities.Run, null, chatOnly: false, ask: true);
        var no = new Host(false);
        var yes = new Host(true);
        var command = new Dictionary<string, string> { ["command"] = "echo ran > out.txt; echo hi" };

        // The whole command line goes to Confirm. A no returns Declined with the flag set, and
        // nothing runs.
        Assert.Equal((AgentCommands.Declined, true), new WorkspaceTools(() => project.Path, permissions, commandHost: no).Run("run_command", command));
        Assert.Equal(["echo ran > out.txt; echo hi"], no.Asked);
        Assert.False(File.Exists(Path.Combine(project.Path, "out.txt")));

        // A yes runs the line through a shell in the project folder, as the redirect and the ;
        // show. The result is "Exit code 0." followed by the output hi.
        Assert.Equal(("Exit code 0.\nhi", false), new WorkspaceTools(() => project.Path, permissions, commandHost: yes).Run("run_command", command));
        Assert.True(File.Exists(Path.Combine(project.Path, "out.txt")));
    }

    [Fact]
    public void A_command_that_leaves_a_child_running_still_stops_at_its_timeout()
    {
        using var project = new TempFolder();
        var permissions = new AgentPermissions();
        permissions.Unlock(AgentAbilities.Run, null, chatOnly: false, ask: false);
        // The shell prints hi at once, but the background sleep of 10 seconds keeps the command
        // from finishing, so timeout_seconds 1 has to end it.
        var command = new Dictionary<string, string> { ["command"] = "sleep 10 & echo hi", ["timeout_seconds"] = "1" };

        var started = System.Diagnostics.Stopwatch.StartNew();
        var result = new WorkspaceTools(() => project.Path, permissions).Run("run_command", command);

        // Under 5 seconds shows the call didn't wait out the sleep. The result keeps hi after the
        // timeout line and is flagged.
        Assert.True(started.Elapsed < TimeSpan.FromSeconds(5));
        Assert.Equal(("Stopped after 1 seconds, its timeout.\nhi", true), result);
    }
}
