using System.Collections.Generic;
using System.Linq;
using Avalonia;

namespace TordaTia.Sdk;

/// <summary>
/// Read-only semantic snapshot of a XATA form. The serialized source remains
/// the authority that designer edits write back to.
/// </summary>
public sealed record DesignDocument(DesignElement Root) {

    /// <summary>
    /// Components are held apart from the element tree that hangs off Root.
    /// </summary>
    public IReadOnlyList<DesignElement> Components { get; set; } = [];
    public IReadOnlyList<string> Problems { get; set; } = [];
    public DesignFont Font { get; init; } = new DesignFont("Segoe UI", 9);

    /// <summary>
    /// Pre-order: each element comes before its descendants, and Components follow the whole tree.
    /// Their own children are not visited.
    /// </summary>
    public IEnumerable<DesignElement> All() {
        IEnumerable<DesignElement> Walk(DesignElement element) =>
            element.Children.SelectMany(Walk).Prepend(element);
        return Walk(Root).Concat(Components);
    }
}
