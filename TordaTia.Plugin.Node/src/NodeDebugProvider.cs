/*
 * Turns a build context into a js-debug launch. PrepareAsync checks targets in the same order
 * RunAsync does: an open script (unless the startup project is a package.json), then the start
 * script through the package manager, then main. PrepareTestAsync aims a launch at a single test
 * through node's own runner, vitest or jest. Both build a base configuration with Launch and pass
 * it to LaunchAsync, which gets the adapter's path from JsDebug and starts it as a TCP DAP server
 * under the current Node.js. Dev-server projects and Angular tests get a message and a null
 * result.
 */
using System.Text.Json.Nodes;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Node;

/// <summary>
/// Debugs Node.js through the js-debug adapter, served as a DAP TCP server by <see cref="JsDebug"/>.
/// </summary>
internal sealed class NodeDebugProvider : IDebugProvider
{
    /// <summary>
    /// Serves both as the adapter id handed to DebugLaunch and as the configuration's "type", so
    /// the two always match.
    /// </summary>
    public const string AdapterId = "pwa-node";

    private readonly JsDebug jsDebug;
    private readonly NodeVersions versions;
    private readonly NodeBuildProvider build;

    public NodeDebugProvider(JsDebug jsDebug, NodeVersions versions, NodeBuildProvider build)
    {
        this.jsDebug = jsDebug;
        this.versions = versions;
        this.build = build;
    }

    public string Id => "node";
    public string DisplayName => "Node.js";

    /// <summary>
    /// Delegating to the build provider makes Debug claim exactly the files and packages that Build
    /// and Run claim.
    /// </summary>
    public int GetAffinity(BuildContext context) => build.GetAffinity(context);

    public async Task<DebugLaunch?> PrepareAsync(BuildContext context, IOutputPane output, CancellationToken cancellationToken)
    {
        NodePackage? package = NodeBuildProvider.FindPackage(context);

        // A web app with a dev server would be debugged in the browser, which isn't supported.
        if (package?.DevServerScript is { } devScript)
        {
            output.WriteLine($"Debugging a web app in the browser isn't supported yet. Run (Ctrl+F5) starts its dev server ({devScript} script).");
            return null;
        }

        JsonObject? configuration;
        string? name;

        // An open script is debugged only when the startup project isn't a package.json. Its
        // working directory falls back from the run setting to the package directory, then to the
        // script's own folder.
        if (!NodeBuildProvider.IsPackageJson(context.StartupProject)
            && context.ActiveFile is { } active && NodeBuildProvider.HasExtension(active, NodeBuildProvider.ScriptExtensions))
        {
            name = Path.GetFileName(active);
            configuration = Launch(name, context.Run.WorkingDirectory ?? package?.Directory ?? Path.GetDirectoryName(active)!, context.Run.Environment);
            configuration["program"] = active;
            configuration["args"] = Array(context.Run.ArgumentList);
        }
        else if (package is null)
        {
            output.WriteLine("Nothing to debug: open a JavaScript or TypeScript file, or a folder with a package.json.");
            return null;
        }
        else if (package.Scripts.Any(s => s.Key == "start"))
        {
            // The package manager runs the script; js-debug attaches to the node processes it starts.
            string manager = NodePackage.PackageManagerFor(package, context.WorkspaceRoot);
            string? runner = NodeTools.Find(manager, versions.Current);
            if (runner is null)
            {
                output.WriteLine($"{manager} wasn't found. {NodeTools.InstallHint(manager)}");
                return null;
            }

            // A package named "web" gives the launch name "web (start)". A nameless package uses
            // its folder name instead.
            name = (package.Name ?? Path.GetFileName(package.Directory)) + " (start)";
            configuration = Launch(name, context.Run.WorkingDirectory ?? package.Directory, context.Run.Environment);
            // Replacing runtimeExecutable makes js-debug start the package manager instead of
            // node. autoAttachChildProcesses, set in Launch, lets it attach to the node processes
            // the script spawns.
            configuration["runtimeExecutable"] = runner;
            configuration["runtimeArgs"] = Array(NodeTools.RunScriptArguments(manager, "start", context.Run.ArgumentList));
        }
        else if (package.Main is { } main)
        {
            name = package.Name ?? main;
            configuration = Launch(name, context.Run.WorkingDirectory ?? package.Directory, context.Run.Environment);
            configuration["program"] = Path.Combine(package.Directory, main);
            configuration["args"] = Array(context.Run.ArgumentList);
        }
        else
        {
            output.WriteLine($"Nothing to debug: {package.Name ?? Path.GetFileName(package.Directory)} has no start script and no main. Open a script to debug it.");
            return null;
        }

        return await LaunchAsync(name, configuration, output, cancellationToken);
    }

    public async Task<DebugLaunch?> PrepareTestAsync(NodeTestProvider.TestPackage package, string root,
        TestCase test, BuildContext context, IOutputPane output, CancellationToken cancellationToken)
    {
        // vitest and jest take the test file relative to the package. For example, directory /p
        // and file /p/src/a.test.ts give src/a.test.ts.
        string relative = Path.GetRelativePath(package.Directory, test.File);

        // Node's internals and installed packages, the test runner among them, are skipped.
        JsonObject configuration = Launch(test.Name, package.Directory, context.Run.Environment);
        // Overwrites the skipFiles list that Launch set, adding installed packages to Node's
        // internals.
        configuration["skipFiles"] = new JsonArray("<node_internals>/**", "**/node_modules/**");
        switch (package.Framework)
        {
            case NodeTestFramework.Node:
                // node's own runner: the test file itself, the selected test by name.
                configuration["program"] = test.File;
                configuration["runtimeArgs"] = new JsonArray("--test", "--test-name-pattern=" + NodeTestProvider.NamePattern([test.Name]));
                break;

            // If vitest (or jest, below) isn't found under node_modules, the when guard fails and
            // control falls to the default case, which reports the framework as not installed.
            case NodeTestFramework.Vitest when FindModule(package.Directory, root, "vitest", "vitest.mjs") is { } vitest:
                configuration["program"] = vitest;
                configuration["args"] = new JsonArray("run", relative, "-t", NodeTestProvider.FullNamePattern([test]), "--no-file-parallelism");
                break;

            case NodeTestFramework.Jest when FindModule(package.Directory, root, "jest", Path.Combine("bin", "jest.js")) is { } jest:
                configuration["program"] = jest;
                // --runInBand keeps the tests in jest's own process instead of worker processes.
                // --watchAll=false makes jest exit after one run.
                configuration["args"] = new JsonArray("--runInBand", "--watchAll=false", relative, "-t", NodeTestProvider.FullNamePattern([test]));
                break;

            case NodeTestFramework.Angular:
                output.WriteLine("Debug Test isn't available for Angular tests yet; Run runs them.");
                return null;

            default:
                output.WriteLine($"{package.Framework} isn't installed in {package.Name}: install its dependencies (Tools › Node.js › Install Dependencies), then debug the test again.");
                return null;
        }

        return await LaunchAsync(test.Name, configuration, output, cancellationToken);
    }

    private async Task<DebugLaunch?> LaunchAsync(string name, JsonObject configuration,
        IOutputPane output, CancellationToken cancellationToken)
    {
        // A null path ends the launch with no further output here.
        string? path = await jsDebug.FindOrInstallAsync(output, cancellationToken);
        if (path is null)
        {
            return null;
        }

        // js-debug's DAP server takes the port and host to listen on; the IDE fills in {port}.
        return new DebugLaunch(DebugAdapter.Server(versions.Command, [path, "{port}", "127.0.0.1"], null, NodeTools.Environment(versions.Current)), AdapterId, configuration)
        {
            Name = name,
        };
    }

    /// <summary>A js-debug launch configuration with the same Node.js environment the build uses.</summary>
    private JsonObject Launch(string name, string directory, IReadOnlyDictionary<string, string>? environment)
    {
        // Copies the merged environment entry by entry into a JsonObject, because the
        // configuration's env must be JSON.
        JsonObject variables = new();
        foreach (var (key, value) in NodeTools.Environment(versions.Current, environment))
        {
            variables[key] = value;
        }

        // This base configuration is shared by every launch. Callers add program, args,
        // runtimeArgs or a different runtimeExecutable on top of it.
        return new JsonObject
        {
            ["type"] = AdapterId,
            ["request"] = "launch",
            ["name"] = name,
            ["cwd"] = directory,
            ["runtimeExecutable"] = versions.Command,
            ["env"] = variables,
            ["console"] = "internalConsole",
            ["outputCapture"] = "std",
            ["skipFiles"] = new JsonArray("<node_internals>/**"),
            ["autoAttachChildProcesses"] = true,
        };
    }

    /// <summary>
    /// Walks upward from directory, checking node_modules/package/file at each level, and stops
    /// after the level equal to root. The comparison ignores case and a trailing separator. From
    /// /w/packages/a with root /w, it checks /w/packages/a, then /w/packages, then /w. If root
    /// isn't an ancestor, the walk goes all the way to the filesystem root.
    /// </summary>
    private static string? FindModule(string directory, string root, string package, string file)
    {
        for (string? candidate = directory; candidate is not null; candidate = Path.GetDirectoryName(candidate))
        {
            string module = Path.Combine(candidate, "node_modules", package, file);
            if (File.Exists(module))
            {
                return module;
            }

            if (string.Equals(candidate.TrimEnd(Path.DirectorySeparatorChar), root.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            {
                break;
            }
        }

        return null;
    }

    /// <summary>
    /// Wraps each string as a JsonValue so the argument lists can be stored in the configuration.
    /// </summary>
    private static JsonArray Array(IEnumerable<string> items) => [.. items.Select(i => JsonValue.Create(i))];
}
