using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Selection;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace TordaTia.Plugin.Database;

/// <summary>
/// Receives one script's results as they are produced, so a navigational driver's
/// outcome is reportable row for row in order instead of buffered whole.
/// </summary>
internal interface IQuerySink
{
    void ResultStarted(ResultSet result);

    /// <summary>
    /// Takes a list, so one call can pass several rows of the same result.
    /// </summary>
    void RowsRead(ResultSet result, IReadOnlyList<object?[]> rows);

    void ResultEnded(ResultSet result);

    /// <summary>
    /// A message carries no result set and is not tied to one.
    /// </summary>
    void Message(QueryMessage message);
}
