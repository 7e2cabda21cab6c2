// Stands in for SqlParserCS's dialects (namespace SqlParser.Dialects): which quote marks delimit a name.
namespace SqlParser.Dialects;

public abstract class Dialect
{
    /// <summary>Whether <paramref name="quote"/> opens a delimited name in this dialect.</summary>
    public virtual bool IsDelimitedIdentifierStart(char quote) => quote == '"';

    /// <summary>Whether <c>$tag$ … $tag$</c> quotes a string.</summary>
    public virtual bool SupportsDollarQuotes => false;
}

public sealed class GenericDialect : Dialect
{
    public override bool IsDelimitedIdentifierStart(char quote) => quote is '"' or '`' or '[';
    public override bool SupportsDollarQuotes => true;
}

public sealed class AnsiDialect : Dialect;

public sealed class PostgreSqlDialect : Dialect
{
    public override bool SupportsDollarQuotes => true;
}

public sealed class MsSqlDialect : Dialect
{
    public override bool IsDelimitedIdentifierStart(char quote) => quote is '"' or '[';
}

public sealed class MySqlDialect : Dialect
{
    public override bool IsDelimitedIdentifierStart(char quote) => quote is '"' or '`';
}

public sealed class SQLiteDialect : Dialect
{
    public override bool IsDelimitedIdentifierStart(char quote) => quote is '"' or '`' or '[';
}
