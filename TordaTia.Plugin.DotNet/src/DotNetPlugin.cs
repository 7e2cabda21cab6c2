/*
 * Activate connects the .NET support to the host. It registers three languages; build, debug and
 * test providers for desktop, Linux, Android and iOS; the project system and UI designers; a
 * ".NET" options page; and two language servers. It also adds restore and test commands, project
 * templates, and new- and open-solution commands. A single DotNetBuildProvider and a single
 * NetCoreDbg are created once and shared by several providers. Both language-server factories, and
 * every CanExecute check, read settings or workspace state only when the host calls them, so later
 * setting changes are picked up without activating again.
 */
using Avalonia.Controls;
using TordaTia.Sdk;

namespace TordaTia.Plugin.DotNet;

/// <summary>.NET plugin: C# and Visual Basic IntelliSense (Roslyn).</summary>
public sealed class DotNetPlugin : IPlugin
{
    /// <summary>
    /// The server started when the languageServerPath setting is blank; it is also the placeholder
    /// for that setting.
    /// </summary>
    private const string RoslynCommand = "roslyn-language-server";
    /// <summary>
    /// Shown to the user in the option's description and in the server's InstallHint.
    /// </summary>
    private const string RoslynInstall = "dotnet tool install --global roslyn-language-server --prerelease";

    public void Activate(IPluginContext context)
    {
        // The "csharp" and "vb" ids registered here are the ids the two language servers below
        // claim.
        context.Languages.Register(new LanguageDefinition("csharp", "C#", [".cs", ".csx"]) { TextMateScope = "source.cs", LineComment = "//" });
        context.Languages.Register(new LanguageDefinition("vb", "Visual Basic", [".vb"]) { TextMateScope = "source.asp.vb.net", LineComment = "'", AutoClosingPairs = ["()", "[]", "{}", "\"\""] });
        context.Languages.Register(new LanguageDefinition("msbuild", "MSBuild / XML", [".csproj", ".vbproj", ".fsproj", ".props", ".targets", ".slnx", ".xml", ".xaml", ".axaml", ".config", ".nuspec", ".resx"]) { TextMateScope = "text.xml" });

        var dotNetBuild = new DotNetBuildProvider();
        context.BuildProviders.Register(dotNetBuild);
        // One debugger wrapper, reused by the .NET debug provider, the Linux provider and the
        // VsTest provider.
        var dbg = new NetCoreDbg(context);
        context.DebugProviders.Register(new DotNetDebugProvider(dbg));
        // Gets the same build provider and debugger, and is registered both as a build provider
        // and as a debug provider.
        var linuxDotNet = new LinuxDotNetProvider(context, dotNetBuild, dbg);
        context.BuildProviders.Register(linuxDotNet);
        context.DebugProviders.Register(linuxDotNet);
        // Android projects: build, run and debug
        var android = new DotNetAndroidProvider(context);
        context.BuildProviders.Register(android);
        context.DebugProviders.Register(android);
        var signing = new DotNetAndroidSigning(context);
        // Signing state is refreshed when the workspace root changes and when files change, so the
        // publish command's CanExecute count stays current.
        context.Workspace.RootChanged += (_, _) => signing.Refresh();
        context.Workspace.FilesChanged += (_, _) => signing.Refresh();
        // Enabled only while signing.Apps() lists at least one app.
        context.Commands.Register(new CommandDefinition(
            "dotnet.android.publishSigned", "Publish Signed Android _App…", signing.PublishAsync)
        { Menu = "Build", Group = "android", Order = 420, CanExecute = () => signing.Apps().Count > 0 });
        // iOS projects: build, run and debug; publish on a Mac
        var ios = new DotNetIosProvider(context);
        context.BuildProviders.Register(ios);
        context.DebugProviders.Register(ios);
        var iosSigning = new DotNetIosSigning(context);
        context.Workspace.RootChanged += (_, _) => iosSigning.Refresh();
        context.Workspace.FilesChanged += (_, _) => iosSigning.Refresh();
        // Uses the "android" group with Order 430, so it comes right after the Android publish
        // command (420); it also needs the host to be macOS.
        context.Commands.Register(new CommandDefinition(
            "dotnet.ios.publish", "Publish _iOS App (.ipa)…", iosSigning.PublishAsync)
        { Menu = "Build", Group = "android", Order = 430, CanExecute = () => OperatingSystem.IsMacOS() && iosSigning.Apps().Count > 0 });
        // Tests use the shared debugger created above.
        context.TestProviders.Register(new VsTestProvider(dbg));
        context.ProjectSystems.Register(new DotNetProjectSystem(context));
        // One design host, built from the plugin directory, is shared by the WinForms and WPF
        // designers; the Avalonia designer doesn't take it.
        var designHost = new DesignHost(context.PluginDirectory);
        context.UiFrameworks.Register(new WinFormsDesign(designHost));
        context.UiFrameworks.Register(new WpfDesign(designHost));
        context.UiFrameworks.Register(new AvaloniaDesign());

        // The lambdas below capture this settings object and read its values each time they run,
        // not now.
        var settings = context.Settings;
        settings.RegisterPage(new OptionsPage(
                        ".NET",
                        new BoolOption("languageServer", "Enable C# and Visual Basic IntelliSense (Roslyn)", true) { Description = "Errors as you type, completion, hover information and Go to Definition." },
                        new BoolOption("workspaceDiagnostics", "Report errors in files that aren't open", true) { Description = "Lists compiler errors from the whole solution in the Error List. Analyzer warnings are still reported for open files only." },
            new StringOption("languageServerPath", "Roslyn language server", "")
            { Browse = PathKind.File, Placeholder = RoslynCommand, Description = "Leave empty to use 'roslyn-language-server' from your PATH. Install it with: " + RoslynInstall },
            new StringOption("debuggerPath", "Debugger (netcoredbg)", "") { Browse = PathKind.File, Placeholder = "TordaTia Studio's own copy", Description = "Leave empty to use netcoredbg 3.2.0-1092, which TordaTia Studio offers to download the first time you debug." }));

        // with the dedicated VB language server, VB files are served by it alone; Roslyn keeps C#
        context.LanguageServers.Register(new LanguageServerDefinition(
            "roslyn", "C# language server",
            ["csharp"],
            root => settings.GetBool("languageServer") && !DotNetProjectSystem.HasOnlyOtherProjects(root)
                ? new(settings.GetString("languageServerPath").Trim() is { Length: > 0 } p ? p : RoslynCommand,
                    ["--stdio", "--autoLoadProjects", "--telemetryLevel", "off", "--logLevel", "Warning"])
                {
                    // Built only when IntelliSense is enabled and the root isn't one holding only
                    // other project kinds; otherwise the factory returns null. A trimmed non-empty
                    // path setting is used as the command, so "  /opt/rls  " becomes "/opt/rls"
                    // and a blank value falls back to RoslynCommand. The compiler diagnostics
                    // scope is "fullSolution" when workspaceDiagnostics is on and "openFiles" when
                    // it is off.
                    Settings = new Dictionary<string, object>
                    {
                        ["csharp|background_analysis.dotnet_compiler_diagnostics_scope"] =
                            settings.GetBool("workspaceDiagnostics") ? "fullSolution" : "openFiles",
                        // inlay hints for parameters and types
                        ["csharp|inlay_hints.dotnet_enable_inlay_hints_for_parameters"] = true,
                        ["csharp|inlay_hints.dotnet_enable_inlay_hints_for_literal_parameters"] = true,
                        ["csharp|inlay_hints.dotnet_enable_inlay_hints_for_object_creation_parameters"] = true,
                        ["csharp|inlay_hints.dotnet_suppress_inlay_hints_for_parameters_that_match_argument_name"] = true,
                        ["csharp|inlay_hints.dotnet_suppress_inlay_hints_for_parameters_that_match_method_intent"] = true,
                        ["csharp|inlay_hints.dotnet_suppress_inlay_hints_for_parameters_that_differ_only_by_suffix"] = true,
                        ["csharp|inlay_hints.csharp_enable_inlay_hints_for_types"] = true,
                        ["csharp|inlay_hints.csharp_enable_inlay_hints_for_implicit_variable_types"] = true
                    }
                }
                : null)
        {
            // These are the files that mark a folder as a workspace for Roslyn.
            WorkspaceMarkers = ["*.sln", "*.slnx", "*.csproj"],
            InstallHint = "Install it with:  " + RoslynInstall + "\nthen use Tools › Restart Language Servers (or set its path in Tools › Options › .NET)."
        });

        // The VB server is the bundled vb-server DLL, run through "dotnet". It checks only the
        // languageServer flag, and ignores languageServerPath and the other-projects test.
        context.LanguageServers.Register(new LanguageServerDefinition(
            "tordatia-vb", "Visual Basic language server",
            ["vb"],
            root => settings.GetBool("languageServer")
                ? new("dotnet", [Path.Combine(context.PluginDirectory, "vb-server", "TordaTia.VbLanguageServer.dll")])
                : null)
        {
            // Only .vbproj files mark a VB workspace.
            WorkspaceMarkers = ["*.vbproj"],
            // so the editor can show VB's metadata-as-source ("Go to Definition" on a library class)
            ContentRequests = new Dictionary<string, string> { ["vbmeta"] = "tordatia/metadataSource" },
            InstallHint = "It comes with TordaTia Studio and needs the .NET SDK (https://dot.net)."
        });

        // Enabled only when a workspace root is open, which is also the working directory
        // RunCliAsync uses.
        context.Commands.Register(new CommandDefinition(
            "dotnet.restore", "_Restore Packages", () => RunCliAsync(context, "restore"))
        { Menu = "Tools/.NET", Order = 0, CanExecute = () => context.Workspace.RootPath is not null, Icon = "refresh" });
        context.Commands.Register(new CommandDefinition(
            "dotnet.test", "Run _Tests", () => RunCliAsync(context, "test"))
        { Menu = "Tools/.NET", Order = 10, CanExecute = () => context.Workspace.RootPath is not null, Icon = "test" });

        // Templates from both sources are registered alike.
        foreach (var template in DotNetTemplates.All().Concat(MobileTemplates.All(context)))
            context.ProjectTemplates.Register(template);

        // Opens the shell's new-project flow with the template id "dotnet.blankSolution".
        context.Commands.Register(new CommandDefinition(
            "dotnet.newSolution", "New _Solution…", () => context.Shell.NewProjectAsync("dotnet.blankSolution"))
        { Menu = "File", Group = "open", Order = 6, Icon = "new-solution", ToolbarMenu = "New" });
        context.Commands.Register(new CommandDefinition(
            "dotnet.openSolution", "Open _Solution…", async () =>
            {
                // Only the first picked file is used; if nothing is picked or it has no local
                // path, nothing is opened.
                var picked = await context.Shell.Ui.Files.OpenFilesAsync(new RiverBirch.OpenFileOptions("Open Solution")
                {
                    Kinds = [new RiverBirch.FileKind("Solution Files", ["*.sln", "*.slnx"], null, null)]
                });
                if (picked.FirstOrDefault()?.LocalPath is { } solution)
                    context.Shell.OpenSolution(solution);
            })
        { Menu = "File", Group = "open", Order = 15, Icon = "solution", ToolbarMenu = "Open" });
    }

    /// <summary>
    /// Clears and shows the ".NET" output pane, runs "dotnet &lt;verb&gt;" in the workspace root
    /// with output sent to that pane, and reports the result in the status bar. For example,
    /// "restore" exiting with code 1 gives "dotnet restore failed"; only exit code 0 counts as
    /// success.
    /// </summary>
    private static async Task RunCliAsync(IPluginContext context, string verb)
    {
        var output = context.Output.GetPane(".NET");
        output.Clear();
        output.Activate();
        context.Shell.SetStatus($"dotnet {verb}…");
        var code = await ProcessRunner.RunAsync("dotnet", [verb], context.Workspace.RootPath, output);
        context.Shell.SetStatus($"dotnet {verb} " + (code == 0 ? "succeeded" : "failed"));
    }
}
