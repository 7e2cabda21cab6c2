using System.Threading;
using Microsoft.Win32;

namespace TordaTia.Plugin.Database;

/// <summary>
/// Resolves identifiers from a live connection: the selectable tables, views and
/// routines, and the columns a table or view declares.
/// </summary>
internal interface ISqlCatalog
{
    /// <summary>
    /// The connection's default schema name.
    /// </summary>
    string DefaultSchema { get; }

    /// <summary>
    /// Lists the tables, views, procedures and functions selectable from the connection.
    /// </summary>
    /// <param name="cancellationToken">A cancellation token.</param>
    Task<IReadOnlyList<SqlCatalogEntry>> ObjectsAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Lists a table's or view's columns in declaration order.
    /// </summary>
    /// <param name="table">The table or view whose columns to list.</param>
    /// <param name="cancellationToken">A cancellation token.</param>
    Task<IReadOnlyList<SqlCatalogColumn>> ColumnsAsync(SqlCatalogEntry table, CancellationToken cancellationToken);
}
