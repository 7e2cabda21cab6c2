// Stand-in for RedCedar.Updates' AvailableUpdate: a release newer than the running one.
namespace RedCedar.Updates;

public sealed record AvailableUpdate(string Version, string? ReleaseNotes);
