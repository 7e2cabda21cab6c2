namespace TordaTia.Plugin.Database;

/// <summary>
/// The kind a definition came from; drives the script folder.
/// </summary>
internal enum CatalogKind
{
    /// <summary>
    /// Table is value zero, so an unset kind reads as Table.
    /// </summary>
    Table,
    View,
    MaterializedView,
    Procedure,
    Function,
    Sequence,
    Schema,
    Login,
    Column,
    Key,
    Constraint,
    Index,
    Trigger
}
