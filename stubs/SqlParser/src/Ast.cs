// Stands in for SqlParserCS's syntax tree (namespace SqlParser.Ast): the part of it CREATE TABLE, CREATE VIEW and
// CREATE INDEX are read into. Expressions keep the text they were written with.
namespace SqlParser.Ast;

/// <summary>A name part, without its quote marks.</summary>
public sealed record Ident(string Value, char? QuoteStyle = null)
{
    public override string ToString() => QuoteStyle switch
    {
        null => Value,
        '[' => "[" + Value + "]",
        { } q => q + Value + q,
    };
}

/// <summary>A name of one or more parts: <c>schema.table</c>.</summary>
public sealed record ObjectName(List<Ident> Values)
{
    public override string ToString() => string.Join(".", Values);
}

/// <summary>A column's type as written.</summary>
public sealed record DataType(string Sql)
{
    public string ToSql() => Sql;
}

public abstract record Statement
{
    public sealed record CreateTable(global::SqlParser.Ast.CreateTable Element) : Statement;

    public sealed record CreateView(ObjectName Name, List<Ident> Columns, Query Query, bool OrReplace, bool Materialized) : Statement;

    public sealed record CreateIndex(global::SqlParser.Ast.CreateIndex Element) : Statement;
}

public sealed record CreateTable(ObjectName Name, List<ColumnDef> Columns, List<TableConstraint>? Constraints, bool IfNotExists);

public sealed record CreateIndex(Ident? Name, ObjectName TableName, List<OrderByExpression>? Columns, bool Unique, bool IfNotExists);

public sealed record OrderByExpression(Expression Expression, bool? Asc);

public sealed record ColumnDef(Ident Name, DataType DataType, List<ColumnOptionDef>? Options);

public sealed record ColumnOptionDef(Ident? Name, ColumnOption Option);

public abstract record ColumnOption
{
    public sealed record Null : ColumnOption;

    public sealed record NotNull : ColumnOption;

    public sealed record Default(Expression Expression) : ColumnOption;

    public sealed record Unique(bool IsPrimary) : ColumnOption;

    public sealed record ForeignKey(ObjectName Name, List<Ident>? ReferredColumns) : ColumnOption;

    public sealed record Check(Expression Expression) : ColumnOption;

    /// <summary>Anything else a column says: COLLATE, GENERATED, AUTO_INCREMENT, IDENTITY, COMMENT and the like.</summary>
    public sealed record DialectSpecific(string Sql) : ColumnOption;
}

public abstract record TableConstraint
{
    public sealed record Unique(Ident? Name, List<Ident> Columns, bool IsPrimaryKey) : TableConstraint;

    public sealed record ForeignKey(Ident? Name, List<Ident> Columns, ObjectName ForeignTable, List<Ident>? ReferredColumns) : TableConstraint;

    public sealed record Check(Ident? Name, Expression Expression) : TableConstraint;

    /// <summary>An index declared inside the table (MySQL's KEY / INDEX), or another clause kept as written.</summary>
    public sealed record Other(Ident? Name, string Sql) : TableConstraint;
}

public abstract record Expression
{
    public abstract string ToSql();

    public sealed record Identifier(Ident Ident) : Expression
    {
        public override string ToSql() => Ident.ToString();
    }

    public sealed record CompoundIdentifier(List<Ident> Idents) : Expression
    {
        public override string ToSql() => string.Join(".", Idents);
    }

    public sealed record Subquery(Query Query, string Sql) : Expression
    {
        public override string ToSql() => Sql;
    }

    /// <summary>Any other expression, as written, with the queries it holds.</summary>
    public sealed record Raw(string Sql, List<Query> Subqueries) : Expression
    {
        public override string ToSql() => Sql;
    }
}

/// <summary>A query: its WITH elements, and the SELECTs its body combines.</summary>
public sealed record Query(With? With, List<SetExpression> Body, List<Expression> Tail);

public sealed record With(bool Recursive, List<CommonTableExpression> CteTables);

public sealed record CommonTableExpression(TableAlias Alias, Query Query);

public sealed record TableAlias(Ident Name, List<Ident> Columns);

public abstract record SetExpression
{
    public sealed record Select(List<Expression> Projection, List<TableWithJoins> From, List<Expression> Clauses) : SetExpression;

    public sealed record QueryExpression(Query Query) : SetExpression;

    public sealed record Values(List<Expression> Rows) : SetExpression;
}

public sealed record TableWithJoins(TableFactor Relation, List<Join> Joins);

public sealed record Join(TableFactor Relation, Expression? Constraint);

public abstract record TableFactor
{
    /// <summary>A table, or with <see cref="Args"/> a function called in FROM.</summary>
    public sealed record Table(ObjectName Name, TableAlias? Alias, List<Expression>? Args) : TableFactor;

    public sealed record Derived(Query Subquery, TableAlias? Alias) : TableFactor;

    public sealed record NestedJoin(TableWithJoins TableWithJoins, TableAlias? Alias) : TableFactor;
}
