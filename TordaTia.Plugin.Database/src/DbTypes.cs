namespace TordaTia.Plugin.Database;

/// <summary>One column of a table definition.</summary>
internal sealed record DbColumn(string Name, string Sql, string Type, bool NotNull,
    string? Default, string? Identity, string? Generated,
    string? DefaultName = null, bool DefaultSystemNamed = false, string? Definition = null);

/// <summary>A table or column constraint, with its type code.</summary>
internal sealed record DbConstraint(string Name, string Sql, char Type, string? Definition, bool SystemNamed = false);

/// <summary>A table definition with its columns and constraints.</summary>
internal sealed record DbTable(string Schema, string Name, string Sql, string? PartitionKey,
    IReadOnlyList<DbColumn> Columns, IReadOnlyList<DbConstraint> Constraints, string? Options = null);
