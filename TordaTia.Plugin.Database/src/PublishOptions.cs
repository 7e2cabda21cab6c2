namespace TordaTia.Plugin.Database;

/// <summary>
/// The publish options: what the generated update is allowed to do.
/// </summary>
internal sealed record PublishOptions
{
    /// <summary>
    /// Drop the objects the source does not have.
    /// </summary>
    public bool DropObjectsNotInSource { get; init; }

    /// <summary>True (the default) blocks the publish when it would possibly lose data; false runs
    /// the script anyway.</summary>
    public bool BlockOnPossibleDataLoss { get; init; } = true;
}
