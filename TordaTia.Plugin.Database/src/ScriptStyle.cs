using System;

namespace TordaTia.Plugin.Database;

/// <summary>
/// Deployment scripts are written out once and then run from elsewhere, often by someone else
/// and often without a terminal that can talk to a database directly: a wizard, a CI job, a
/// colleague handed a file by email. How a schema change wants to be bracketed is not the same
/// everywhere, so the lines around each statement are data: a driver that cannot roll DDL back
/// brackets its own work instead of pretending to a transaction it does not have.
/// </summary>
internal sealed record ScriptStyle(
    string Begin,
    string Commit,
    string? Batch = null,
    string? AfterBatch = null,
    string? Note = null)
{
    /// <summary>Most platforms get the familiar <c>BEGIN;</c> / <c>COMMIT;</c>.</summary>
    public static readonly ScriptStyle Semicolons = new("BEGIN;", "COMMIT;");

    /// <summary>What the header says the script does, where the platform says it can.</summary>
    public string Header => Note ?? "It runs in one transaction: if any statement fails, nothing is changed.";

    /// <summary>
    /// How each statement is ended in the script. By default any trailing semicolons are
    /// trimmed and exactly one is written back.
    /// </summary>
    public Func<string, string> Terminate { get; init; } = statement => statement.TrimEnd().TrimEnd(';') + ";";
}
