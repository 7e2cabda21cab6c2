namespace TordaTia.Sdk;

/// <summary>
/// Add a new element into the open design: new element text dropped into <paramref name="ParentId"/>, at the
/// optional <see cref="Index"/>. Its id comes with the element.
/// </summary>
public sealed record AddElementEdit(DesignElement Element, string? ParentId = null) : DesignEdit(Element.Id)
{
    /// <summary>Where among the parent's content the element goes; <see langword="null"/> for the end.</summary>
    public int? Index { get; init; }
}
