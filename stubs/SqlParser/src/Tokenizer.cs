// Stands in for SqlParserCS's tokenizer: words, delimited names, strings, numbers, parameters ($1, ?1, :x, @x) and
// symbols, with where each starts. Comments (--, /* */, MySQL's #) and white space are dropped; MySQL's strings take
// backslash escapes, and SQL Server's #temp names are words.
using SqlParser.Dialects;

namespace SqlParser;

internal enum TokenKind { Word, QuotedName, String, Number, Symbol, Parameter, End }

internal sealed record Token(TokenKind Kind, string Text, string Value, int Offset, int End, int Line, int Column)
{
    public bool Is(string word) => Kind == TokenKind.Word && Value.Equals(word, StringComparison.OrdinalIgnoreCase);

    public bool IsSymbol(string symbol) => Kind == TokenKind.Symbol && Text == symbol;

    public bool IsName => Kind is TokenKind.Word or TokenKind.QuotedName;

    public override string ToString() => Kind == TokenKind.End ? "EOF" : Text;
}

internal static class Tokenizer
{
    private static readonly string[] Symbols = ["::", "->>", "->", "<=", ">=", "<>", "!=", "||", ":=", "=>", "<<", ">>", "#>>", "#>", "@>", "<@"];

    public static List<Token> Tokenize(string sql, Dialect dialect)
    {
        var tokens = new List<Token>();
        int i = 0, line = 1, lineStart = 0;
        void Advance(int to)
        {
            for (; i < to && i < sql.Length; i++)
            {
                if (sql[i] == '\n') { line++; lineStart = i + 1; }
            }
        }
        ParserException Error(string message, int at) =>
            new(message, line, at - lineStart + 1);

        while (i < sql.Length)
        {
            char c = sql[i];
            int start = i, startLine = line, column = i - lineStart + 1;
            void Add(TokenKind kind, string value) => tokens.Add(new Token(kind, sql[start..i], value, start, i, startLine, column));

            // Unlike SqlParserCS, whose tokenizer yields white space and comments as tokens of
            // their own, this stub drops them, so the returned list holds neither.
            if (char.IsWhiteSpace(c)) { Advance(i + 1); continue; }
            if (c == '-' && At(sql, i + 1) == '-' || c == '#' && dialect is MySqlDialect)
            {
                int end = sql.IndexOf('\n', i);
                Advance(end < 0 ? sql.Length : end);
                continue;
            }
            if (c == '/' && At(sql, i + 1) == '*')
            {
                int end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                if (end < 0) throw Error("Unterminated multi-line comment", start);
                Advance(end + 2);
                continue;
            }
            if (c == '\'' || (c is 'N' or 'n' or 'E' or 'e' or 'X' or 'x' or 'B' or 'b' && At(sql, i + 1) == '\''))
            {
                int open = c == '\'' ? i : i + 1;
                int j = open + 1;
                var value = new System.Text.StringBuilder();
                while (true)
                {
                    if (j >= sql.Length) throw Error("Unterminated string literal", start);
                    if (sql[j] == '\\' && (c is 'E' or 'e' || dialect is MySqlDialect)) { value.Append(At(sql, j + 1)); j += 2; continue; }
                    if (sql[j] == '\'')
                    {
                        if (At(sql, j + 1) == '\'') { value.Append('\''); j += 2; continue; }
                        break;
                    }
                    value.Append(sql[j++]);
                }
                Advance(j + 1);
                Add(TokenKind.String, value.ToString());
                continue;
            }
            if (dialect.IsDelimitedIdentifierStart(c) && c is '"' or '`' or '[')
            {
                char close = c == '[' ? ']' : c;
                int j = i + 1;
                var value = new System.Text.StringBuilder();
                while (true)
                {
                    if (j >= sql.Length) throw Error($"Expected close delimiter '{close}' before EOF.", start);
                    if (sql[j] == close)
                    {
                        if (At(sql, j + 1) == close) { value.Append(close); j += 2; continue; }
                        break;
                    }
                    value.Append(sql[j++]);
                }
                Advance(j + 1);
                Add(TokenKind.QuotedName, value.ToString());
                continue;
            }
            if (c == '$' && dialect.SupportsDollarQuotes && DollarTag(sql, i) is { } tag)
            {
                int end = sql.IndexOf(tag, i + tag.Length, StringComparison.Ordinal);
                if (end < 0) throw Error("Unterminated dollar-quoted string", start);
                string value = sql[(i + tag.Length)..end];
                Advance(end + tag.Length);
                Add(TokenKind.String, value);
                continue;
            }
            if (char.IsDigit(c) || (c == '.' && char.IsDigit(At(sql, i + 1))))
            {
                int j = i;
                while (j < sql.Length && (char.IsDigit(sql[j]) || sql[j] == '.')) j++;
                if (j < sql.Length && sql[j] is 'e' or 'E' && (char.IsDigit(At(sql, j + 1)) || (At(sql, j + 1) is '+' or '-' && char.IsDigit(At(sql, j + 2)))))
                {
                    j += 2;
                    while (j < sql.Length && char.IsDigit(sql[j])) j++;
                }
                Advance(j);
                Add(TokenKind.Number, sql[start..i]);
                continue;
            }
            if (char.IsLetter(c) || c == '_' || c == '#' && dialect is MsSqlDialect && IsWordChar(At(sql, i + 1)) || c == '@' && IsWordChar(At(sql, i + 1)) || c == '$' && IsWordChar(At(sql, i + 1)) || c == ':' && char.IsLetter(At(sql, i + 1)) && At(sql, i - 1) != ':')
            {
                bool parameter = c is '@' or '$' or ':';
                int j = i + 1;
                while (j < sql.Length && (IsWordChar(sql[j]) || sql[j] is '$' or '#' or '@' && !parameter)) j++;
                Advance(j);
                Add(parameter ? TokenKind.Parameter : TokenKind.Word, sql[start..i]);
                continue;
            }
            string? symbol = Symbols.FirstOrDefault(s => string.CompareOrdinal(sql, i, s, 0, s.Length) == 0);
            int length = symbol?.Length ?? 1;
            // SQLite's numbered parameter: ?1.
            while (c == '?' && char.IsDigit(At(sql, i + length))) length++;
            Advance(i + length);
            Add(c == '?' ? TokenKind.Parameter : TokenKind.Symbol, sql[start..i]);
        }
        tokens.Add(new Token(TokenKind.End, "", "", sql.Length, sql.Length, line, sql.Length - lineStart + 1));
        return tokens;
    }

    private static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c == '_';

    private static char At(string text, int index) => index >= 0 && index < text.Length ? text[index] : '\0';

    /// <summary><c>$$</c> or <c>$tag$</c> at <paramref name="at"/>, or null.</summary>
    private static string? DollarTag(string sql, int at)
    {
        int j = at + 1;
        while (j < sql.Length && (char.IsLetterOrDigit(sql[j]) || sql[j] == '_')) j++;
        if (j >= sql.Length || sql[j] != '$') return null;
        // $1 is a parameter, not a tag.
        if (j > at + 1 && char.IsDigit(sql[at + 1])) return null;
        return sql[at..(j + 1)];
    }
}
