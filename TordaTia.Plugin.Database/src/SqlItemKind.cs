namespace TordaTia.Plugin.Database;

/// <summary>
/// What a script folder holds; drives the script tree's icons.
/// </summary>
internal enum SqlItemKind
{
    /// <summary>
    /// Table is value zero, so an unset kind reads as Table.
    /// </summary>
    Table,
    View,
    StoredProcedure,
    Function,
    Index,
    Trigger,
    Sequence,
    Schema,
    PreDeploymentScript,
    PostDeploymentScript,
    Script
}
