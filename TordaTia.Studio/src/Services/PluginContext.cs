/*
 * Gives a plugin its view of the IDE: every registry and service it sees is a thin wrapper around
 * the host's own object that forwards each call unchanged. Each wrapper's Register first calls the
 * host registry, then fires a callback from the constructor here, which appends the matching
 * removal to one shared undo list. Event wrappers append their own unsubscriptions to that list
 * through the Undo delegate. Retract later runs the list from newest to oldest and empties it. The
 * Contributes flags record which of four kinds of shared state the plugin touched, so the host can
 * tell what its removal affects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using TordaTia.Core;
using TordaTia.Sdk;
using TordaTia.Studio.Services.Lsp;
using TordaTia.Studio.Views;
using RiverBirch;

namespace TordaTia.Studio.Services;

/// <summary>
/// A plugin's window onto the host. It hands out the IDE's real services, and records everything a
/// plugin registers through them so that it can be taken back again.
/// </summary>
/// <remarks>
/// Retraction is per plugin, not per registry: several plugins share the language, command and
/// tool-window registries, so removing "the language server" means remembering which one this plugin
/// added. Every mutating call made through here records the exact inverse, and
/// <see cref="Retract"/> replays those in reverse order.
/// </remarks>
internal sealed class PluginContext : IPluginContext
{
    /// <summary>
    /// What this plugin added to shared host state, as a set of flags.
    /// </summary>
    [System.Flags]
    public enum Contribution
    {
        None = 0,
        Languages = 1,
        LanguageServers = 2,
        ProjectSystems = 4,
        TestProviders = 8
    }

    /// <summary>
    /// Bits are only ever added, each time a language, language server, project system or test
    /// provider registers, and Retract leaves them set. For example, registering one language
    /// server and one test provider gives 2 | 8 = 10.
    /// </summary>
    public Contribution Contributes { get; private set; }

    private readonly Ide _ide;
    private readonly LoadedPlugin _plugin;
    /// <summary>
    /// Entries are appended in the order the plugin's registrations and subscriptions happen, so
    /// reversing the list undoes later work before the earlier work it may rely on.
    /// </summary>
    private readonly List<System.Action> _undo = new();

    public PluginContext(Ide ide, LoadedPlugin plugin)
    {
        _ide = ide;
        _plugin = plugin;

        // The workspace root is passed as a function rather than a value, so each call reads the
        // root at that moment instead of the root at plugin load.
        var raw = new PluginSettings(
            plugin.Manifest.Id, ide.Settings, ide.Options, () => ide.Workspace.RootPath);

        // Each wrapper receives a callback that only runs after the host accepted the
        // registration, so a registration that throws leaves no undo entry behind.
        Settings = new TrackedSettings(raw,
            registered: page => Undo(() => ide.Options.Remove(page)));
        // The shell records a status item id rather than an object; its undo hides the item by
        // setting its text to null.
        Shell = new TrackedShell(ide, statusItemShown: id
            => Undo(() => ide.SetStatusItem(id, null)));
        Commands = new TrackedCommands(ide.Commands,
            registered: id => Undo(() => ide.Commands.Unregister(id)));
        Languages = new TrackedLanguages(ide.Languages,
            registered: language =>
            {
                // The flag is set inside the callback, so a language counts only once the host
                // registry has taken it.
                Contributes |= Contribution.Languages;
                Undo(() =>
                {
                    // Removal is by Id, so whatever language is registered under that id at
                    // retract time is removed.
                    ide.Languages.Unregister(language.Id);
                    // A language this plugin brought its own grammar for must not outlive it.
                    if (language.TextMateScope is { } scope && language.TextMateGrammar is not null)
                        ide.Highlighting.Forget(scope);
                });
            });
        ToolWindows = new TrackedToolWindows(ide.Dock,
            registered: id => Undo(() => ide.Dock.Unregister(id)));
        BuildProviders = new TrackedBuildProviders(ide.BuildProviders,
            registered: provider => Undo(() => ide.BuildProviders.Unregister(provider)));
        DebugProviders = new TrackedDebugProviders(ide.DebugProviders,
            registered: provider => Undo(() => ide.DebugProviders.Unregister(provider)));
        TestProviders = new TrackedTestProviders(ide.TestProviders,
            registered: provider =>
            {
                Contributes |= Contribution.TestProviders;
                Undo(() => ide.TestProviders.Unregister(provider));
            });
        // Language servers are unregistered by Id, like languages, while providers, systems,
        // templates and frameworks are unregistered by the instance that was passed in.
        LanguageServers = new TrackedLanguageServers(ide.LanguageServers,
            registered: server =>
            {
                Contributes |= Contribution.LanguageServers;
                Undo(() => ide.LanguageServers.Unregister(server.Id));
            });
        CompletionProviders = new TrackedCompletionProviders(ide.CompletionProviders,
            registered: provider => Undo(() => ide.CompletionProviders.Unregister(provider)));
        ProjectSystems = new TrackedProjectSystems(ide.ProjectSystems,
            registered: system =>
            {
                Contributes |= Contribution.ProjectSystems;
                Undo(() => ide.ProjectSystems.Unregister(system));
            });
        ProjectTemplates = new TrackedProjectTemplates(ide.ProjectTemplates,
            registered: template => Undo(() => ide.ProjectTemplates.Unregister(template)));
        UiFrameworks = new TrackedUiFrameworks(ide.UiFrameworks,
            registered: framework => Undo(() => ide.UiFrameworks.Unregister(framework)));
        // Devices and agents get the Undo delegate as well, because they expose events whose
        // subscriptions must be recorded at the moment they are added.
        Devices = new TrackedDevices(ide.Devices,
            registered: provider => Undo(() => ide.Devices.Unregister(provider)),
            undo: Undo);
        // The manifest name is handed over as the source that every agent kind from this plugin is
        // registered under.
        Agents = new TrackedAgents(ide.Agents, plugin.Manifest.Name,
            registered: kind => Undo(() => ide.Agents.Unregister(kind)),
            undo: Undo);
        // Workspace and documents register nothing; their undo entries come only from event
        // subscriptions.
        Workspace = new TrackedWorkspace(ide.Workspace, Undo);
        Documents = new TrackedDocuments(ide.Documents, Undo);
    }

    public PluginManifest Manifest => _plugin.Manifest;
    public string PluginDirectory => _plugin.Directory;

    /// <summary>
    /// Whether the IDE hosting this plugin is Studio.
    /// </summary>
    public bool IsStudio => Product.Current.Id == Product.Studio.Id;

    /// <summary>Per-plugin scratch space, inside the Studio data directory.</summary>
    public string DataDirectory =>
        Path.Combine(_ide.Settings.DataDirectory, "plugin-data", _plugin.Manifest.Id);

    public IShell Shell { get; }
    public IPluginSettings Settings { get; }
    public ICommandRegistry Commands { get; }
    public ILanguageRegistry Languages { get; }
    public IToolWindowRegistry ToolWindows { get; }
    public IBuildProviderRegistry BuildProviders { get; }
    public IDebugProviderRegistry DebugProviders { get; }
    public ITestProviderRegistry TestProviders { get; }
    public ILanguageServerRegistry LanguageServers { get; }
    public ICompletionProviderRegistry CompletionProviders { get; }
    public IProjectSystemRegistry ProjectSystems { get; }
    public IProjectTemplateRegistry ProjectTemplates { get; }
    public IUiFrameworkRegistry UiFrameworks { get; }
    public IDeviceRegistry Devices { get; }
    public IAgentRegistry Agents { get; }
    /// <summary>
    /// Output is handed out as the host's own object with no wrapper, so nothing done through it is
    /// recorded or undone.
    /// </summary>
    public IOutputService Output => _ide.Output;
    public IWorkspace Workspace { get; }
    public IDocumentService Documents { get; }

    /// <summary>
    /// Reverses everything this plugin did, newest first. An undo that throws does not stop the
    /// others; the exceptions raised are collected and returned to the caller.
    /// </summary>
    public IReadOnlyList<Exception> Retract()
    {
        // If every undo succeeds, the returned list is empty.
        var errors = new List<Exception>();
        // Iterating by index from the end gives newest-first order; with three entries, indices 2,
        // 1, 0 run in that order.
        for (int i = _undo.Count - 1; i >= 0; i--)
        {
            try
            {
                // Each entry is tried on its own, so one failing removal does not keep later,
                // older entries from running.
                _undo[i]();
            }
            catch (Exception e)
            {
                errors.Add(e);
            }
        }
        // Clearing makes a second Retract a no-op, so no removal is replayed against registrations
        // that may since belong to someone else.
        _undo.Clear();
        return errors;
    }

    /// <summary>
    /// Appends only; nothing is run until Retract.
    /// </summary>
    private void Undo(System.Action action) => _undo.Add(action);

    /// <summary>
    /// Forwards every settings call to the plugin's PluginSettings and adds tracking only for
    /// option pages.
    /// </summary>
    private sealed class TrackedSettings : IPluginSettings
    {
        private readonly PluginSettings _inner;
        private readonly System.Action<OptionsPage> _registered;

        public TrackedSettings(PluginSettings inner, System.Action<OptionsPage> registered)
        {
            _inner = inner;
            _registered = registered;
        }

        public void RegisterPage(OptionsPage page)
        {
            // The page is recorded after the inner call returns; if registration throws, no
            // removal is queued.
            _inner.RegisterPage(page);
            _registered(page);
        }

        /// <summary>
        /// Reads and workspace values pass straight through and are not undone on retract.
        /// </summary>
        public bool GetBool(string key) => _inner.GetBool(key);
        public double GetNumber(string key) => _inner.GetNumber(key);
        public string GetString(string key) => _inner.GetString(key);
        public string GetWorkspaceValue(string key) => _inner.GetWorkspaceValue(key);
        public void SetWorkspaceValue(string key, string value) => _inner.SetWorkspaceValue(key, value);

        /// <summary>
        /// Handlers go straight onto the inner settings object and are not recorded, unlike the
        /// device, agent, workspace and document events.
        /// </summary>
        public event System.EventHandler<string> Changed
        {
            add => _inner.Changed += value;
            remove => _inner.Changed -= value;
        }
    }

    /// <summary>
    /// Forwards every shell call to the IDE; status items are the only shell state it records.
    /// </summary>
    private sealed class TrackedShell : IShell
    {
        private readonly Ide _ide;
        private readonly System.Action<string> _statusItemShown;
        // An item this plugin never removes would otherwise outlive it. Record the id the first
        // time this plugin puts one up; the undo then hides every item it ever made visible.
        private readonly HashSet<string> _statusItems = new();

        public TrackedShell(Ide ide, System.Action<string> statusItemShown)
        {
            _ide = ide;
            _statusItemShown = statusItemShown;
        }

        public Avalonia.Controls.Window MainWindow => _ide.MainWindow;
        public UiServices Ui => _ide.Ui;
        public string ProductName => _ide.ProductName;
        public void SetStatus(string text) => _ide.SetStatus(text);
        public Task<string?> ShowMessageAsync(string title, string message, params string[] buttons)
            => _ide.ShowMessageAsync(title, message, buttons);
        public Task<string?> PromptAsync(string title, string label, string initialValue = "")
            => _ide.PromptAsync(title, label, initialValue);
        public Task<int?> ChooseAsync(string placeholder, IReadOnlyList<ChoiceItem> items)
            => _ide.ChooseAsync(placeholder, items);

        /// <summary>
        /// Hiding an item (text null) records nothing, and showing the same id again records
        /// nothing new: showing "build" three times queues one undo.
        /// </summary>
        public void SetStatusItem(string id, string? text, string? tooltip = null, string? commandId = null)
        {
            // The set keeps the id even after the plugin hides the item itself, so Retract still
            // sets that id to null once.
            if (text is not null && _statusItems.Add(id))
                _statusItemShown(id);
            // The IDE is updated after recording, so the undo is queued even if this call throws.
            _ide.SetStatusItem(id, text, tooltip, commandId);
        }

        public void RunInTerminal(string title, string fileName, IReadOnlyList<string> arguments,
            string workingDirectory, IReadOnlyDictionary<string, string>? environment = null)
            => _ide.RunInTerminal(title, fileName, arguments, workingDirectory, environment);
        public Avalonia.Controls.Control CreateIcon(string icon) => MenuIcons.Create(icon);
        public IMarkdownView CreateMarkdownView() => new MarkdownView();
        public Task NewProjectAsync(string? templateId = null) => _ide.NewProjectAsync(templateId);
        public void OpenSolution(string path) => _ide.OpenSolution(path);
        public Task<bool> RunStoppableAsync(System.Func<CancellationToken, Task> run) => _ide.RunStoppableAsync(run);
        public bool IsRunning => _ide.IsRunning;
    }

    /// <summary>
    /// Commands are recorded by Id at registration; lookup and execution pass through untouched.
    /// </summary>
    private sealed class TrackedCommands : ICommandRegistry
    {
        private readonly CommandRegistry _inner;
        private readonly System.Action<string> _registered;

        public TrackedCommands(CommandRegistry inner, System.Action<string> registered)
        {
            _inner = inner;
            _registered = registered;
        }

        public void Register(CommandDefinition command)
        {
            _inner.Register(command);
            _registered(command.Id);
        }

        public CommandDefinition? Find(string id) => _inner.Find(id);
        public Task ExecuteAsync(string id) => _inner.ExecuteAsync(id);
        public void InvalidateCanExecute() => _inner.InvalidateCanExecute();
    }

    /// <summary>
    /// The whole LanguageDefinition is handed to the callback, because its undo needs the Id,
    /// TextMate scope and grammar.
    /// </summary>
    private sealed class TrackedLanguages : ILanguageRegistry
    {
        private readonly LanguageRegistry _inner;
        private readonly System.Action<LanguageDefinition> _registered;

        public TrackedLanguages(LanguageRegistry inner, System.Action<LanguageDefinition> registered)
        {
            _inner = inner;
            _registered = registered;
        }

        public void Register(LanguageDefinition language)
        {
            _inner.Register(language);
            _registered(language);
        }

        public IReadOnlyList<LanguageDefinition> Languages => _inner.Languages;
        public LanguageDefinition? FindForFile(string filePath) => _inner.FindForFile(filePath);
    }

    /// <summary>
    /// Tool windows register on the dock host and are removed from it by Id.
    /// </summary>
    private sealed class TrackedToolWindows : IToolWindowRegistry
    {
        private readonly DockHost _inner;
        private readonly System.Action<string> _registered;

        public TrackedToolWindows(DockHost inner, System.Action<string> registered)
        {
            _inner = inner;
            _registered = registered;
        }

        public void Register(ToolWindowDefinition toolWindow)
        {
            _inner.Register(toolWindow);
            _registered(toolWindow.Id);
        }

        public void Show(string id) => _inner.Show(id);
    }

    /// <summary>
    /// Build, debug, test, completion, project-system, template and UI-framework wrappers follow
    /// one shape: register on the host, then report the instance so the same object can be
    /// unregistered later.
    /// </summary>
    private sealed class TrackedBuildProviders : IBuildProviderRegistry
    {
        private readonly BuildProviderRegistry _inner;
        private readonly System.Action<IBuildProvider> _registered;

        public TrackedBuildProviders(BuildProviderRegistry inner, System.Action<IBuildProvider> registered)
        {
            _inner = inner;
            _registered = registered;
        }

        public void Register(IBuildProvider provider)
        {
            _inner.Register(provider);
            _registered(provider);
        }

        public IReadOnlyList<IBuildProvider> Providers => _inner.Providers;
    }

    /// <summary>
    /// Debug providers are unregistered by the instance passed in.
    /// </summary>
    private sealed class TrackedDebugProviders : IDebugProviderRegistry
    {
        private readonly DebugProviderRegistry _inner;
        private readonly System.Action<IDebugProvider> _registered;

        public TrackedDebugProviders(DebugProviderRegistry inner, System.Action<IDebugProvider> registered)
        {
            _inner = inner;
            _registered = registered;
        }

        public void Register(IDebugProvider provider)
        {
            _inner.Register(provider);
            _registered(provider);
        }

        public IReadOnlyList<IDebugProvider> Providers => _inner.Providers;
    }

    /// <summary>
    /// Besides queuing the removal, the test-provider callback sets the TestProviders flag.
    /// </summary>
    private sealed class TrackedTestProviders : ITestProviderRegistry
    {
        private readonly TestProviderRegistry _inner;
        private readonly System.Action<ITestProvider> _registered;

        public TrackedTestProviders(TestProviderRegistry inner, System.Action<ITestProvider> registered)
        {
            _inner = inner;
            _registered = registered;
        }

        public void Register(ITestProvider provider)
        {
            _inner.Register(provider);
            _registered(provider);
        }

        public IReadOnlyList<ITestProvider> Providers => _inner.Providers;
    }

    /// <summary>
    /// Only Register is exposed for completion providers; the plugin cannot list them through this
    /// wrapper.
    /// </summary>
    private sealed class TrackedCompletionProviders : ICompletionProviderRegistry
    {
        private readonly CompletionProviderRegistry _inner;
        private readonly System.Action<ICompletionProvider> _registered;

        public TrackedCompletionProviders(CompletionProviderRegistry inner, System.Action<ICompletionProvider> registered)
        {
            _inner = inner;
            _registered = registered;
        }

        public void Register(ICompletionProvider provider)
        {
            _inner.Register(provider);
            _registered(provider);
        }
    }

    /// <summary>
    /// Registers on the language-server manager and reports the definition so its Id can be
    /// unregistered.
    /// </summary>
    private sealed class TrackedLanguageServers : ILanguageServerRegistry
    {
        private readonly LanguageServerManager _inner;
        private readonly System.Action<LanguageServerDefinition> _registered;

        public TrackedLanguageServers(LanguageServerManager inner, System.Action<LanguageServerDefinition> registered)
        {
            _inner = inner;
            _registered = registered;
        }

        public void Register(LanguageServerDefinition server)
        {
            _inner.Register(server);
            _registered(server);
        }

        /// <summary>
        /// Requests pass straight to the manager for any server id, not only servers this plugin
        /// registered.
        /// </summary>
        public Task<System.Text.Json.JsonElement?> RequestAsync(string serverId, string method, object? parameters,
            string? path = null, System.Threading.CancellationToken cancellationToken = default)
            => _inner.RequestAsync(serverId, method, parameters, path, cancellationToken);
    }

    /// <summary>
    /// The project-system callback also sets the ProjectSystems flag.
    /// </summary>
    private sealed class TrackedProjectSystems : IProjectSystemRegistry
    {
        private readonly ProjectSystemRegistry _inner;
        private readonly System.Action<IProjectSystem> _registered;

        public TrackedProjectSystems(ProjectSystemRegistry inner, System.Action<IProjectSystem> registered)
        {
            _inner = inner;
            _registered = registered;
        }

        public void Register(IProjectSystem system)
        {
            _inner.Register(system);
            _registered(system);
        }

        public IReadOnlyList<IProjectSystem> Systems => _inner.Systems;
    }

    /// <summary>
    /// Templates are unregistered by the instance.
    /// </summary>
    private sealed class TrackedProjectTemplates : IProjectTemplateRegistry
    {
        private readonly ProjectTemplateRegistry _inner;
        private readonly System.Action<ProjectTemplate> _registered;

        public TrackedProjectTemplates(ProjectTemplateRegistry inner, System.Action<ProjectTemplate> registered)
        {
            _inner = inner;
            _registered = registered;
        }

        public void Register(ProjectTemplate template)
        {
            _inner.Register(template);
            _registered(template);
        }

        public IReadOnlyList<ProjectTemplate> Templates => _inner.Templates;
    }

    /// <summary>
    /// UI frameworks are unregistered by the instance.
    /// </summary>
    private sealed class TrackedUiFrameworks : IUiFrameworkRegistry
    {
        private readonly UiFrameworkRegistry _inner;
        private readonly System.Action<IUiFramework> _registered;

        public TrackedUiFrameworks(UiFrameworkRegistry inner, System.Action<IUiFramework> registered)
        {
            _inner = inner;
            _registered = registered;
        }

        public void Register(IUiFramework framework)
        {
            _inner.Register(framework);
            _registered(framework);
        }

        public IReadOnlyList<IUiFramework> Frameworks => _inner.Frameworks;
    }

    /// <summary>
    /// Unlike the plain registries, this wrapper holds the Undo delegate so it can record event
    /// subscriptions as well as provider registrations.
    /// </summary>
    private sealed class TrackedDevices : IDeviceRegistry
    {
        private readonly DeviceRegistry _inner;
        private readonly System.Action<IDeviceProvider> _registered;
        private readonly System.Action<System.Action> _undo;

        public TrackedDevices(DeviceRegistry inner, System.Action<IDeviceProvider> registered,
            System.Action<System.Action> undo)
        {
            _inner = inner;
            _registered = registered;
            _undo = undo;
        }

        public void Register(IDeviceProvider provider)
        {
            // The host registry is called first; the provider is recorded only if that call
            // returns.
            _inner.Register(provider);
            _registered(provider);
        }

        public IReadOnlyList<IDeviceProvider> Providers => _inner.Providers;
        public DeviceTarget Target => _inner.Target;

        // Exposing the raw registry would let a subscriber outlive its plugin: the subscription is a
        // delegate on the shared registry. The tracked subscription is undone on Retract; the closure
        // hands the handler back unchanged, because the registry must unsubscribe with the exact
        // instance it subscribed.
        public event System.EventHandler TargetChanged
        {
            add
            {
                // Subscribing the same handler twice queues two removals, one for each
                // subscription.
                _inner.TargetChanged += value;
                _undo(() => _inner.TargetChanged -= value);
            }
            // Removal goes straight to the inner event and leaves the queued undo in the list, so
            // Retract issues that removal again.
            remove => _inner.TargetChanged -= value;
        }
    }

    /// <summary>
    /// Agent kinds are registered with the plugin's name attached as their source.
    /// </summary>
    private sealed class TrackedAgents : IAgentRegistry
    {
        private readonly AgentRegistry _inner;
        private readonly string _source;
        private readonly System.Action<IAgentKind> _registered;
        private readonly System.Action<System.Action> _undo;

        public TrackedAgents(AgentRegistry inner, string source, System.Action<IAgentKind> registered,
            System.Action<System.Action> undo)
        {
            _inner = inner;
            _source = source;
            _registered = registered;
            _undo = undo;
        }

        public void Register(IAgentKind kind)
        {
            // Attributed to the plugin that registered it, whatever the kind reports for itself.
            _inner.Register(kind, _source);
            // The kind itself is recorded, and the queued undo unregisters that same instance.
            _registered(kind);
        }

        public IReadOnlyList<IAgentKind> Kinds => _inner.Kinds;
        public string? Source(IAgentKind kind) => _inner.Source(kind);

        // Undone on Retract, for the reason TrackedDevices gives: a raw subscription would keep the
        // plugin's delegates alive after it is gone.
        public event System.EventHandler? KindsChanged
        {
            add
            {
                _inner.KindsChanged += value;
                _undo(() => _inner.KindsChanged -= value);
            }
            // As with devices, removing a handler here leaves its queued undo in place.
            remove => _inner.KindsChanged -= value;
        }
    }

    // Workspace and documents go through to the real IDE. Their events are forwarders: a
    // subscription has to be recorded right where it is added, or the plugin's delegates outlive it on
    // a shared object.
    private sealed class TrackedWorkspace : IWorkspace
    {
        /// <summary>
        /// Holds the host's workspace behind the IWorkspace interface; only its event subscriptions
        /// are tracked.
        /// </summary>
        private readonly IWorkspace _inner;
        private readonly System.Action<System.Action> _undo;

        public TrackedWorkspace(IWorkspace inner, System.Action<System.Action> undo)
        {
            _inner = inner;
            _undo = undo;
        }

        public string? RootPath => _inner.RootPath;

        public event System.EventHandler? RootChanged
        {
            // The undo is queued right after the handler is added, so Retract removes every
            // handler the plugin added through this wrapper.
            add { _inner.RootChanged += value; _undo(() => _inner.RootChanged -= value); }
            remove => _inner.RootChanged -= value;
        }

        public event System.EventHandler? FilesChanged
        {
            add { _inner.FilesChanged += value; _undo(() => _inner.FilesChanged -= value); }
            remove => _inner.FilesChanged -= value;
        }

        /// <summary>
        /// Passes the notification straight to the host workspace, so every subscriber is raised,
        /// not only this plugin's.
        /// </summary>
        public void NotifyFilesChanged() => _inner.NotifyFilesChanged();
    }

    /// <summary>
    /// Forwards document access to the host; only ActiveDocumentChanged subscriptions are tracked.
    /// </summary>
    private sealed class TrackedDocuments : IDocumentService
    {
        private readonly IDocumentService _inner;
        private readonly System.Action<System.Action> _undo;

        public TrackedDocuments(IDocumentService inner, System.Action<System.Action> undo)
        {
            _inner = inner;
            _undo = undo;
        }

        public IDocument? ActiveDocument => _inner.ActiveDocument;
        public IReadOnlyList<IDocument> Documents => _inner.Documents;

        public event System.EventHandler? ActiveDocumentChanged
        {
            // Subscribe first, then queue the matching unsubscription with the very same delegate
            // instance.
            add { _inner.ActiveDocumentChanged += value; _undo(() => _inner.ActiveDocumentChanged -= value); }
            remove => _inner.ActiveDocumentChanged -= value;
        }

        /// <summary>
        /// Opening, saving and creating documents pass through; documents opened or created this
        /// way stay open after Retract.
        /// </summary>
        public Task<IDocument?> OpenAsync(string path, int? line = null) => _inner.OpenAsync(path, line);
        public Task<bool> SaveAllAsync() => _inner.SaveAllAsync();
        public Task<IDocument?> NewAsync(string title, string text) => _inner.NewAsync(title, text);
    }
}
