using System.IO;

namespace TordaTia.Plugin.Python;

/// <summary>Which Python tools to ask, and what to tell them.</summary>
internal static class PythonLanguageServer
{
    public const string BasedPyright = "basedpyright-langserver"; // PATH, then Pyright
    public const string Pyright = "pyright-langserver";
    public const string Install = "pip install basedpyright   (or: npm install --global pyright)";

    /// <summary>The configured command, else basedpyright when it is installed, else Pyright.</summary>
    public static string Command(string configured, Func<string, bool> isInstalled)
    {
        // A non-blank setting is used as given. Otherwise Pyright is returned even when it is not
        // installed either.
        string chosen;
        if (configured.Trim() is { Length: > 0 } given) {chosen = given;}
        else if (isInstalled(BasedPyright)) {chosen = BasedPyright;}
        else {chosen = Pyright;}

        return chosen;
    }

    /// <summary>
    /// `python.pythonPath` is what lets it read the workspace's own libraries; basedpyright,
    /// being a fork of Pyright, reads both keys.
    /// </summary>
    public static Dictionary<string, object> Settings(bool workspaceDiagnostics, string interpreter)
    {
        // The same mode goes under both prefixes so either server picks it up.
        var mode = workspaceDiagnostics ? "workspace" : "openFilesOnly";
        return new()
        {
            ["python.analysis.diagnosticMode"] = mode,
            ["basedpyright.analysis.diagnosticMode"] = mode,
            ["basedpyright.analysis.typeCheckingMode"] = "standard",
            ["python.pythonPath"] = interpreter,
        };
    }

    /// <summary>Whether `command` is an executable in a folder on the `PATH`.</summary>
    public static bool IsOnPath(string command)
    {
        // On Windows each PATHEXT extension is tried, e.g. "pyright-langserver.CMD". Elsewhere the
        // name is tried as it is.
        string[] extensions = OperatingSystem.IsWindows()
            ? (Environment.GetEnvironmentVariable("PATHEXT") ?? ".COM;.EXE;.BAT;.CMD").Split(';', StringSplitOptions.RemoveEmptyEntries)
            : new[] { "" };

        return (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Any(directory => extensions.Any(extension => File.Exists(Path.Combine(directory.Trim('"'), command + extension))));
    }
}
