namespace TordaTia.Sdk;

/// <summary>
/// Move an element to a new index among its parent's content.
/// </summary>
public sealed record ChangeIndexEdit(string ElementId, int Index) : DesignEdit(ElementId);
