namespace TordaTia.Plugin.DotNet;

/// <summary>
/// One child line of a `form { ... }` item list, plus the text its span
/// addresses (so a caller can copy each item body out verbatim).
/// </summary>
/// <param name="Name">The child's marker name.</param>
/// <param name="Start">The child's token start, from the SDK.</param>
/// <param name="End">One past the child's text.</param>
/// <param name="Text">The full source slice `Start`/`End` cover.</param>
internal sealed record FormItem(string Name, int Start, int End, string Text);
