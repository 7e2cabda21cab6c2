/*
 * Describes one entry in the designer's toolbox as an immutable record whose optional settings
 * default to empty collections, and whose children nest further entries of the same record type.
 */
using System.Collections.Generic;

namespace TordaTia.Sdk;

public sealed record DesignToolboxItem(
    string Type,
    string DisplayName,
    DesignControlKind Kind,
    string Category,
    DesignSize DefaultSize) {
    public bool IsComponent { get; init; }
    public bool TextIsName { get; init; }
    public string TextProperty { get; init; } = "Text";
    public IReadOnlyDictionary<string, DesignValue> Properties { get; init; } = new Dictionary<string, DesignValue>();
    public IReadOnlyList<string> Parents { get; init; } = [];
    /// <summary>
    /// Children hold entries of this same type, so an entry can describe a nested tree.
    /// </summary>
    public IReadOnlyList<DesignToolboxItem> Children { get; init; } = [];
}
