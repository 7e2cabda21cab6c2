using System.Collections.Generic;
using System.Linq;

namespace TordaTia.Plugin.Database;

/// <summary>One name the editor can offer, with enough detail to tell it apart from a name sharing the prefix.</summary>
internal sealed record SqlCatalogEntry(SqlEntryKind Kind, string? Schema, string Name, string? Detail = null)
{
    public CatalogObject? Source { get; init; }
    /// <summary>
    /// Record equality compares this list by reference, so equal columns held in separate lists
    /// differ.
    /// </summary>
    public IReadOnlyList<SqlCatalogColumn>? Columns { get; init; }
}

internal sealed record SqlCatalogColumn(string Name, string? Detail);
