namespace TordaTia.Plugin.Database;

/// <summary>
/// What a statement is and, when it is a <c>CREATE</c>, where it puts what it makes.
/// </summary>
internal sealed record SqlHeader(SqlStatementKind Kind, SqlObjectKind? ObjectKind = null, SqlName? Name = null, SqlName? Table = null);
