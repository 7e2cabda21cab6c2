using TordaTia.Sdk;

namespace TordaTia.Plugin.Database;

/// <summary>A problem found by the schema checker, shown in Error List.</summary>
internal sealed record SchemaProblem(string File, int Line, int Column, BuildProblemSeverity Severity, string Code, string Message)
{
	/// <summary>
	/// Any severity other than Error prints as "warning", e.g. "a.sql(3,5): warning W1: text".
	/// </summary>
	public override string ToString() => $"{File}({Line},{Column}): {(Severity == BuildProblemSeverity.Error ? "error" : "warning")} {Code}: {Message}";
}
