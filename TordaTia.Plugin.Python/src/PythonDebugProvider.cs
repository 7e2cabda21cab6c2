/*
 * Turns a run or test into a debugpy launch for the folder's current interpreter. PrepareAsync (a
 * script) and PrepareModule (`python -m`, such as pytest running one test) both start from
 * Configuration. Configuration carries the interpreter, working directory and environment from the
 * run settings. Each caller then adds `program` or `module` and `args`, and Launch pairs the
 * configuration with an adapter process.
 */
using System.Text.Json.Nodes;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Python;

/// <summary>
/// Debugs Python through debugpy's debug adapter (<c>python -m debugpy.adapter</c>, DAP over stdio), with the
/// interpreter the folder runs with.
/// </summary>
internal sealed class PythonDebugProvider(IShell shell, PythonEnvironments environments) : IDebugProvider
{
    public string Id => "python";

    public string DisplayName => "Python (debugpy)";

    /// <summary>
    /// 100 when the active file is Python, 40 when FindScript still finds a script such as main.py,
    /// and 0 when there is nothing to run.
    /// </summary>
    public int GetAffinity(BuildContext context) =>
        PythonBuildProvider.IsPythonFile(context.ActiveFile) ? 100 : PythonBuildProvider.FindScript(context) is null ? 0 : 40;

    public Task<DebugLaunch?> PrepareAsync(BuildContext context, IOutputPane output, CancellationToken cancellationToken)
    {
        // A null launch is the answer when no script is found; the message in the pane tells the
        // user why.
        if (PythonBuildProvider.FindScript(context) is not { } file)
        {
            output.WriteLine("Nothing to debug: open a Python file, or add main.py to the folder.");
            return Task.FromResult<DebugLaunch?>(null);
        }
        var configuration = Configuration(context, Path.GetFileName(file));
        configuration["program"] = file;
        // Each run argument becomes its own JSON string, so arguments containing spaces stay
        // whole.
        configuration["args"] = new JsonArray([.. context.Run.ArgumentList.Select(a => JsonValue.Create(a))]);
        return Task.FromResult<DebugLaunch?>(Launch(configuration, context, output));
    }

    /// <summary>
    /// Debugs a module run as <c>python -m module arguments</c>, such as pytest running one test.
    /// </summary>
    internal DebugLaunch PrepareModule(string module, IEnumerable<string> arguments, BuildContext context, string name, IOutputPane output)
    {
        var configuration = Configuration(context, name);
        configuration["module"] = module;
        configuration["args"] = new JsonArray([.. arguments.Select(a => JsonValue.Create(a))]);
        return Launch(configuration, context, output);
    }

    private JsonObject Configuration(BuildContext context, string name)
    {
        var environment = new JsonObject();
        foreach (var (key, value) in context.Run.Environment)
            environment[key] = value;
        // cwd falls back to the workspace root when the run names no working directory. The
        // environment copies each run variable as a string.
        return new JsonObject
        {
            ["type"] = "python",
            ["request"] = "launch",
            ["name"] = name,
            ["python"] = environments.Current,
            ["cwd"] = context.Run.WorkingDirectory ?? context.WorkspaceRoot,
            ["env"] = environment,
            ["console"] = "internalConsole",
            ["justMyCode"] = true,
        };
    }

    private DebugLaunch Launch(JsonObject configuration, BuildContext context, IOutputPane output)
    {
        // The adapter is started with the same interpreter the configuration names, so debugpy has
        // to be importable from it. The adapter's working directory is the workspace root.
        var interpreter = environments.Current;
        output.WriteLine($"Debugging {configuration["name"]} with {interpreter} (debugpy)");
        return new DebugLaunch(
            DebugAdapter.Process(interpreter, ["-m", "debugpy.adapter"], context.WorkspaceRoot),
            "python", configuration)
        { Name = (string?)configuration["name"] };
    }
}
