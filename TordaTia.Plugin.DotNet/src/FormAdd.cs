namespace TordaTia.Plugin.DotNet;

/// <summary>
/// Reads and writes the `form { ... }` collection statement: a collection,
/// whether it is a range, and the items added to it.
/// </summary>
/// <param name="Start">The statement start from the SDK reader.</param>
/// <param name="End">One past the statement's text.</param>
/// <param name="FullStart">The start including leading comments.</param>
/// <param name="Comments">Leading comments, normalized.</param>
/// <param name="Names">Every name the statement's subtree mentions.</param>
internal sealed record FormAdd(
    int Start, int End, int FullStart, IReadOnlyList<string> Comments, IReadOnlySet<string> Names,
    IReadOnlyList<string> Collection, bool IsRange, IReadOnlyList<FormItem> Items, int ListStart, int ListEnd)
    : FormStatement(Start, End, FullStart, Comments, Names);
