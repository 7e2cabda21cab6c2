namespace TordaTia.Plugin.Python;

/// <summary>
/// A Python to run: its executable, its short version ("3.12") where known, and for a virtual environment its
/// name (".venv", "backend/venv").
/// </summary>
internal sealed class PythonInterpreter(string path, string? version, string? environment)
{
    public string Path { get; } = path;

    public string? Version { get; } = version;

    public string? Environment { get; } = environment;

    /// <summary>"Python 3.12 (.venv)", "Python 3.11", or "Python" when the version isn't known.</summary>
    public string Label => (Version is null ? "Python" : $"Python {Version}") + (Environment is null ? "" : $" ({Environment})");
}
