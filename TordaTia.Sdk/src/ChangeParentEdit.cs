namespace TordaTia.Sdk;

/// <summary>
/// Move an element under another parent: remove its text from where it's nested, drop it into
/// <paramref name="ParentId"/>' content, with <paramref name="Bounds"/> as its place and size there.
/// </summary>
public sealed record ChangeParentEdit(string ElementId, string ParentId, DesignRect Bounds) : DesignEdit(ElementId)
{
    /// <summary>The slot the element takes in its new parent, if any.</summary>
    public DesignSlot Slot { get; init; }

    /// <summary>Where among the new parent's content the element goes, if given.</summary>
    public int? Index { get; init; }
}
