using System.Collections.Generic;

namespace TordaTia.Plugin.Database;

/// <summary>One non-primary index as catalogued by the source database.</summary>
internal sealed record DbIndex(
    string Schema,
    string Table,
    string Name,
    string Sql,
    string Definition);

/// <summary>One view.</summary>
/// <param name="Materialized">
/// Whether it is a snapshot of its query rather than the query itself.
/// </param>
internal sealed record DbView(
    string Schema,
    string Name,
    string Sql,
    bool Materialized,
    string Definition);

/// <summary>One sequence.</summary>
internal sealed record DbSequence(
    string Schema,
    string Name,
    string Sql,
    string Definition);

/// <summary>
/// One stored routine — a function, or a procedure.
/// </summary>
internal sealed record DbRoutine(
    string Schema,
    string Name,
    string Sql,
    bool IsProcedure,
    string Definition,
    string? Kind = null);

/// <summary>
/// One DML trigger, together with the table it hangs off.
/// </summary>
internal sealed record DbTrigger(
    string Schema,
    string Table,
    string Name,
    string TableSql,
    string Sql,
    string Definition);

/// <summary>One user-defined type.</summary>
internal sealed record DbType(
    string Schema,
    string Name,
    string Sql,
    char Kind,
    string Definition,
    IReadOnlyList<string>? Values);
