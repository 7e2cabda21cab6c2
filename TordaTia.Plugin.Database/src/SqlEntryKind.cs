namespace TordaTia.Plugin.Database;

/// <summary>
/// A schema-bearing entity; one group in the Intellisense catalog.
/// </summary>
internal enum SqlEntryKind
{
    /// <summary>
    /// Schema is value zero, so an unset kind reads as Schema.
    /// </summary>
    Schema,
    Table,
    View,
    Procedure,
    Function
}
