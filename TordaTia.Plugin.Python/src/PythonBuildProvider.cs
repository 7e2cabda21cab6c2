using System.IO;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Python;

/// <summary>
/// Python has no object files to produce, so Build byte-compiles the script it would run
/// to check it; Run starts the active file — or, failing that, a well-known entry point in the root.
/// </summary>
internal sealed class PythonBuildProvider : IBuildProvider
{
    /// <summary>Tried in this order when no Python file is active.</summary>
    private static readonly string[] EntryPoints = ["main.py", "__main__.py", "app.py"];

    private readonly IPluginSettings _settings;
    private readonly PythonEnvironments _environments;

    public PythonBuildProvider(IPluginSettings settings, PythonEnvironments environments)
    {
        _settings = settings;
        _environments = environments;
    }

    /// <summary>
    /// Read on every call, so a new pick applies to the next build or run.
    /// </summary>
    private string Interpreter => _environments.Current;

    public string Id => "python";
    public string DisplayName => "Python";

    public int GetAffinity(BuildContext context)
    {
        if (IsPythonFile(context.ActiveFile))
        {
            // An active Python file outranks a folder that only has an entry point (40).
            return 100;
        }
        return FindScript(context) is null ? 0 : 40;
    }

    public Task<int> BuildAsync(BuildContext context, IOutputPane output, CancellationToken cancellationToken)
    {
        // FindScript is non-null whenever GetAffinity returned more than 0. py_compile exits
        // non-zero on a syntax error.
        var file = FindScript(context)!;
        return ProcessRunner.RunAsync(Interpreter, ["-m", "py_compile", file],
            Path.GetDirectoryName(file), output, cancellationToken);
    }

    public Task<int> RunAsync(BuildContext context, IOutputPane output, CancellationToken cancellationToken)
    {
        var file = FindScript(context)!;
        // -u goes before the script so Python reads it as its own option; user arguments follow
        // the script.
        var prefix = _settings.GetBool("unbuffered") ? new[] { "-u", file } : [file];
        var arguments = prefix.Concat(context.Run.ArgumentList);
        return ProcessRunner.RunAsync(Interpreter, arguments,
            context.Run.WorkingDirectory ?? context.WorkspaceRoot ?? Path.GetDirectoryName(file),
            context.Run.Environment, output, cancellationToken);
    }

    public IBuildOutputParser CreateOutputParser(BuildContext context) =>
        new PythonOutputParser(context.WorkspaceRoot ?? Path.GetDirectoryName(context.ActiveFile)!);

    /// <summary>The file worth running: the active editor's, else a conventional entry point in the folder.</summary>
    internal static string? FindScript(BuildContext context)
    {
        if (IsPythonFile(context.ActiveFile))
        {
            // The active file wins even when it lies outside the workspace.
            return context.ActiveFile;
        }
        var root = context.WorkspaceRoot;
        // First existing file in EntryPoints order, e.g. app.py runs only when main.py and
        // __main__.py are absent.
        return root is null ? null
            : EntryPoints.Select(name => Path.Combine(root, name)).FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// Case-insensitive, so ".PY" counts.
    /// </summary>
    internal static bool IsPythonFile(string? path) =>
        path is not null && (path.EndsWith(".py", StringComparison.OrdinalIgnoreCase)
            || path.EndsWith(".pyw", StringComparison.OrdinalIgnoreCase));
}
