namespace TordaTia.Sdk;

/// <summary>
/// An event an element offers: its name as handlers are wired to it and whether it's the element's
/// <em>default</em> event, the one a designer offers first.
/// </summary>
public sealed record DesignEventInfo(string Name, bool IsDefault = false);
