namespace TordaTia.Plugin.Node;

/// <summary>
/// How the plugin runs what Node.js ships: the scripts from <c>package.json</c>, the
/// test runners, and each package manager's global bin folder.
/// </summary>
internal static class NodeTools
{
    /// <summary>
    /// The processes' environment: the same again with the chosen Node's folder
    /// first on <c>PATH</c>, so a package script's <c>node …</c> runs that Node —
    /// which is what NVM and NVS users expect, since they don't put a version's bin
    /// folder on the global <c>PATH</c> themselves.
    /// </summary>
    public static Dictionary<string, string> Environment(NodeInstall? node, IReadOnlyDictionary<string, string>? extra = null)
    {
        // This holds only the variables being set: PATH when a Node is given, plus the extras.
        var environment = new Dictionary<string, string>();
        var directory = node is null ? null : Path.GetDirectoryName(node.Path);
        // A bare node path with no directory part leaves PATH untouched.
        if (directory is { Length: > 0 })
            environment["PATH"] = directory + Path.PathSeparator + System.Environment.GetEnvironmentVariable("PATH");
        // The extras are applied last, so they override the PATH set above.
        foreach (var (name, value) in extra ?? new Dictionary<string, string>()) environment[name] = value;
        return environment;
    }

    /// <summary>
    /// A tool on <c>PATH</c>, or in <paramref name="node"/>'s folder — where a
    /// per-version Node like NVS's keeps its <c>npm.cmd</c>, which isn't on
    /// <c>PATH</c> — or <see langword="null"/>.
    /// </summary>
    public static string? Find(string tool, NodeInstall? node)
    {
        // Windows PATH entries may be quoted, and empty entries are dropped.
        IEnumerable<string> directories = (System.Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Select(d => d.Trim('"'));
        var nodeDirectory = node is null ? null : Path.GetDirectoryName(node.Path);
        // The chosen Node's folder is searched before any PATH entry.
        if (nodeDirectory is { Length: > 0 }) directories = directories.Prepend(nodeDirectory);
        return directories.Select(directory => FindIn(directory, tool)).FirstOrDefault(found => found is not null);
    }

    /// <summary>
    /// Each extension is tried in turn. Off Windows, only the bare name is tried.
    /// </summary>
    public static string? FindIn(string directory, string tool) =>
        Extensions.Select(extension => Path.Combine(directory, tool + extension)).FirstOrDefault(File.Exists);

    /// <summary>
    /// The PATHEXT order decides which of npm.cmd or npm.exe wins. The fallback list is used when
    /// PATHEXT is unset.
    /// </summary>
    private static IEnumerable<string> Extensions => OperatingSystem.IsWindows()
        ? (System.Environment.GetEnvironmentVariable("PATHEXT") ?? ".COM;.EXE;.BAT;.CMD")
            .Split(';', StringSplitOptions.RemoveEmptyEntries)
        : [""];

    /// <summary>
    /// <c>run &lt;script> [--] args</c>. Yarn doesn't take the <c>--</c>;
    /// it passes everything after the script to it, which is what running a script
    /// name means.
    /// </summary>
    public static List<string> RunScriptArguments(string manager, string script, IReadOnlyList<string> arguments)
    {
        // With no arguments there's no "--" either. With --watch, npm gives "run test -- --watch"
        // and yarn gives "run test --watch".
        if (arguments.Count == 0) return ["run", script];
        return manager == "yarn"
            ? ["run", script, .. arguments]
            : ["run", script, "--", .. arguments];
    }

    /// <summary>
    /// How to get <paramref name="manager"/> when it isn't installed.
    /// </summary>
    public static string InstallHint(string manager) => manager switch
    {
        "npm" => "npm comes with Node.js: install Node.js (https://nodejs.org), or pick a Node with Tools › Node.js › Select Node Version.",
        "bun" => "Install Bun (https://bun.sh).",
        _ => $"Install {manager} with 'corepack enable' (Corepack comes with Node.js) or 'npm install --global {manager}'."
    };
}
