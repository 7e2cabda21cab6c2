namespace TordaTia.Sdk;

/// <summary>
/// The result of wiring a handler into a design — the design and code texts and where the new method landed
/// in the code (<see langword="null"/> if there is none).
/// </summary>
public sealed record DesignHandlerChange(string DesignText, string CodeText, int? MethodOffset);
