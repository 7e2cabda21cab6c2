/*
 * Turns SQL script text into positioned tokens, then groups those tokens into statements, with
 * dialect rules chosen by DatabasePlatform. Tokenize walks the text once and tracks offset, line
 * and column. Its rules change for MySQL/MariaDB DELIMITER lines, PostgreSQL dollar quoting and
 * nested comments, and bracket or backtick identifiers. Split drops comments, then cuts at
 * semicolons, custom delimiters, GO or slash lines, while keeping routine and trigger bodies
 * together. Split relies on the Line values and the Directive and Delimiter tokens from Tokenize,
 * so it needs that output for the same text.
 */
namespace TordaTia.Plugin.Database;
internal readonly record struct SqlToken(
    SqlTokenKind Kind,
    string Text,
    string Value,
    int Offset,
    int Line,
    int Column)
{
    /// <summary>
    /// Offset just past the token's text; Split uses it to slice each statement's source text.
    /// </summary>
    public int End => Offset + Text.Length;
    public bool IsName => Kind is SqlTokenKind.Word or SqlTokenKind.QuotedName;
    /// <summary>
    /// Matches keywords case-insensitively and only on Word tokens, so a quoted "BEGIN" or the
    /// string 'BEGIN' never counts as the keyword.
    /// </summary>
    public bool Is(string keyword) => Kind == SqlTokenKind.Word && Text.Equals(keyword, StringComparison.OrdinalIgnoreCase);
    public bool IsSymbol(string symbol) => Kind == SqlTokenKind.Symbol && Text == symbol;
}
internal sealed record SqlStatement(IReadOnlyList<SqlToken> Tokens, string Text)
{
    /// <summary>
    /// Throws on an empty token list; Split only builds statements that hold at least one token.
    /// </summary>
    public SqlToken First => Tokens[0];
}
internal static class SqlLexer
{
    public static List<SqlToken> Tokenize(string text, DatabasePlatform platform)
    {
        List<SqlToken> tokens = new();
        // Set for MySQL and MariaDB; it turns on backslash escapes, # comments, double-quoted
        // strings and DELIMITER handling.
        bool backslash = platform is DatabasePlatform.MySql or DatabasePlatform.MariaDb;
        int i = 0, line = 1, column = 1;
        // Current statement terminator; while it is ";", Matches is always false and semicolons
        // come out as ordinary symbols.
        string delimiter = ";";
        while (i < text.Length)
        {
            // n is one character of lookahead, or '\0' at the end of the text.
            char c = text[i], n = i + 1 < text.Length ? text[i + 1] : '\0';
            if (char.IsWhiteSpace(c)) { Advance(1); continue; }
            // DELIMITER is only recognised when just whitespace precedes it on its line; the i +
            // 10 bound guarantees text[i + 9] exists.
            if (backslash && AtStart(i) && i + 10 <= text.Length && text.AsSpan(i, 9).Equals("DELIMITER", StringComparison.OrdinalIgnoreCase))
            {
                char d = text[i + 9];
                if (d is '\t' or ' ')
                {
                    int lineEnd = text.IndexOf('\n', i);
                    lineEnd = lineEnd < 0 ? text.Length : lineEnd;
                    // Takes the first word after the keyword, up to the newline: "DELIMITER //
                    // extra\r\n" gives "//".
                    string value = text[(i + 9)..lineEnd].Trim().Split([' ', '\t'], 2)[0];
                    // A bare DELIMITER is emitted as an ordinary nine-character word and leaves
                    // the delimiter unchanged.
                    if (value.Length == 0) { Add(SqlTokenKind.Word, 9); continue; }
                    delimiter = value;
                    // The directive token covers the rest of the line, and its Value carries the
                    // new delimiter for Split.
                    Add(SqlTokenKind.Directive, lineEnd - i, value);
                    continue;
                }
            }
            // Tested before every other token start, so a delimiter such as "$$" or "//" wins over
            // strings, comments and symbols.
            if (backslash && Matches(i))
            {
                Add(SqlTokenKind.Delimiter, delimiter.Length);
            }
            else if ((c == '-' && n == '-') || (backslash && c == '#'))
            {
                int end = text.IndexOf('\n', i);
                Add(SqlTokenKind.Comment, (end < 0 ? text.Length : end) - i);
            }
            else if (c == '/' && n == '*')
            {
                int depth = 0, at = i;
                while (at < text.Length)
                {
                    if (text[at] == '/' && at + 1 < text.Length && text[at + 1] == '*') { depth++; at += 2; continue; }
                    if (text[at] == '*' && at + 1 < text.Length && text[at + 1] == '/')
                    {
                        at += 2;
                        if (--depth == 0) break;
                        if (platform == DatabasePlatform.PostgreSql) continue;
                        break;
                    }
                    at++;
                }
                Add(SqlTokenKind.Comment, at - i);
            }
            else if (c == '\'' || ((c is 'E' or 'e' or 'N' or 'n' or 'X' or 'x' or 'B' or 'b') && n == '\''))
            {
                // Prefixed literals such as E'..', N'..', X'..' and B'..' skip two characters; the
                // length from Quoted still counts from i, so it includes the prefix.
                int start = c == '\'' ? i + 1 : i + 2;
                // Backslash escapes apply on MySQL/MariaDB or after an E prefix; a doubled quote
                // always escapes.
                bool escapes = backslash || c is 'E' or 'e';
                Add(SqlTokenKind.String, Quoted(start, '\'', escapes));
            }
            else if (c == '"' && backslash)
            {
                Add(SqlTokenKind.String, Quoted(i + 1, '"', true));
            }
            else if (c == '"' || (c == '`' && (backslash || platform == DatabasePlatform.Sqlite))
                || (c == '[' && platform is DatabasePlatform.SqlServer or DatabasePlatform.Sqlite))
            {
                // Bracketed names close with ']', and quote or backtick names close with the same
                // character.
                char close = c == '[' ? ']' : c;
                int length = Quoted(i + 1, close);
                // Value drops the outer characters and collapses doubled closers: "[a]]b]" gives
                // "a]b". Max(0, …) covers a lone opener at the end of the text.
                string value = text.Substring(i + 1, Math.Max(0, length - 2)).Replace(new string(close, 2), close.ToString());
                Add(SqlTokenKind.QuotedName, length, value);
            }
            else if (c == '$' && platform == DatabasePlatform.PostgreSql && DollarTag(text, i) is { } tag)
            {
                // The body ends at the next identical tag, such as $fn$ … $fn$; without one it
                // runs to the end of the text.
                int end = text.IndexOf(tag, i + tag.Length, StringComparison.Ordinal);
                Add(SqlTokenKind.String, end < 0 ? text.Length - i : end + tag.Length - i);
            }
            else if (char.IsDigit(c) || (c == '.' && char.IsDigit(n)))
            {
                // Digits and dots are taken greedily, so "1.2.3" is one token; an exponent is only
                // taken when a digit or a signed digit follows, so in "1e" the e is left for the
                // next token.
                int end = i;
                while (end < text.Length && (char.IsDigit(text[end]) || text[end] == '.')) end++;
                if (end < text.Length && text[end] is 'E' or 'e')
                {
                    if (end + 1 < text.Length && (char.IsDigit(text[end + 1])
                        || ((text[end + 1] is '+' or '-') && end + 2 < text.Length && char.IsDigit(text[end + 2]))))
                    {
                        // Skips the 'e' and the sign or first digit; the loop then takes the
                        // remaining digits.
                        end += 2;
                        while (end < text.Length && char.IsDigit(text[end])) end++;
                    }
                }
                Add(SqlTokenKind.Number, end - i);
            }
            else if (IsWordStart(c, platform))
            {
                // A word stops where a custom delimiter begins, so "END$$" yields the word END and
                // then a delimiter.
                int end = i + 1;
                while (end < text.Length && IsWordPart(text[end], platform) && !Matches(end)) end++;
                Add(SqlTokenKind.Word, end - i);
            }
            else Add(SqlTokenKind.Symbol, 1);
        }
        return tokens;
        // Moves i forward and keeps 1-based line and column; tabs and '\r' each count as one
        // column.
        void Advance(int count)
        {
            int stop = Math.Min(i + count, text.Length);
            while (i < stop)
            {
                if (text[i] == '\n') { line++; column = 1; }
                else column++;
                i++;
            }
        }
        // True at the start of the text, or when only spaces, tabs or '\r' lie between the
        // position and the previous newline.
        bool AtStart(int at)
        {
            for (int back = at - 1; back >= 0; back--)
            {
                if (text[back] == '\n') return true;
                if (text[back] is not (' ' or '\t' or '\r')) return false;
            }
            return true;
        }
        bool Matches(int at) => delimiter != ";" && string.CompareOrdinal(text, at, delimiter, 0, delimiter.Length) == 0;
        void Add(SqlTokenKind kind, int length, string? value = null)
        {
            // The length is clipped to the remaining text; every non-whitespace branch ends in Add
            // with a length of at least 1, which keeps the loop moving.
            string part = text.Substring(i, Math.Min(length, text.Length - i));
            tokens.Add(new SqlToken(kind, part, value ?? part, i, line, column));
            Advance(part.Length);
        }
        // Returns the token length measured from i, including the closing character; a doubled
        // closer is an escape. For 'it''s', the result is 7.
        int Quoted(int start, char close, bool backslashEscapes = false)
        {
            int at = start;
            while (at < text.Length)
            {
                if (backslashEscapes && text[at] == '\\') { at += 2; continue; }
                if (text[at] != close) { at++; continue; }
                if (at + 1 < text.Length && text[at + 1] == close) { at += 2; continue; }
                return at + 1 - i;
            }
            return text.Length - i;
        }
        // Yields "$$" or "$tag$"; a tag may not start with a digit, so "$1" is not read as a tag.
        static string? DollarTag(string source, int start)
        {
            int end = start + 1;
            while (end < source.Length && (char.IsLetterOrDigit(source[end]) || source[end] == '_')) end++;
            return end < source.Length && source[end] == '$' && (end == start + 1 || !char.IsDigit(source[start + 1]))
                ? source[start..(end + 1)] : null;
        }
        // # and @ start words on SQL Server, MySQL and MariaDB; $ and @ start them on SQLite.
        static bool IsWordStart(char c, DatabasePlatform platformKind)
        {
            if (char.IsLetter(c) || c == '_') return true;
            if (c is '#' or '@' && platformKind is DatabasePlatform.SqlServer or DatabasePlatform.MySql or DatabasePlatform.MariaDb) return true;
            return c is '$' or '@' && platformKind == DatabasePlatform.Sqlite;
        }
        // $ always continues a word; # and @ continue one only on SQL Server.
        static bool IsWordPart(char c, DatabasePlatform platformKind)
        {
            if (char.IsLetterOrDigit(c) || c is '$' or '_') return true;
            return c is '#' or '@' && platformKind == DatabasePlatform.SqlServer;
        }
    }
    public static List<SqlStatement> Split(string text, IReadOnlyList<SqlToken> tokens, DatabasePlatform platform)
    {
        List<SqlStatement> statements = new();
        // Comments are removed first, so AloneOnLine compares a token only with its neighbouring
        // non-comment tokens.
        List<SqlToken> code = tokens.Where(t => t.Kind != SqlTokenKind.Comment).ToList();
        List<SqlToken> current = new();
        // While inBody is true, semicolons stay inside the statement. inDirective stays set after
        // any DELIMITER other than ";", so plain semicolons stop ending statements.
        bool inBody = false;
        // Counts open CASE keywords in a SQLite trigger body so that CASE … END does not close the
        // body.
        int sqliteCase = 0;
        bool inDirective = false;
        // Statement text is sliced from the source between the first and last kept tokens, so
        // inner comments stay in it; separators are never included. inDirective survives the
        // reset.
        void End()
        {
            if (current.Count > 0)
            {
                SqlToken[] partice = current.ToArray();
                int start = current[0].Offset;
                statements.Add(new SqlStatement(partice, text[start..current[^1].End]));
            }
            current = new();
            inBody = false;
            sqliteCase = 0;
        }
        // "GO" on its own line splits the script, while "SELECT 1 GO" does not.
        bool AloneOnLine(int index) => (index == 0 || code[index - 1].Line < code[index].Line)
            && (index == code.Count - 1 || code[index + 1].Line > code[index].Line);
        for (int x = 0; x < code.Count; x++)
        {
            SqlToken token = code[x];
            if (platform == DatabasePlatform.SqlServer && token.Is("GO") && AloneOnLine(x)) End();
            else if (platform == DatabasePlatform.Oracle && token.IsSymbol("/") && AloneOnLine(x)) End();
            else if (token.Kind == SqlTokenKind.Directive) { End(); inDirective = token.Value != ";"; }
            else if (token.Kind == SqlTokenKind.Delimiter) End();
            else if (token.IsSymbol(";") && !inBody && !inDirective) End();
            else
            {
                current.Add(token);
                if (platform == DatabasePlatform.Sqlite)
                {
                    // For "BEGIN SELECT CASE WHEN 1 THEN 2 END; END;", CASE raises the count to 1,
                    // the first END lowers it to 0, and the second END closes the body, so the
                    // last ";" ends the statement.
                    if (!inBody && token.Is("BEGIN") && IsTrigger(current)) inBody = true;
                    else if (inBody && token.Is("CASE")) sqliteCase++;
                    else if (inBody && token.Is("END"))
                    {
                        if (sqliteCase > 0) sqliteCase--;
                        else inBody = false;
                    }
                }
                else
                {
                    // An Oracle anonymous block starting with BEGIN or DECLARE keeps its
                    // semicolons.
                    if (!inBody && current.Count == 1 && platform == DatabasePlatform.Oracle && (token.Is("BEGIN") || token.Is("DECLARE"))) inBody = true;
                    // Once a routine body starts (AS, IS or BEGIN on SQL Server and Oracle, BEGIN
                    // elsewhere), only a GO, slash, delimiter, directive or the end of the text
                    // closes it.
                    if (!inBody && current.Count > 1 && SqlStatements.IsRoutine(current))
                        inBody = platform is DatabasePlatform.SqlServer or DatabasePlatform.Oracle
                            ? token.Is("AS") || token.Is("IS") || token.Is("BEGIN")
                            : token.Is("BEGIN");
                }
            }
        }
        // Flushes a trailing statement that has no terminator.
        End();
        return statements;
    }
    /// <summary>
    /// Matches the prefix CREATE [TEMP | TEMPORARY] TRIGGER.
    /// </summary>
    static bool IsTrigger(List<SqlToken> statement)
    {
        if (statement.Count < 2 || !statement[0].Is("CREATE")) return false;
        int at = statement[1].Is("TEMP") || statement[1].Is("TEMPORARY") ? 2 : 1;
        return statement.Count > at && statement[at].Is("TRIGGER");
    }
}
