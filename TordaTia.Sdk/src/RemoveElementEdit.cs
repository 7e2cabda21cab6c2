namespace TordaTia.Sdk;

/// <summary>Remove an element — its text, children and all — from the open design.</summary>
public sealed record RemoveElementEdit(string ElementId) : DesignEdit(ElementId);
