/*
 * Activate registers everything the plugin adds: the Python and TOML languages, the options page,
 * build, debug and test providers, a project system, templates, the language server and two
 * commands. A single PythonEnvironments instance is passed to the build, debug, test and template
 * code, the language server settings and the interpreter commands, so all of them resolve the same
 * interpreter.
 */
using TordaTia.Sdk;

namespace TordaTia.Plugin.Python;

/// <summary>Adds Python and TOML to the editor: options, running, debugging, tests, templates and the language server.</summary>
public sealed class PythonPlugin : IPlugin
{
    public void Activate(IPluginContext context)
    {
        context.Languages.Register(new LanguageDefinition(
            "python", "Python", [".py", ".pyw"])
        {
            TextMateScope = "source.python",
            LineComment = "#",
            FoldsByIndentation = true,
        });

        // "Pipfile" sits in the extension list so that file is highlighted as TOML. The grammar is
        // read from an embedded resource only when the delegate is called.
        context.Languages.Register(new LanguageDefinition(
            "toml", "TOML", [".toml", "Pipfile"])
        {
            TextMateScope = "source.toml",
            TextMateGrammar = () => typeof(PythonPlugin).Assembly
                .GetManifestResourceStream("TordaTia.Plugin.Python.toml.tmLanguage.json"),
            LineComment = "#",
        });

        // These option keys are read elsewhere by name: "interpreter" by
        // PythonEnvironments.Configured, "unbuffered" when running a script, and the language
        // server keys by the launch delegate below, so renaming one here means renaming its reader
        // too.
        context.Settings.RegisterPage(new OptionsPage("Python",
            new StringOption("interpreter", "Interpreter", "")
            {
                Browse = PathKind.File,
                Placeholder = PythonEnvironments.DefaultCommand,
                Description = "For folders without a virtual environment or a picked interpreter "
                    + "(Tools › Python › Select Interpreter). Leave empty to use "
                    + "TORDATIA_PYTHON, or the Python on your PATH."
            },
            new BoolOption("unbuffered", "Unbuffered output (-u)", true)
            {
                Description = "Shows program output in the Run pane as soon as it is printed."
            },
            new BoolOption("languageServer", "Enable Python IntelliSense (basedpyright or Pyright)", true)
            {
                Description = "Errors as you type, completion, hover information and Go to Definition."
            },
            new BoolOption("workspaceDiagnostics", "Report problems in files that aren't open", true)
            {
                Description = "The language server checks every Python file in the folder and lists "
                    + "the problems in the Error List."
            },
            new StringOption("languageServerPath", "Python language server", "")
            {
                Browse = PathKind.File,
                Placeholder = $"{PythonLanguageServer.BasedPyright} or {PythonLanguageServer.Pyright}",
                Description = $"Leave empty to use '{PythonLanguageServer.BasedPyright}' from your PATH "
                    + $"(it adds quick fixes such as auto-import), else '{PythonLanguageServer.Pyright}'. "
                    + $"Install it with: {PythonLanguageServer.Install}"
            }));

        var settings = context.Settings;
        var environments = new PythonEnvironments(settings, context.Workspace);

        context.BuildProviders.Register(new PythonBuildProvider(settings, environments));

        // The same debug provider is handed to the pytest provider as well as being registered.
        var debugging = new PythonDebugProvider(context.Shell, environments);
        context.DebugProviders.Register(debugging);
        context.TestProviders.Register(new PytestProvider(context.Shell, environments, debugging));
        context.ProjectSystems.Register(new PythonProjectSystem());
        foreach (var template in PythonTemplates.All(environments))
        {
            context.ProjectTemplates.Register(template);
        }

        // The delegate reads the settings and the current interpreter each time it runs, so a
        // changed option applies at the next start; it returns null when IntelliSense is turned
        // off.
        context.LanguageServers.Register(new LanguageServerDefinition(
                "pyright", "Python language server", ["python"],
                () => settings.GetBool("languageServer")
                    ? new LanguageServerLaunch(
                        PythonLanguageServer.Command(settings.GetString("languageServerPath"), PythonLanguageServer.IsOnPath),
                        ["--stdio"])
                    {
                        Settings = PythonLanguageServer.Settings(
                            settings.GetBool("workspaceDiagnostics"), environments.Current),
                    }
                    : null)
            {
                // Files whose presence in a folder makes it a workspace for this server; "*.py"
                // matches any Python file.
                WorkspaceMarkers = ["pyproject.toml", "setup.py", "setup.cfg", "requirements.txt", "pyrightconfig.json", "*.py"],
                InstallHint = $"Install it with:  {PythonLanguageServer.Install}\n"
                    + "then use Tools › Restart Language Servers (or set its path in Tools › Options › Python).",
            });

        var interpreter = new InterpreterCommands(context, environments);
        // Both commands are enabled only while a workspace root is open, since environments are
        // looked for under that root.
        context.Commands.Register(new CommandDefinition("python.selectInterpreter", "Select _Interpreter…",
            interpreter.SelectAsync) { Menu = "Tools/Python", Order = 0, CanExecute = () => context.Workspace.RootPath is not null });
        context.Commands.Register(new CommandDefinition("python.createEnvironment", "_Create Virtual Environment",
            interpreter.CreateEnvironmentAsync) { Menu = "Tools/Python", Order = 10, CanExecute = () => context.Workspace.RootPath is not null });
        // The status is refreshed whenever the root changes, and once now for the root already
        // open at activation.
        context.Workspace.RootChanged += (_, _) => interpreter.UpdateStatus();
        interpreter.UpdateStatus();
    }
}
