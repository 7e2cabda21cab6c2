namespace TordaTia.Plugin.Cpp;

/// <summary>One test CTest knows: its name, the command that runs it, and where it is defined.</summary>
sealed record CTestEntry(string Name, IReadOnlyList<string> Command, string WorkingDirectory, string File, int Line);
