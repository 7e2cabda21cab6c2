namespace TordaTia.Plugin.DotNet;

/// <summary>
/// A designer statement this plugin does not recognize, carried verbatim
/// and passed on writes through untouched. Unknown designers write their
/// own constructs; the canonical markup stays lossless for every one of
/// them.
/// </summary>
internal sealed record FormOther(int Start, int End, int FullStart, IReadOnlyList<string> Comments, IReadOnlySet<string> Names)
    : FormStatement(Start, End, FullStart, Comments, Names);
