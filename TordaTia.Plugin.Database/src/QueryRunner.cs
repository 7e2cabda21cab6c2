/*
 * Runs or syntax-checks a SQL script for an editor and turns query results into display text.
 * RunAsync tokenizes and splits the script with SqlLexer, then executes each batch with its own
 * command and reader. Each result set reaches the sink as a start, packets of rows and an end,
 * followed by row counts and driver warnings; the first error or cancellation ends the run with a
 * QueryOutcome. Parse applies the same split to SqlParser without touching the database. Both map
 * error positions inside a batch to editor coordinates through Locate, where baseLine and
 * baseColumn give the position at which the script text begins.
 */
using System.Collections.ObjectModel;
using System.Data.Common;
using System.Diagnostics;
using System.Text;
using System.Globalization;

namespace TordaTia.Plugin.Database;

/// <summary>
/// Runs a script against an open connection: splits it into batches, executes them in order,
/// and reports results, messages and timing to a sink. Stops at the first failing batch.
/// </summary>
internal static class QueryRunner
{
    /// <summary>Rows are delivered to the grid in packets of this size to keep memory bounded.</summary>
    private const int RowsPerUpdate = 200;

    /// <summary>
    /// The outcome is (true, false, …) only when every batch completes; a cancellation gives
    /// (false, true, …) and a caught batch error gives (false, false, …). The row total counts only
    /// rows read from result sets, not RecordsAffected of statements that return none.
    /// </summary>
    public static async Task<QueryOutcome> RunAsync(DbConnection connection, IDatabaseDriver driver,
        string script, int baseLine, int baseColumn, IQuerySink sink, CancellationToken cancellationToken)
    {
        // Started before lexing, so the elapsed time includes tokenizing and splitting.
        var timer = Stopwatch.StartNew();
        var tokens = SqlLexer.Tokenize(script, driver.Platform);
        var statements = SqlLexer.Split(script, tokens, driver.Platform);
        long rows = 0;

        // The subscription lasts for the whole method, so server messages from every batch are
        // forwarded; it is disposed on every return path.
        using var watch = driver.WatchMessages(connection, text => sink.Message(new QueryMessage(text)));

        foreach (var statement in statements)
        {
            try
            {
                // Each batch gets a fresh command, which is disposed at the end of its iteration
                // even when the batch throws.
                await using var command = connection.CreateCommand();
                command.CommandText = statement.Text;
                command.CommandTimeout = 0; // 0 = no command timeout.

                await using var reader = await command.ExecuteReaderAsync(cancellationToken);

                var returned = false;
                do
                {
                    // In a do-while, continue jumps to the condition, so NextResultAsync still
                    // moves past a result with no columns.
                    if (reader.FieldCount == 0)
                        continue;

                    // Once any result set has columns, the RecordsAffected message after the loop
                    // is suppressed.
                    returned = true;
                    var columns = new List<ResultColumn>();
                    columns.AddRange(Enumerable.Range(0, reader.FieldCount).Select(i => Column(reader, i)));
                    var result = new ResultSet(new ReadOnlyCollection<ResultColumn>(columns));
                    sink.ResultStarted(result);

                    // Rows are buffered and handed over as a copy, because the buffer is cleared
                    // and reused; 450 rows go out as packets of 200, 200 and, after the loop, 50.
                    var pending = new List<object?[]>(RowsPerUpdate);
                    long setRows = 0;
                    while (await reader.ReadAsync(cancellationToken))
                    {
                        var row = new object?[reader.FieldCount];
                        for (var i = 0; i < row.Length; i++)
                            row[i] = Value(reader, i);
                        setRows++;

                        pending.Add(row);
                        if (pending.Count == RowsPerUpdate)
                        {
                            sink.RowsRead(result, new ReadOnlyCollection<object?[]>(pending.ToArray()));
                            pending.Clear();
                        }
                    }
                    if (pending.Count > 0)
                        sink.RowsRead(result, new ReadOnlyCollection<object?[]>(pending.ToArray()));

                    sink.ResultEnded(result);
                    rows += setRows;
                    // Sent for every result set, including empty ones, which report "(0 rows
                    // affected)".
                    sink.Message(new QueryMessage(RowsAffected(setRows)));
                }
                while (await reader.NextResultAsync(cancellationToken));

                // Close explicitly: disposing the DbCommand does not always close its reader on
                // drivers (SqlClient) that recycle readers, which would poison the connection.
                await reader.CloseAsync();

                // Statements without a result set (INSERT/UPDATE/DELETE): report the affected count.
                if (!returned && reader.RecordsAffected >= 0)
                    sink.Message(new QueryMessage(RowsAffected(reader.RecordsAffected)));

                // Warnings are fetched per batch, only after the reader has been closed.
                foreach (var message in await driver.WarningsAsync(connection, cancellationToken))
                    sink.Message(new QueryMessage(message));
            }
            catch (Exception ex) when (IsCanceled(ex, driver, cancellationToken))
            {
                // This clause is checked before the error clause, so a DbException raised by
                // cancellation is reported as a cancel rather than an SQL error; rows counted so
                // far are still returned.
                sink.Message(new QueryMessage("Query was canceled by user.", IsError: true));
                return new QueryOutcome(false, true, rows, timer.Elapsed);
            }
            catch (Exception ex) when (ex is DbException or InvalidOperationException or NotSupportedException or InvalidCastException)
            {
                // Describe may return null; then the header is just "Msg, Line n" and the
                // exception's own message is used.
                var sqlError = driver.Describe(ex);
                // A positive reported line goes through LocateLine; otherwise the 1-based Position
                // is used, and a missing one (0) points at the start of the batch.
                var (line, column) = sqlError?.Line > 0
                    ? LocateLine(script, statement, sqlError.Line, baseLine, baseColumn)
                    : Locate(script, statement, sqlError?.Position ?? 0, baseLine, baseColumn);

                var text = new StringBuilder(sqlError is null
                    ? $"Msg, Line {line}"
                    : sqlError.State is null ? $"Msg {sqlError.Code}, Level {sqlError.Severity}, Line {line}" : $"Msg {sqlError.Code}, Level {sqlError.Severity}, State {sqlError.State}, Line {line}");
                text.Append('\n').Append(sqlError?.Message ?? ex.Message);
                if (sqlError?.Detail is { } detail)
                    text.Append("\nDETAIL: ").Append(detail);
                if (sqlError?.Hint is { } hint)
                    text.Append("\nHINT: ").Append(hint);

                sink.Message(new QueryMessage(text.ToString(), IsError: true, Line: line, Column: column));
                // Returning here means the remaining batches are never executed.
                return new QueryOutcome(false, false, rows, timer.Elapsed);
            }
        }

        return new QueryOutcome(true, false, rows, timer.Elapsed);

    }

    /// <summary>Parses without executing it, returning one message per syntax error.</summary>
    public static List<QueryMessage> Parse(string script, DatabasePlatform platform, int baseLine, int baseColumn)
    {
        var messages = new List<QueryMessage>();
        foreach (var statement in SqlLexer.Split(script, SqlLexer.Tokenize(script, platform), platform))
        {
            // Batches that SqlStatements.IsRoutine flags are not parsed, so they never produce a
            // message here.
            if (SqlStatements.IsRoutine(statement.Tokens))
                continue;

            try
            {
                // The parse result is discarded; only a thrown ParserException matters.
                new SqlParser.Parser().ParseSql(statement.Text.AsSpan(), SchemaBuilder.DialectFor(platform));
            }
            catch (SqlParser.ParserException ex)
            {
                // The parser's line and column are clamped to at least 1; OffsetOf returns a
                // 0-based offset, and +1 turns it into the 1-based position Locate expects.
                var offset = OffsetOf(statement.Text, (int)Math.Max(1, ex.Line), (int)Math.Max(1, ex.Column));
                var (line, column) = Locate(script, statement, offset + 1, baseLine, baseColumn);
                var message = ex.Message;
                // The parser appends "Line: n, Column: m" itself; our Msg header already states it.
                var suffix = message.IndexOf(", Line:", StringComparison.Ordinal);
                // A suffix at index 0 would leave an empty message, so only a later match is cut.
                if (suffix > 0)
                    message = message[..suffix];
                messages.Add(new QueryMessage($"Msg, Line {line}\n{message}", IsError: true, Line: line, Column: column));
            }
        }
        return messages;
    }

    private static int OffsetOf(string text, int line, int column)
    {
        var offset = 0;
        for (var current = 1; current < line && offset < text.Length; offset++)
            if (text[offset] == '\n')
                current++;
        return Math.Min(text.Length, offset + column - 1);
    }

    /// <summary>Locates an error reported as a line within a batch, counted from where the batch starts.</summary>
    internal static (int Line, int Column) LocateLine(string script, SqlStatement statement, int line,
        int baseLine, int baseColumn)
    {
        var (start, column) = Locate(script, statement, 0, baseLine, baseColumn);
        return line <= 1 ? (start, column) : (start + line - 1, 1);
    }

    /// <summary>Converts a 1-based offset inside a batch into a 1-based line/column in the editor.</summary>
    internal static (int Line, int Column) Locate(string script, SqlStatement statement, int position,
        int baseLine, int baseColumn)
    {
        // Positions 0 and 1 both map to the first character of the batch; the clamp keeps a
        // too-large position inside the script.
        var offset = Math.Clamp(statement.First.Offset + Math.Max(0, position - 1), 0, script.Length);
        var line = 1;
        var column = 1;
        for (var i = 0; i < offset; i++)
        {
            if (script[i] == '\n')
            {
                line++;
                column = 1;
            }
            else
            {
                column++;
            }
        }
        return line == 1 ? (baseLine, baseColumn + column - 1) : (baseLine + line - 1, column);
    }

    /// <summary>
    /// Uses the current culture's digit grouping; the singular form appears only for exactly 1.
    /// </summary>
    private static string RowsAffected(long count) =>
        "(" + count.ToString("N0", CultureInfo.CurrentCulture) + (count == 1 ? " row affected)" : " rows affected)");

    private static bool IsCanceled(Exception ex, IDatabaseDriver driver, CancellationToken cancellationToken)
    {
        // Without a cancellation request, nothing counts as a cancel, even an
        // OperationCanceledException.
        if (!cancellationToken.IsCancellationRequested)
            return false;

        return ex is OperationCanceledException
            || driver.Describe(ex) is { Code: "57014" }
            || ex.InnerException is OperationCanceledException;
    }

    /// <summary>
    /// The numeric flag only drives right alignment in AsText; field types not listed here are
    /// treated as text. Empty names get a placeholder.
    /// </summary>
    private static ResultColumn Column(DbDataReader reader, int i)
    {
        var type = reader.GetDataTypeName(i);
        var fieldType = reader.GetFieldType(i);
        var numeric = fieldType == typeof(int) || fieldType == typeof(long) || fieldType == typeof(short)
            || fieldType == typeof(decimal) || fieldType == typeof(double) || fieldType == typeof(float)
            || fieldType == typeof(byte);
        var name = reader.GetName(i);
        return new ResultColumn(name.Length == 0 ? "(No column name)" : name, type, numeric);
    }

    /// <summary>
    /// Returns null for database NULL and the raw value otherwise. When reading fails, it falls
    /// back to the provider-specific value's text, then to the type name in angle brackets.
    /// </summary>
    private static object? Value(DbDataReader reader, int i)
    {
        try
        {
            if (reader.IsDBNull(i))
                return null;

            var value = reader.GetValue(i);
            // MySQL connectors hand BIT(1) back as a boolean, which would later be rebuilt as INT and
            // lose its declared width - store every bit(n) narrower than a byte as a byte.
            return value is bool b && string.Equals(reader.GetDataTypeName(i), "bit", StringComparison.OrdinalIgnoreCase)
                ? (byte)(b ? 1 : 0) : value;
        }
        catch (Exception ex) when (ex is InvalidCastException or NotSupportedException or InvalidOperationException or OverflowException)
        {
            // A provider type the driver was not taught about (e.g. Npgsql returning point): keep the
            // cell readable rather than failing the whole query.
            try
            {
                // ToString can itself yield null, so the cell may still end up null here.
                return reader.GetProviderSpecificValue(i)?.ToString();
            }
            catch (Exception ex2) when (ex2 is InvalidCastException or NotSupportedException or InvalidOperationException or OverflowException)
            {
                return "<" + reader.GetDataTypeName(i) + ">";
            }
        }
    }

    /// <summary>The text shown for a value, both in the grid and in Save Results.</summary>
    public static string Format(object? value) => value switch
    {
        null or DBNull => "NULL",
        string s => s,
        bool b => b ? "true" : "false",
        DateTime d => d.TimeOfDay == TimeSpan.Zero && d.Kind == DateTimeKind.Unspecified
            ? d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            : d.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture).TrimEnd('.'),
        DateTimeOffset o => o.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFFzzz", CultureInfo.InvariantCulture),
        DateOnly date => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        TimeOnly time => time.ToString("HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture).TrimEnd('.'),
        byte[] blob => "0x" + Convert.ToHexString(blob.Length > 512 ? blob[..512] : blob) + (blob.Length > 512 ? "…" : ""),
        // PostgreSQL arrays (Npgsql hands them back as CLR arrays) - the .NET default is `System.Object[]`.
        Array array => "{" + string.Join(",", array.Cast<object?>().Select(Format)) + "}",
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? ""
    };

    /// <summary>Renders a result set as a plain fixed-width text table (the Save Results format).</summary>
    public static string AsText(ResultSet result)
    {
        // Cells are formatted once through Cell, so each is a single line of at most 256
        // characters. Column widths are the larger of the header and the widest cell, capped at
        // 256.
        var cells = result.Rows.Select(r => r.Select(Cell).ToArray()).ToList();
        var widths = result.Columns.Select((c, i) =>
            Math.Min(256, Math.Max(c.Name.Length, cells.Count == 0 ? 0 : cells.Max(r => r[i].Length)))).ToArray();
        var text = new StringBuilder();
        text.AppendLine(Line(result.Columns.Select(c => c.Name)));
        // A dash separator per column, each as wide as its column.
        text.AppendLine(string.Join(" ", widths.Select(w => new string('-', w))));
        foreach (var cell in cells)
            text.AppendLine(Line(cell));
        return text.ToString();

        // Numeric columns are right-aligned and all others left-aligned; TrimEnd drops the padding
        // of the last column.
        string Line(IEnumerable<string> values) =>
            string.Join(" ", values.Select((v, i) => result.Columns[i].IsNumeric ? v.PadLeft(widths[i]) : v.PadRight(widths[i]))).TrimEnd();
    }

    internal static string Cell(object? value)
    {
        // Line endings become spaces so that each row stays on one line of the text table.
        var text = Format(value).ReplaceLineEndings(" ");
        return text.Length <= 256 ? text : text[..256];
    }
}
