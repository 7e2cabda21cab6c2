namespace TordaTia.Sdk;

/// <summary>
/// A handler wired up in a design's text — <paramref name="ElementId"/>'s <paramref name="Event"/> hooked to
/// the <paramref name="Method"/> in the code.
/// </summary>
public sealed record DesignHandler(string ElementId, string Event, string Method);
