namespace TordaTia.Sdk;

/// <summary>What Agent Explorer may do to the project, on top of reading it.</summary>
[Flags]
public enum AgentAbilities
{
    /// <summary>
    /// None leaves the agent only reading. Values combine, so Edit | Run is 5.
    /// </summary>
    None = 0,

    /// <summary>Write and edit text files, shown as a diff and asked for.</summary>
    Edit = 1,

    /// <summary>Delete files.</summary>
    Delete = 2,

    /// <summary>Run commands, after the developer has reviewed and approved each one.</summary>
    Run = 4
}
