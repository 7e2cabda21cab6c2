namespace TordaTia.Plugin.Database;

/// An error a database server reports, broken into fields: the editor jumps to
/// <see cref="Position"/> rather than parsing <see cref="Message"/> again. Server-neutral --
/// each platform's driver turns its own exception into one of these.
internal sealed record QueryError(
    string Code, string Severity, string Message, int Position,
    string? Detail = null, string? Hint = null, int Line = 0,
    string? State = null);
