namespace TordaTia.Sdk;

/// <summary>How far an agent could be trusted, in the fewest words.</summary>
public static class AgentAbilitiesText
{
    /// <summary>"only read", "create and edit files", "delete files", "create, edit and delete files"; plus " and run commands" when they run.</summary>
    public static string Describe(this AgentAbilities abilities)
    {
        // Masking keeps only Edit and Delete, so Run or other flags cannot spoil the match; with
        // neither set, actions is null.
        var actions = (abilities & (AgentAbilities.Edit | AgentAbilities.Delete)) switch
        {
            AgentAbilities.Edit                 => "create and edit files",
            AgentAbilities.Delete               => "delete files",
            AgentAbilities.Edit | AgentAbilities.Delete => "create, edit and delete files",
            _                                   => null,
        };
        var runs = abilities.HasFlag(AgentAbilities.Run) ? "run commands" : null;
        if (actions == null && runs == null) return "only read";
        // Both null returned above, so runs is set here.
        if (actions == null) return runs!;
        if (runs == null) return actions;
        // Edit plus Run gives "create and edit files and run commands".
        return actions + " and " + runs;
    }
}
