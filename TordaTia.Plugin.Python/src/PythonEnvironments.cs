/*
 * Decides which Python interpreter a workspace uses and how to label it. Current tries, in order,
 * the interpreter picked for this workspace (ignored once its file is gone), the first virtual
 * environment found under the workspace root, then the configured command. Virtual environments
 * are recognised by a pyvenv.cfg file next to their interpreter executable. Installed interpreters
 * come from the Windows py launcher and a scan of PATH, and are cached in a static list that every
 * instance shares. Choose stores the pick that Chosen, and through it Current, read back.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Python;

internal sealed partial class PythonEnvironments
{
    /// <summary>
    /// One key for two stores: the per-workspace pick read by Chosen, and the global option read by
    /// Configured, which the Python options page registers under the same name.
    /// </summary>
    private const string ChosenKey = "interpreter";

    /// <summary>
    /// Folder names the search never descends into, matched case-insensitively by name alone at any
    /// depth.
    /// </summary>
    private static readonly HashSet<string> SkippedFolders = new(StringComparer.OrdinalIgnoreCase)
    {
        ".git", "node_modules", "__pycache__", "dist", "build", "site-packages",
    };

    /// <summary>
    /// Null until the first call to Installed; after that it is replaced only when refresh is true.
    /// </summary>
    private static List<PythonInterpreter>? _installed;

    private readonly IPluginSettings _settings;
    private readonly IWorkspace _workspace;

    public PythonEnvironments(IPluginSettings settings, IWorkspace workspace)
    {
        _settings = settings;
        _workspace = workspace;
    }

    /// <summary>
    /// A bare command name rather than a path, so it resolves through PATH when started; Describe
    /// compares Current against it to tell that no specific interpreter was found.
    /// </summary>
    public static string DefaultCommand => OperatingSystem.IsWindows() ? "python" : "python3";

    /// <summary>
    /// Example: with nothing picked and a root holding only backend/venv, this gives
    /// backend/venv/bin/python (Scripts\python.exe on Windows); with no environment at all it falls
    /// through to Configured.
    /// </summary>
    public string Current => Chosen
        ?? FindVirtualEnvironments(_workspace.RootPath).FirstOrDefault()?.Path
        ?? Configured;

    /// <summary>The interpreter the user picked, if there is one that still exists.</summary>
    public string? Chosen
    {
        get
        {
            // A saved path whose file no longer exists counts as no pick, so Current moves on to
            // its next choice.
            var path = _settings.GetWorkspaceValue(ChosenKey);
            return path is not null && File.Exists(path) ? path : null;
        }
    }

    /// <summary>Tools › Options › Python › Interpreter, else $TORDATIA_PYTHON, else the default.</summary>
    public string Configured
    {
        get
        {
            // The value is trimmed, so an option of only spaces counts as empty and the
            // environment variable is tried next.
            var configured = _settings.GetString(ChosenKey).Trim();
            return configured.Length > 0
                ? configured
                : Environment.GetEnvironmentVariable("TORDATIA_PYTHON") is { Length: > 0 } variable
                    ? variable
                    : DefaultCommand;
        }
    }

    public void Choose(string? path) => _settings.SetWorkspaceValue(ChosenKey, path);

    public string Describe()
    {
        var current = Current;
        // Installed(refresh: false) probes processes only on its first call; later calls reuse the
        // cached list.
        var match = FindVirtualEnvironments(_workspace.RootPath)
            .Concat(Installed(refresh: false))
            .FirstOrDefault(interpreter => string.Equals(interpreter.Path, current, StringComparison.OrdinalIgnoreCase));
        if (match is not null)
        {
            return match.Label;
        }
        // Current equals the default command only when nothing more specific was found, so the
        // first installed interpreter stands in for it, shown as that interpreter's label plus
        // "(global)".
        if (current == DefaultCommand)
        {
            var python = Installed(refresh: false).FirstOrDefault();
            return python is null ? "Python (global)" : $"{python.Label} (global)";
        }
        // Any other path is shown by its file name, e.g. /opt/py/bin/python3.12 becomes
        // python3.12.
        return Path.GetFileName(current);
    }

    /// <summary>
    /// Virtual environments directly under <paramref name="root"/>, or in its immediate subfolders
    /// (`backend\venv`, `src\api\.venv`, ...). The shallow `.venv` goes first, else alphabetical.
    /// </summary>
    public static List<PythonInterpreter> FindVirtualEnvironments(string? root)
    {
        var found = new List<PythonInterpreter>();

        // Look(root, 1) checks the root's children; a child that is not an environment is searched
        // at depth 2, whose children are checked but never descended into. A folder that is an
        // environment is not searched further.
        void Look(string directory, int depth)
        {
            IEnumerable<string> folders;
            // ToList runs the whole enumeration inside the try, so an unreadable folder found
            // midway is also caught and that directory is simply skipped.
            try { folders = Directory.EnumerateDirectories(directory).Where(d => !SkippedFolders.Contains(Path.GetFileName(d))).ToList(); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return; }

            foreach (var folder in folders)
            {
                if (ReadVirtualEnvironment(folder, root) is { } interpreter) { found.Add(interpreter); continue; }
                if (depth < 2) { Look(folder, depth + 1); }
            }
        }

        if (root is null || !Directory.Exists(root)) { return found; }
        Look(root, depth: 1);
        // Example: environments named backend\venv, .venv and api\.venv come out as .venv,
        // api\.venv, backend\venv; only a .venv directly under the root has the name ".venv",
        // because the name is relative to the root.
        return found.OrderBy(e => e.Environment == ".venv" ? 0 : 1).ThenBy(e => e.Environment, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>What a virtual environment's folder says about it, or null when it isn't one.</summary>
    public static PythonInterpreter? ReadVirtualEnvironment(string folder, string? root = null)
    {
        var config = Path.Combine(folder, "pyvenv.cfg");
        var executable = OperatingSystem.IsWindows()
            ? Path.Combine(folder, "Scripts", "python.exe")
            : Path.Combine(folder, "bin", "python");
        // Both files must exist; a folder with only one of them is not treated as an environment.
        if (!File.Exists(config) || !File.Exists(executable))
        {
            return null;
        }

        string? version = null;
        try
        {
            // The version is optional: no match or a read failure leaves it null, and the
            // interpreter is still returned.
            var match = ConfigVersion().Match(File.ReadAllText(config));
            if (match.Success) { version = ShortVersion(match.Groups[1].Value); }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The executable is here too, which is what running it needs.
        }

        // Example: with root /w, folder /w/backend/venv is named backend/venv; without a root only
        // the last folder name is kept.
        var name = root is null ? Path.GetFileName(folder) : Path.GetRelativePath(root, folder);
        return new PythonInterpreter(executable, version, name);
    }

    /// <summary>Python installations. Cached — probing them starts other processes.</summary>
    public static List<PythonInterpreter> Installed(bool refresh)
    {
        // The assignment inside the conditional both refreshes the cache and returns the new list.
        return refresh || _installed is null ? _installed = FindInstalled() : _installed;
    }

    public static List<PythonInterpreter> FindInstalled()
    {
        var found = new List<PythonInterpreter>();
        // Launcher entries are added first, so a PATH executable at the same location is dropped
        // by the duplicate check below.
        if (OperatingSystem.IsWindows() && Run("py", "-0p") is { } listing)
        {
            found.AddRange(ParsePyLauncherList(listing));
        }
        // On other systems python3 is looked for in every PATH folder before python is, so python3
        // executables come first in the list.
        foreach (var name in OperatingSystem.IsWindows() ? new[] { "python.exe" } : new[] { "python3", "python" })
        {
            foreach (var directory in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            {
                // Quotes around a PATH entry are trimmed before joining, since such an entry would
                // otherwise not form a usable path.
                var candidate = Path.Combine(directory.Trim('"'), name);
                if (File.Exists(candidate)
                    && !candidate.Contains("WindowsApps", StringComparison.OrdinalIgnoreCase)
                    && !found.Any(f => string.Equals(f.Path, candidate, StringComparison.OrdinalIgnoreCase)))
                {
                    found.Add(new PythonInterpreter(candidate, version: null, environment: null));
                }
            }
        }
        return found;
    }

    /// <summary>`py -0p` writes what its default means (`*`) and where each Python is.</summary>
    public static List<PythonInterpreter> ParsePyLauncherList(string output)
    {
        // Splitting on '\n' and trimming each line's end also removes a '\r' left by Windows line
        // endings. Lines whose path does not exist are dropped.
        return output.Split('\n')
            .Select(line => PyLauncherLine().Match(line.TrimEnd()))
            .Where(m => m.Success && File.Exists(m.Groups["path"].Value))
            .Select(m => new PythonInterpreter(m.Groups["path"].Value, m.Groups["version"].Value, environment: null))
            .ToList();
    }

    /// <summary>
    /// Keeps the first two parts: 3.12.4 becomes 3.12, while 3.12 or 3 stay as they are.
    /// </summary>
    private static string ShortVersion(string version) => string.Join('.', version.Split('.').Take(2));

    /// <summary>
    /// Returns standard output only when the process starts, exits within five seconds and exits
    /// with code 0; otherwise null, including when the command cannot be found.
    /// </summary>
    private static string? Run(string command, string arguments)
    {
        try
        {
            var start = new ProcessStartInfo(command, arguments) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            using var process = Process.Start(start);
            if (process is null) { return null; }
            // Output is read to the end before waiting, so the five-second limit counts only from
            // when the output stream closes.
            var output = process.StandardOutput.ReadToEnd();
            return process.WaitForExit(5000) && process.ExitCode == 0 ? output : null;
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Multiline lets ^ match at the start of every line of the config, and version_info is
    /// accepted as well as version.
    /// </summary>
    [GeneratedRegex(@"^\s*version(?:_info)?\s*=\s*(\d+\.\d+[\w.]*)", RegexOptions.Multiline)]
    private static partial Regex ConfigVersion();

    /// <summary>
    /// The version group takes only major.minor; anything glued to it, such as -64, is skipped by
    /// \S*, and an optional * marks the launcher's default.
    /// </summary>
    [GeneratedRegex(@"^\s*-V:(?<version>\d+\.\d+)\S*\s+\*?\s*(?<path>\S.*\.exe)$", RegexOptions.IgnoreCase)]
    private static partial Regex PyLauncherLine();
}
