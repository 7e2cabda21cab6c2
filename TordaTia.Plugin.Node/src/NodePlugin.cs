/*
 * Activates the Node.js support. It registers four JavaScript and TypeScript language definitions
 * and a settings page. It then builds one NodeVersions from the settings and workspace, and every
 * later registration receives that same object: scripts, build, debug, tests, templates and both
 * language servers. The build provider is passed into the debug provider, and the debug provider
 * into the test provider, so they must be created in that order. The version commands object is
 * kept in a field so Deactivate can dispose it, and the workspace's root and file events keep its
 * status current.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TordaTia.Sdk;
namespace TordaTia.Plugin.Node;
public sealed class NodePlugin : IPlugin
{
    /// <summary>
    /// Shared by all four language definitions; each entry is an opening character followed by its
    /// closing one.
    /// </summary>
    private static readonly string[] TemplatePairs = ["()", "[]", "{}", "\"\"", "''", "``"];
    /// <summary>
    /// The language ids both language servers attach to; they match the ids registered at the top
    /// of Activate.
    /// </summary>
    private static readonly string[] LanguageIds = ["javascript", "javascriptreact", "typescript", "typescriptreact"];

    /// <summary>
    /// Stays null until Activate reaches the command setup, which is why Deactivate calls Dispose
    /// through a null-conditional.
    /// </summary>
    private NodeVersionCommands? _versionCommands;

    public void Activate(IPluginContext context)
    {
        context.Languages.Register(new LanguageDefinition("javascript", "JavaScript", [".js", ".mjs", ".cjs"])
        {
            TextMateScope = "source.js",
            LineComment = "//",
            AutoClosingPairs = TemplatePairs,
        });
        context.Languages.Register(new LanguageDefinition("javascriptreact", "JavaScript React", [".jsx"])
        {
            TextMateScope = "source.js.jsx",
            LineComment = "//",
            AutoClosingPairs = TemplatePairs,
        });
        context.Languages.Register(new LanguageDefinition("typescript", "TypeScript", [".ts", ".mts", ".cts"])
        {
            TextMateScope = "source.ts",
            LineComment = "//",
            AutoClosingPairs = TemplatePairs,
        });
        context.Languages.Register(new LanguageDefinition("typescriptreact", "TypeScript React", [".tsx"])
        {
            TextMateScope = "source.tsx",
            LineComment = "//",
            AutoClosingPairs = TemplatePairs,
        });

        // Settings, and the Node versions the project resolves to.
        IPluginSettings settings = context.Settings;
        // The keys given here ("languageServer", "languageServerPath", "eslint", "eslintPath") are
        // the names read back below through GetBool and GetString. Renaming one here without
        // changing its read would make that lookup miss.
        settings.RegisterPage(new OptionsPage("Node.js",
            new StringOption("nodePath", "Node.js", "") {
                Description = "For folders without a .nvmrc or .node-version, or a version picked for them (Tools › Node.js › Select Node Version). Leave empty to use the node on your PATH.",
                Browse = PathKind.File,
                Placeholder = "node",
            },
            new BoolOption("languageServer", "Enable JavaScript and TypeScript IntelliSense", true) {
                Description = "Errors as you type, completion, hover information, Go to Definition and refactorings.",
            },
            new StringOption("languageServerPath", "TypeScript language server", "") {
                Description = "Leave empty to use the project's own TypeScript: its built-in server from version 7 (tsc --lsp), else typescript-language-server, else a TypeScript 7 tsc on your PATH. Install with: npm install --global typescript   (TypeScript 7 and later have the language server built in)",
                Browse = PathKind.File,
                Placeholder = "The project's TypeScript",
            },
            new BoolOption("eslint", "Show ESLint problems", true) {
                Description = "In folders with ESLint installed and configured: its problems as you type, with quick fixes (Ctrl+.). Needs ESLint's language server: npm install --global vscode-langservers-extracted",
            },
            new StringOption("eslintPath", "ESLint language server", "") {
                Description = "Leave empty to use 'vscode-eslint-language-server' from your PATH.",
                Browse = PathKind.File,
                Placeholder = "vscode-eslint-language-server",
            },
            new StringOption("debuggerPath", "JavaScript debugger (js-debug)", "") {
                Description = "js-debug's dapDebugServer.js, or the folder it's in. Leave empty to use js-debug 1.140.0, which TordaTia Studio offers to download the first time you debug.",
                Browse = PathKind.File,
                Placeholder = "TordaTia Studio's own copy",
            }));
        // Created once and handed to every provider below, so they all resolve the project's Node
        // the same way.
        NodeVersions versions = new(settings, context.Workspace);

        // npm scripts, for Build and for Run: the project tree's Scripts folder runs one by name, and a
        // package.json folder can install its dependencies from Solution Explorer.
        NodeScripts scripts = new(context, versions);
        context.ProjectSystems.Register(new NodeProjectSystem(scripts));
        // Kept in a local because the debug provider takes it as well as the build registry.
        NodeBuildProvider build = new(versions);
        context.BuildProviders.Register(build);

        // Debugging runs under js-debug, with the project's Node versions and its build.
        JsDebug debugger = new(context);
        // Kept in a local because Test Explorer's provider receives it too.
        NodeDebugProvider debug = new(debugger, versions, build);
        context.DebugProviders.Register(debug);

        // Test Explorer.
        context.TestProviders.Register(new NodeTestProvider(versions, debug));

        // The New Project wizard's templates.
        foreach (ProjectTemplate template in NodeTemplates.All(versions))
            context.ProjectTemplates.Register(template);

        // IntelliSense from TypeScript's language server, and ESLint's problems from ESLint's own language
        // server where the folder has a setup for it; each only while its option is on, and each run with the
        // project's Node first on its PATH.
        context.LanguageServers.Register(new LanguageServerDefinition("typescript", "TypeScript language server",
            LanguageIds, root => settings.GetBool("languageServer") ? WithNode(TypeScriptServer.Launch(root, settings.GetString("languageServerPath")), versions.Current) : null)
        {
            InstallHint = "Install it with:  npm install --global typescript   (TypeScript 7 and later have the language server built in)\n(or, for projects on TypeScript 6 and earlier: npm install --global typescript-language-server)\nthen use Tools › Restart Language Servers (or set its path in Tools › Options › Node.js).",
        });
        // The ESLint server starts only when its option is on and FindSetup returns a setup for
        // the root; otherwise the factory returns null and nothing is launched. The && checks the
        // option first, so FindSetup isn't called while ESLint is off. Both factories read
        // versions.Current when a server is launched, not at registration, so a newly chosen
        // version applies the next time the server starts.
        context.LanguageServers.Register(new LanguageServerDefinition("eslint", "ESLint", LanguageIds,
            root => settings.GetBool("eslint") && EslintServer.FindSetup(root) is { } setup
                ? WithNode(EslintServer.Launch(root, settings.GetString("eslintPath"), setup), versions.Current)
                : null)
        {
            InstallHint = "Install it with:  npm install --global vscode-langservers-extracted\nthen use Tools › Restart Language Servers (or set its path in Tools › Options › Node.js).",
        });

        // The Node version commands, and running a script.
        NodeVersionCommands commands = new(context, versions);
        _versionCommands = commands;
        // Enabled only with a workspace root open; the handler itself does no check of its own.
        context.Commands.Register(new CommandDefinition("node.selectVersion", "Select Node _Version…", () => commands.SelectAsync())
        {
            Menu = "Tools/Node.js",
            Order = 0,
            CanExecute = () => context.Workspace.RootPath != null,
        });
        // Enabled only when the root holds a package.json, checked with File.Exists each time
        // CanExecute is asked.
        context.Commands.Register(new CommandDefinition("node.runScript", "Run _Script…", () => scripts.ChooseAndRunAsync())
        {
            Menu = "Tools/Node.js",
            Order = 10,
            CanExecute = () => context.Workspace.RootPath is { } root && File.Exists(Path.Combine(root, "package.json")),
            Icon = "run-without-debugging",
        });

        // Installing the dependencies of the workspace's package.json.
        context.Commands.Register(new CommandDefinition("node.install", "_Install Dependencies", () => scripts.InstallAsync(Path.Combine(context.Workspace.RootPath!, "package.json")))
        {
            // The Order values 0, 10 and 20 put Select Version, Run Script and Install in that
            // order under the menu. The ! on RootPath in the handler relies on this CanExecute,
            // which only allows the command when there is a root.
            Menu = "Tools/Node.js",
            Order = 20,
            CanExecute = () => context.Workspace.RootPath is { } root && File.Exists(Path.Combine(root, "package.json")),
        });

        // The status follows the workspace's root and its files.
        context.Workspace.RootChanged += (_, _) => { commands.Watch(); commands.UpdateStatus(); };
        // A root change above runs Watch before UpdateStatus, so the watch moves to the new root
        // first; a file change only refreshes the status.
        context.Workspace.FilesChanged += (_, _) => commands.UpdateStatus();
        // Run once at activation so a workspace that is already open gets its watch and status
        // before any event fires.
        commands.Watch();
        commands.UpdateStatus();
    }

    public void Deactivate()
    {
        _versionCommands?.Dispose();
    }

    /// <summary>Puts a project's Node.js first on a language server's PATH, so the server runs on the Node
    /// the project uses. Does nothing with no project node, or one whose path has no directory.</summary>
    private static LanguageServerLaunch WithNode(LanguageServerLaunch launch, NodeInstall? node)
    {
        // Example: with node at /opt/node/bin/node and the process PATH /usr/bin, the launch gets
        // PATH "/opt/node/bin:/usr/bin" on Unix. The existing environment entries are copied into
        // a new dictionary and only PATH is set, and `with` returns a new record, so the incoming
        // launch is left as it was. PATH is built from this process's own variable, not from any
        // PATH already in launch.Environment. A bare path such as "node" has an empty directory,
        // so the launch is returned unchanged.
        if (node != null && Path.GetDirectoryName(node.Path) is { Length: > 0 } directory)
            return launch with {
                Environment = new Dictionary<string, string>(launch.Environment ?? new Dictionary<string, string>())
                {
                    ["PATH"] = directory + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"),
                },
            };
        return launch;
    }
}
