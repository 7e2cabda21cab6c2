namespace TordaTia.Plugin.DotNet;

/// <summary>
/// Reads and writes the handler statement: the element path, the event
/// and the method that handles it.
/// </summary>
/// <param name="Start">The statement start from the SDK reader.</param>
/// <param name="End">One past the statement's text.</param>
/// <param name="FullStart">The start including leading comments.</param>
/// <param name="Comments">Leading comments, normalized.</param>
/// <param name="Names">Every name the statement's subtree mentions.</param>
internal sealed record FormHandler(
    int Start, int End, int FullStart, IReadOnlyList<string> Comments, IReadOnlySet<string> Names,
    IReadOnlyList<string> Path, string Event, string Method)
    : FormStatement(Start, End, FullStart, Comments, Names);
