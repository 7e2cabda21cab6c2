namespace TordaTia.Studio.Views;

/// <summary>One side-by-side row; a line number is null where that line does not exist on that side.</summary>
internal sealed record DiffRow(int? OldNumber, int? NewNumber, string Left, string Right, DiffRowKind Kind);

/// <summary>How a row's two sides compare.</summary>
internal enum DiffRowKind { Equal, Inserted, Deleted, Changed }
