using TordaTia.Sdk;

namespace TordaTia.Plugin.Ai;

/// <summary>
/// What the user has allowed an agent to do beyond reading the project, and for how long: the lock of Agent
/// Explorer. Locked, nothing is allowed. An unlock names its abilities and lasts a given time, this chat only, or
/// until the user locks again; once its time is up nothing is allowed any more, whether or not
/// <see cref="Lock"/> has been called yet. Read from the tools' threads as well as the UI's.
/// </summary>
internal sealed class AgentPermissions
{
    /// <summary>One unlock, replaced whole so a reader never sees half of one.</summary>
    private sealed record Grant(AgentAbilities Abilities, DateTimeOffset? Until, TimeSpan? Length, bool ChatOnly, bool Ask);

    private static readonly Grant Locked = new(AgentAbilities.None, null, null, false, true);

    private readonly TimeProvider _time;
    private volatile Grant? _grant;

    /// <param name="time">The clock the unlock's time is measured on; the system's when null.</param>
    public AgentPermissions(TimeProvider? time = null) => _time = time ?? TimeProvider.System;

    /// <summary>Raised when the lock or the unlock changes (not when the time runs out: see <see cref="HasExpired"/>).</summary>
    public event EventHandler? Changed;

    private Grant Current => _grant is { } grant && !Expired(grant) ? grant : Locked;

    private bool Expired(Grant grant) => grant.Until is { } until && _time.GetUtcNow() >= until;

    /// <summary>What is allowed now: nothing while locked or once the unlock's time is up.</summary>
    public AgentAbilities Abilities => Current.Abilities;

    /// <summary>Whether <paramref name="ability"/> is allowed now.</summary>
    public bool Allows(AgentAbilities ability) => ability != AgentAbilities.None && Abilities.HasFlag(ability);

    /// <summary>Whether each command is asked about before it runs.</summary>
    public bool AsksBeforeCommands => Current.Ask;

    /// <summary>Whether the unlock ends with the chat it was given in.</summary>
    public bool ChatOnly => Current.ChatOnly;

    /// <summary>Whether an unlock is in force: given, not locked again and its time not up.</summary>
    public bool IsUnlocked => _grant is { } grant && !Expired(grant);

    /// <summary>Whether an unlock was given for a time that is now up, and the lock hasn't been put back yet.</summary>
    public bool HasExpired => _grant is { } grant && Expired(grant);

    /// <summary>Takes every permission back. What was already done stays done.</summary>
    public void Lock()
    {
        _grant = null;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Allows <paramref name="abilities"/> for <paramref name="length"/> (null: this chat only when
    /// <paramref name="chatOnly"/>, else until locked), asking before each command when <paramref name="ask"/>.</summary>
    public void Unlock(AgentAbilities abilities, TimeSpan? length, bool chatOnly, bool ask)
    {
        _grant = new Grant(abilities, length is { } l ? _time.GetUtcNow() + l : null, length, chatOnly, ask);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>How long the unlock lasts, in words that follow what it allows: "for 15 minutes (until 14:30)",
    /// "for this chat only", "until locked".</summary>
    public string DescribeLength() => _grant switch
    {
        { Until: { } until, Length: { } length } => $"for {Words(length)} (until {until.ToLocalTime():HH:mm})",
        { ChatOnly: true } => "for this chat only",
        _ => "until locked",
    };

    private static string Words(TimeSpan length) => length.TotalMinutes < 60
        ? $"{length.TotalMinutes:0} minute{(length.TotalMinutes == 1 ? "" : "s")}"
        : $"{length.TotalHours:0.#} hour{(length.TotalHours == 1 ? "" : "s")}";

    /// <summary>What the abilities allow, in the fewest words ("create and edit files and run commands").</summary>
    public static string Describe(AgentAbilities abilities) => AgentAbilitiesText.Describe(abilities);
}
