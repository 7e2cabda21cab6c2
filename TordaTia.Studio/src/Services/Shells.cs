namespace TordaTia.Studio.Services;

/// <summary>A shell the terminal can start: its name in the picker, the program, and its arguments.</summary>
internal sealed record ShellChoice(string Name, string Path, IReadOnlyList<string> Arguments);

/// <summary>The shells installed on this machine, for the terminal.</summary>
internal static class Shells
{
    /// <summary>The shells found, in the order the terminal prefers them (PowerShell, bash…).</summary>
    public static IReadOnlyList<ShellChoice> Detect()
    {
        (string Name, string Program, string[] Arguments)[] candidates = OperatingSystem.IsWindows()
            ?
            [
                ("PowerShell", "pwsh.exe", ["-NoLogo"]),
                ("Windows PowerShell", "powershell.exe", ["-NoLogo"]),
                ("Command Prompt", Environment.GetEnvironmentVariable("ComSpec") ?? "cmd.exe", []),
                ("Git Bash", System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Git", "bin", "bash.exe"), ["--login", "-i"]),
            ]
            :
            [
                ("PowerShell", "pwsh", ["-NoLogo"]),
                ("bash", "bash", []),
                ("zsh", "zsh", []),
                ("fish", "fish", []),
                ("sh", "sh", []),
            ];

        var found = new List<ShellChoice>();
        foreach (var (name, program, arguments) in candidates)
        {
            if (Find(program) is { } path && !found.Any(s => s.Path == path))
                found.Add(new ShellChoice(name, path, arguments));
        }
        return found;
    }

    /// <summary>
    /// The shell the settings name, by name or by path (a path not in the list is taken as it is,
    /// when the file exists); with no setting, the first shell found.
    /// </summary>
    public static ShellChoice? Default(IReadOnlyList<ShellChoice> shells, string? setting)
    {
        if (string.IsNullOrWhiteSpace(setting)) return shells.FirstOrDefault();
        setting = setting.Trim();
        return shells.FirstOrDefault(s => string.Equals(s.Path, setting, StringComparison.OrdinalIgnoreCase) ||
                                          string.Equals(s.Name, setting, StringComparison.OrdinalIgnoreCase))
               ?? (Find(setting) is { } path
                   ? new ShellChoice(System.IO.Path.GetFileNameWithoutExtension(path), path, [])
                   : shells.FirstOrDefault());
    }

    /// <summary>The full path of a program: as given when it is a path, else from PATH.</summary>
    internal static string? Find(string program)
    {
        if (System.IO.Path.IsPathRooted(program)) return File.Exists(program) ? program : null;
        foreach (var folder in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(System.IO.Path.PathSeparator,
                     StringSplitOptions.RemoveEmptyEntries))
        {
            var candidate = System.IO.Path.Combine(folder, program);
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }
}
