namespace TordaTia.Plugin.Database;

/// <summary>
/// The deployability verdict on one batch; see <see cref="SqlStatements"/> for the rationale.
/// </summary>
internal enum SqlStatementKind
{
    /// <summary>
    /// A <c>CREATE</c>, deployable as it stands.
    /// </summary>
    Create,

    /// <summary>
    /// A permitted non-definition, such as a data <c>ALTER</c> or a <c>GRANT</c>.
    /// </summary>
    Allowed,

    /// <summary>
    /// Data-affecting, a transaction-control word, or unrecognised.
    /// </summary>
    NotAllowed
}
