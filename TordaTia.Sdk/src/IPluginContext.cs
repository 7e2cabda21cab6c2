namespace TordaTia.Sdk;

/// <summary>The plugin's whole world: its identity, and the registries through which it extends the IDE.</summary>
public interface IPluginContext
{
    PluginManifest Manifest { get; }

    /// <summary>
    /// True for any context that doesn't override it.
    /// </summary>
    bool IsStudio => true;

    /// Absolute path of the installed plugin directory (.../plugins/{id}). Use it to locate bundled
    /// assets, vendored bins, and offline data — read-only by contract.
    string PluginDirectory { get; }

    /// This plugin's data directory: .../TordaTia/Studio/plugin-data/{id}.
    /// The one place a plugin may write, its settings file included.
    string DataDirectory => Path.Combine(
        [Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TordaTia", "Studio", "plugin-data", Manifest.Id]);

    IShell Shell { get; }

    IPluginSettings Settings { get; }

    ICommandRegistry Commands { get; }

    ILanguageRegistry Languages { get; }

    IToolWindowRegistry ToolWindows { get; }

    IBuildProviderRegistry BuildProviders { get; }

    IDebugProviderRegistry DebugProviders { get; }

    ITestProviderRegistry TestProviders { get; }

    ILanguageServerRegistry LanguageServers { get; }

    ICompletionProviderRegistry CompletionProviders { get; }

    IProjectSystemRegistry ProjectSystems { get; }

    IProjectTemplateRegistry ProjectTemplates { get; }

    /// <summary>
    /// Default members keep existing context implementations compiling. A context that doesn't
    /// override Devices hands out a registry that ignores registration and never has a target.
    /// </summary>
    IUiFrameworkRegistry UiFrameworks => NoUiFrameworks.Instance;

    IDeviceRegistry Devices => NoDevices.Instance;

    IAgentRegistry Agents => NoAgents.Instance;

    IOutputService Output { get; }

    IWorkspace Workspace { get; }

    IDocumentService Documents { get; }
}
