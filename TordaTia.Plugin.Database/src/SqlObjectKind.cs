namespace TordaTia.Plugin.Database;

/// <summary>
/// What a statement's header builds, when it builds one at all.
/// </summary>
internal enum SqlObjectKind
{
    Schema,
    Table,
    View,
    Index,
    Sequence,
    Procedure,
    Function,
    Trigger,
    /// <summary>
    /// Covers both TYPE and DOMAIN headers.
    /// </summary>
    Type,
    Synonym,
    Package
}
