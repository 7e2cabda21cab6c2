namespace TordaTia.Plugin.FeaturePhone;

/// <summary>Finds what a template needs without running it.</summary>
internal static class Tools
{
    /// <summary>The full path of a tool named like on the command line — with npx.cmd's extensions on Windows — or null.</summary>
    public static string? Find(string tool)
    {
        // If PATHEXT is unset the usual Windows defaults are used. Other systems try only the bare
        // name.
        var extensions = OperatingSystem.IsWindows()
            ? (Environment.GetEnvironmentVariable("PATHEXT") ?? ".COM;.EXE;.BAT;.CMD").Split(';', StringSplitOptions.RemoveEmptyEntries)
            : new[] { "" };

        // The first match wins, searching PATH directories in order and each directory's
        // extensions in order. Quotes around PATH entries are trimmed first.
        return (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Select(d => d.Trim('"'))
            .SelectMany(d => extensions.Select(e => Path.Combine(d, tool + e)))
            .FirstOrDefault(File.Exists);
    }
}
