namespace TordaTia.Sdk;

/// <summary>
/// Place an element in a slot of its parent.
/// </summary>
public sealed record SetSlotEdit(string ElementId, DesignSlot Slot) : DesignEdit(ElementId);
