/*
 * Registers PowerShell support with the host when the plugin activates: the language and its
 * extensions, an options page, a language server, build, debug and test providers, project
 * templates and an install command. One EditorServices instance is shared by the language server
 * launch, the debug provider and the install command. The debug provider is built before the
 * Pester provider because that provider is given it.
 */
using TordaTia.Sdk;

namespace TordaTia.Plugin.PowerShell;

/// <summary>
/// PowerShell support: language registration, lexical highlighting, build, Run and the editor's
/// own PowerShell Editor Services for PowerShell IntelliSense.
/// </summary>
public sealed class PowerShellPlugin : IPlugin
{
    public void Activate(IPluginContext context)
    {
        // The id "powershell" is the name the language server definition below lists as the
        // language it serves.
        context.Languages.Register(new LanguageDefinition("powershell", "PowerShell", ".ps1", ".psm1", ".psd1")
        {
            TextMateScope = "source.powershell",
            LineComment = "#",
        });

        var settings = context.Settings;
        // These option keys must match the strings the providers pass to GetString, such as
        // "powershellPath" in PowerShellHost.Find; the formatting style defaults to the first
        // entry of EditorServices.FormattingStyles.
        settings.RegisterPage(new OptionsPage("PowerShell",
        [
            new StringOption("powershellPath", "PowerShell", "") { Browse = PathKind.File, Placeholder = PowerShellHost.Pwsh, Description = "Runs scripts and the language server. Leave empty to use PowerShell 7 (pwsh) from your PATH, or Windows PowerShell where there's no pwsh." },
            new BoolOption("languageServer", "Enable PowerShell IntelliSense", true) { Description = "PowerShell Editor Services: errors as you type, completion, hover, Go to Definition, references, formatting and an outline." },
            new BoolOption("scriptAnalysis", "Check scripts with PSScriptAnalyzer", true) { Description = "Warnings for aliases, unused variables, missing ShouldProcess and the rest of PSScriptAnalyzer's rules, as you type." },
            new ChoiceOption("formattingStyle", "Formatting style", EditorServices.FormattingStyles, EditorServices.FormattingStyles[0])
            {
                Description = "How Format Document lays out braces. Custom is VS Code's default: opening braces on the same line, as in OTBS, with one-line blocks kept as they are.",
            },
            new StringOption("editorServicesPath", "PowerShell Editor Services", "") { Browse = PathKind.Folder, Placeholder = EditorServices.ManagedInstallDirectory, Description = "The folder of a PowerShell Editor Services release (with PowerShellEditorServices and PSScriptAnalyzer in it). Leave empty to use TordaTia Studio's own copy: Tools › PowerShell › Install PowerShell Editor Services." },
        ]));

        // Created once so the language server, the debugger and the install command all go through
        // the same object.
        var editorServices = new EditorServices(context);
        context.LanguageServers.Register(new LanguageServerDefinition(
            "powershell",
            "PowerShell Editor Services",
            ["powershell"],
            editorServices.CreateLaunch)
        {
            WorkspaceMarkers = ["*.ps1", "*.psm1", "*.psd1"],
            InstallHint = "Install it with Tools › PowerShell › Install PowerShell Editor Services (or set its folder in Tools › Options › PowerShell). It needs PowerShell 7 (pwsh) or Windows PowerShell.",
        });

        context.BuildProviders.Register(new PowerShellBuildProvider(settings));

        var debugProvider = new PowerShellDebugProvider(settings, editorServices);
        context.DebugProviders.Register(debugProvider);
        // The Pester provider receives the same debug provider instance that was just registered,
        // not a new one.
        context.TestProviders.Register(new PesterProvider(context.Shell, settings, debugProvider));

        foreach (var template in PowerShellTemplates.All())
            context.ProjectTemplates.Register(template);

        // Order 0 under Tools/PowerShell; this is the command the hints and messages above point
        // users to.
        context.Commands.Register(new CommandDefinition(
            "powershell.installEditorServices",
            "_Install PowerShell Editor Services",
            editorServices.InstallAsync)
        {
            Menu = "Tools/PowerShell",
            Order = 0,
        });
    }
}
