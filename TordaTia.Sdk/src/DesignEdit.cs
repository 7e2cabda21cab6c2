using Avalonia;

namespace TordaTia.Sdk;

/// <summary>
/// Semantic XATA edits emitted by the visual designer. A session owns how each
/// edit is serialized, preserving the repository's source-as-authority model.
/// </summary>
public abstract record DesignEdit(string ElementId);

public sealed record SetPropertyEdit(string ElementId, string Property, DesignValue Value) : DesignEdit(ElementId);

public sealed record ResetPropertyEdit(string ElementId, string Property) : DesignEdit(ElementId);

/// <summary>
/// Position and size travel together in one edit.
/// </summary>
public sealed record SetBoundsEdit(string ElementId, DesignRect Bounds) : DesignEdit(ElementId);

/// <summary>
/// Holds only a direction flag, with no target index or sibling.
/// </summary>
public sealed record ChangeOrderEdit(string ElementId, bool ToFront) : DesignEdit(ElementId);
