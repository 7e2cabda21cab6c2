namespace TordaTia.Plugin.Database;

/// <summary>A result set column, typed by name and alignable by whether its values are numbers.</summary>
internal sealed record ResultColumn(string Name, string Type, bool IsNumeric);

/// <summary>
/// Tabular results: the columns and the rows of values.
/// </summary>
internal sealed class ResultSet
{
    public ResultSet(IReadOnlyList<ResultColumn> columns)
    {
        Columns = columns;
        // Rows starts empty and is filled after construction; Columns stays fixed.
        Rows = new List<object?[]>();
    }

    public IReadOnlyList<ResultColumn> Columns { get; }
    public List<object?[]> Rows { get; }
}

/// <summary>
/// Line and Column stay null when a message has no position.
/// </summary>
internal sealed record QueryMessage(string Text, bool IsError = false, int? Line = null, int? Column = null);

internal sealed record QueryOutcome(bool Succeeded, bool Canceled, long Rows, TimeSpan Elapsed);
