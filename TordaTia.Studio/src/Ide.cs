/*
 * Acts as the application's central object: the constructor builds the services and views in
 * dependency order, and Start then registers commands, options, tool windows and plugins, connects
 * service events to views, and opens the first content. User actions arrive as public methods that
 * call into the services and report back through the status bar, Output panes and dialogs. These
 * include opening folders, creating projects, Git remote work, updates, plugins, the designer and
 * previews. Shared state includes the loaded plugin list with each activated plugin's context, the
 * status-bar buttons keyed by id, and the shutdown flags. Every close of the main window passes
 * through ShutdownAsync, which cancels that first close, settles documents, stops services, saves
 * the session and layout, and then closes the window again with _closeConfirmed set before any
 * pending restart or update action runs.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Controls.Primitives;
using Avalonia.Styling;
using AvaloniaEdit.Document;
using AvaloniaEdit.Editing;
using Dock.Model.Avalonia.Controls;
using Dock.Model.Controls;
using Dock.Model.Core;
using Iciclecreek.Terminal;
using TordaTia.Core;
using System.ComponentModel;
using RiverBirch;
using TordaTia.Sdk;
using TordaTia.Studio.Services;
using TordaTia.Studio.Services.Debugging;
using TordaTia.Studio.Services.Git;
using TordaTia.Studio.Services.Lsp;
using TordaTia.Studio.Services.Licensing;
using TordaTia.Studio.Services.Testing;
using TordaTia.Studio.Views;
using TordaTia.Studio.Views.Designer;

namespace TordaTia.Studio;

/// <summary>
/// The composition root: wires the services and UI together and implements the
/// commands. Everything user-visible flows through here or through its plugin context.
/// </summary>
sealed class Ide : IShell
{
    public SettingsStore Settings { get; }
    public PluginManager PluginManager { get; }
    /// <summary>
    /// Cap for EnumerateWorkspaceFiles: the walk stops popping directories once this many paths are
    /// collected. A directory's files are added all at once, so the final list can run past the cap
    /// by up to one directory's worth.
    /// </summary>
    private const int MaxQuickOpenFiles = 20000;
    /// <summary>
    /// Start strips this switch from the arguments and sets SafeMode from it, and Restart(true)
    /// appends it. In safe mode LoadPlugins also passes the user plugins folder to the loader, and
    /// third-party plugins are not activated when enabled.
    /// </summary>
    public const string SafeModeArgument = "--safe-mode";
    /// <summary>
    /// Tool window ids passed to Dock.Register and Dock.Show; the device picker,
    /// ChooseDeviceTargetAsync and PreviewFileAsync open these windows by id.
    /// </summary>
    public const string DeviceManagerToolWindow = "deviceManager";
    public const string PreviewToolWindow = "preview";

    private readonly MainWindow _window;
    private readonly CrashReporter _crashes;
    private readonly MenuBuilder _menus;
    private readonly ProjectExplorerView _explorer;
    private readonly PropertiesView _properties;
    private readonly ToolboxView _toolbox = new();
    private readonly OutlineView _outline = new();
    /// <summary>
    /// Null until the terminal tool window's factory runs. Every use goes through ?., so terminal
    /// calls made before then do nothing.
    /// </summary>
    private TerminalView? _terminal;
    private readonly PluginsView _pluginsView;
    private readonly StartPage _startPage;
    private readonly QuickPick _quickPick;
    private readonly WindowSwitcher _switcher;
    /// <summary>
    /// Replaced as a whole by LoadPlugins. It is later edited in place by
    /// ApplyPluginChangeNowAsync, which removes a replaced copy and adds the newly opened one.
    /// </summary>
    private List<LoadedPlugin> _plugins = new();
    /// <summary>
    /// Holds only plugins whose Activate succeeded. UnloadPluginAsync removes the entry and
    /// retracts what that context registered.
    /// </summary>
    private readonly Dictionary<LoadedPlugin, PluginContext> _pluginContexts = new();
    /// <summary>
    /// The document whose caret event is subscribed. It is kept so OnActiveDocumentChanged can
    /// detach the handler from the old editor before attaching to the new one.
    /// </summary>
    private EditorDocument? _caretSource;
    private GitChangeBars? _changeBars;
    private GitBlame? _blame;
    /// <summary>
    /// Completed by the window's Opened event. Dialogs, ChooseAsync, ShowRunSettingsAsync and the
    /// second half of OpenInitialContentAsync await it so nothing appears before the window does.
    /// </summary>
    private readonly TaskCompletionSource _windowOpened = new();
    /// <summary>
    /// Set at the start of ShutdownAsync and cleared again only if the user cancels closing the
    /// documents; Restart and ShutdownAsync return at once while it is set.
    /// </summary>
    private bool _shuttingDown;
    /// <summary>
    /// Set when a floating window closes because its owner is closing or the application is
    /// shutting down, so CanCloseFloatingWindow hands that close to ShutdownAsync instead of
    /// prompting itself.
    /// </summary>
    private bool _ownerIsClosing;
    /// <summary>
    /// Set just before the final _window.Close() in ShutdownAsync. It lets that close and any
    /// floating-window close through without running the shutdown again.
    /// </summary>
    private bool _closeConfirmed;
    /// <summary>Arguments for a new instance to start once this one has shut down (restart, updates).</summary>
    private string[]? _restartArguments;
    /// <summary>Runs once this instance has shut down; how an update replaces the running version.</summary>
    private Action? _afterShutdown;
    /// <summary>Checks for updates for this install.</summary>
    public RedCedar.Updates.UpdateService Updates { get; } = Services.Updates.AppUpdates.Create();
    /// <summary>
    /// Written by ShowAvailableUpdate after every check, including to null when nothing is newer.
    /// InstallUpdateAsync reads it, so the install command acts on the most recent check.
    /// </summary>
    private RedCedar.Updates.AvailableUpdate? _availableUpdate;
    /// <summary>
    /// Set once the user agrees to install. It blocks a second InstallUpdateAsync and hides
    /// HasAvailableUpdate. It is cleared when the download or install throws, or when the user
    /// cancels the shutdown that follows.
    /// </summary>
    private bool _installingUpdate;
    /// <summary>The user's own project templates: from projects (File › Export as Template…).</summary>
    private UserTemplates? _userTemplates;
    /// <summary>The license this build uses.</summary>
    public LicenseService License { get; }
    /// <summary>Buying, the offline key, and moving a licence between computers; Help › Licensing…</summary>
    public LicenseFlow Licensing { get; }
    /// <summary>True once a shutdown has begun.</summary>
    public bool IsShuttingDown => _shuttingDown;

    /// <summary>
    /// Registries for commands, languages, providers, templates, devices and agents. The services
    /// built in the constructor receive these same instances, so entries a plugin adds later
    /// through its context are seen by those services.
    /// </summary>
    public CommandRegistry Commands { get; } = new();
    public LanguageRegistry Languages { get; } = new();
    public BuildProviderRegistry BuildProviders { get; } = new();
    public DebugProviderRegistry DebugProviders { get; } = new();
    public TestProviderRegistry TestProviders { get; } = new();
    public CompletionProviderRegistry CompletionProviders { get; } = new();
    public ProjectSystemRegistry ProjectSystems { get; } = new();
    public ProjectTemplateRegistry ProjectTemplates { get; } = new();
    public UiFrameworkRegistry UiFrameworks { get; } = new();
    public DeviceRegistry Devices { get; } = new();
    public AgentRegistry Agents { get; } = new();
    public ProjectService Projects { get; }
    public BuildTargets BuildTargets { get; }
    public SyntaxHighlighting Highlighting { get; } = new();
    public OptionsRegistry Options { get; } = new();
    /// <summary>
    /// Status-bar buttons by id, compared ordinally. SetStatusItem creates an entry on first text
    /// and removes both the entry and the button when the text is null.
    /// </summary>
    private readonly Dictionary<string, Button> _statusItems = new(StringComparer.Ordinal);
    public OutputService Output { get; } = new();
    public Workspace Workspace { get; } = new();
    public DockHost Dock { get; }
    public DocumentService Documents { get; }
    public BuildService Build { get; }
    public DebugService Debug { get; }
    public TestService Tests { get; }
    public GitService Git { get; } = new();
    public BuildProblems BuildProblems { get; } = new();
    public LanguageServerManager LanguageServers { get; }
    public CodeIntelligence Intelligence { get; }
    public IReadOnlyList<LoadedPlugin> Plugins => _plugins;

    public Window MainWindow => _window;
    public UiServices Ui { get; }
    public string ProductName => Product.Current.Name;

    /// <summary>The bundled plugins folder, and the user's plugins folder when the edition takes plugins.</summary>
    public IEnumerable<string> PluginSearchPaths => Product.Current.Plugins
        ? [Path.Combine(AppContext.BaseDirectory, "plugins"), Settings.UserPluginsDirectory]
        : [Path.Combine(AppContext.BaseDirectory, "plugins")];

    public bool SafeMode { get; private set; }

    public string LogsDirectory => _crashes.Directory;

    /// <summary>
    /// Construction order matters: each service is given the ones it depends on, so Dock comes
    /// before Documents, Documents before Build, Build before Debug, and Build and Debug before
    /// Tests. No event wiring happens here; Start does that.
    /// </summary>
    public Ide(MainWindow window, SettingsStore settings, CrashReporter crashes)
    {
        _window = window;
        var ui = RiverBirch.Avalonia.AvaloniaUi.For(window);
        // Questions that would interrupt the startup dialog (a restored workspace, an
        // unclean-exit report) wait for the window to have opened before they're shown.
        Ui = ui with { Dialogs = new WhenOpenDialogs(_windowOpened.Task, ui.Dialogs) };
        Settings = settings;
        _crashes = crashes;
        // The crash reporter calls back into DescribeState, so a report records safe mode, the
        // workspace, the open document count and each plugin's state.
        _crashes.DescribeState = DescribeState;
        // The licence is read from the saved registration, and the callback saves the settings
        // whenever the licence service changes that registration.
        License = LicenseService.FromBuild(settings.Current.Registration, () => settings.Save());
        Licensing = new LicenseFlow(this, License);
        Dock = new DockHost(Commands);
        Documents = new DocumentService(Dock, Languages, Highlighting, this, settings);
        Projects = new ProjectService(ProjectSystems, null);
        BuildTargets = new BuildTargets(Projects, Settings);
        // The build service gets the document service and this shell along with the registries,
        // output, workspace and problem list, so it can reach open documents and report through
        // the IDE.
        Build = new BuildService(BuildProviders, Output, Workspace, Documents, this, Commands, BuildProblems, BuildTargets);
        Debug = new DebugService(DebugProviders, Build, Output, Documents, this, settings, new BreakpointStore(settings));
        Tests = new TestService(TestProviders, Output, Documents, this, Workspace, Build, Debug);
        // The language server manager reads the workspace root through a lambda, so it always sees
        // the current folder rather than the one open at construction.
        LanguageServers = new LanguageServerManager(Output, this, () => Workspace.RootPath);
        // Editor settings are also passed as a lambda, so changes saved from the Options dialog
        // are read on each use instead of being fixed here.
        Intelligence = new CodeIntelligence(LanguageServers, CompletionProviders, Documents, this, Highlighting, () => Settings.Current.Editor);
        // The menu builder gets ReportError as its error callback, which writes failures to the
        // log, the General output pane and the status bar.
        _menus = new MenuBuilder(window, Commands, ReportError);
        _explorer = new ProjectExplorerView(this, Documents, Projects, BuildTargets);
        // The toolbar area holds the build target bar and the device picker. The picker's manage
        // action opens the Target Manager tool window through its id constant.
        _window.BuildTargetsHost.Content = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal }
            .Also(p =>
            {
                p.Children.Add(new BuildTargetsBar(BuildTargets));
                p.Children.Add(new DeviceTargetPicker(Devices, ChooseDeviceTargetAsync, () => Dock.Show(DeviceManagerToolWindow)));
            });
        _properties = new PropertiesView(Languages);
        // The plugin manager reads the plugin list through a lambda, so it still sees the current
        // list after LoadPlugins replaces _plugins. ApplyPluginChangeNowAsync is how it applies a
        // freshly installed version at once.
        PluginManager = new PluginManager(settings, () => _plugins, ShowMessageAsync,
            SetStatus, ApplyPluginChangeNowAsync);
        // Any change in the manager's known updates refreshes the plugin-updates status item.
        PluginManager.Changed += ShowPluginUpdates;
        _pluginsView = new PluginsView(window, settings, PluginManager,
            SetPluginEnabledAsync, OpenUserPluginsFolderAsync, () => Restart(false));
        // Opening a recent document from the start page goes through the document service; opening
        // a recent folder goes through OpenFolder.
        _startPage = new StartPage(Commands, settings, OpenFolder, document => Documents.OpenAsync(document));
        _quickPick = new QuickPick(window.PaletteHost, ReportError);
        _switcher = new WindowSwitcher(window.SwitcherHost);
    }

    /// <summary>
    /// Brings the IDE up in its window: the shell's commands, options and tool windows, the plugins, the
    /// menus, the dock with the saved layout, the event wiring, and then what to open (the first argument,
    /// else the last session, else the start page). <paramref name="uncleanExit"/> is the last session's
    /// unclean end, if it had one.
    /// </summary>
    public void Start(string[] args, UncleanExit? uncleanExit)
    {
        // The safe-mode switch is taken out; the first remaining argument is what to open.
        SafeMode = args.Contains(SafeModeArgument);
        // Every copy of the safe-mode switch is removed, in any position. For example
        // ["--safe-mode", "/src/app"] sets SafeMode and leaves ["/src/app"], whose first entry
        // OpenInitialContentAsync opens.
        args = [.. args.Where(a => a != SafeModeArgument)];
        // Dialogs and the chooser wait for this, so nothing shows before the window does.
        _window.Opened += (_, _) => _windowOpened.TrySetResult();
        // Closing the main window is first cancelled by OnMainWindowClosing, which starts the
        // asynchronous shutdown.
        _window.Closing += OnMainWindowClosing;

        // Shell commands, built-in options and tool windows are registered before plugins load and
        // before Dock.Attach restores the saved layout below.
        ShellCommands.Register(this);
        BuiltInOptions.Register(Options, Settings.Current);
        RegisterToolWindows();
        LoadPlugins();

        // A chord the focused document handles itself goes to the document, not to its command.
        _menus.DocumentKeyHandler = (window, gesture) =>
        {
            // The element with keyboard focus lets each document decide whether the gesture
            // belongs to it.
            var focused = window.FocusManager?.GetFocusedElement() as Visual;
            // Open documents are asked in order, and the first one that returns a handler wins.
            // When none does the result is null and the chord runs its menu command.
            return Documents.Open.Select(d => d.KeyHandlerFor(gesture, focused)).FirstOrDefault(h => h is not null);
        };
        // The menus and the start page's links follow the commands registered.
        _menus.Rebuild();
        // The start page links are rebuilt here and again whenever the command set changes.
        _startPage.Refresh();
        // CommandsChanged can be raised while plugins register or retract, so the menu and
        // start-page rebuild is posted to the UI thread.
        Commands.CommandsChanged += (_, _) => Ui.Thread.Post(() =>
        {
            _menus.Rebuild();
            _startPage.Refresh();
        });

        // Floating windows take the same keys and the switcher, and close through the IDE.
        Dock.HostWindowOpened += window =>
        {
            // Each floating dock window gets the same key bindings as the main window,
            // Ctrl-release commits the window switcher there too, and its Closing event is watched
            // for owner or application shutdown.
            _menus.AddKeyTarget(window);
            ObserveCtrlRelease(window);
            window.Closing += OnFloatingWindowClosing;
        };
        // The dock asks this guard before closing a floating window, which lets unsaved documents
        // in it be settled first.
        Dock.FloatingWindowCloseGuard = CanCloseFloatingWindow;
        ObserveCtrlRelease(_window);
        // The saved layout is restored here, after every tool window known at startup has been
        // registered; the start page is created through the lambda when the dock needs it.
        Dock.Attach(_window.DockArea, Settings.Current.Layout, () => _startPage);

        // Opening or closing a folder resets everything tied to the root through
        // OnWorkspaceChanged.
        Workspace.RootChanged += (_, _) => OnWorkspaceChanged();
        Documents.ActiveDocumentChanged += (_, _) => OnActiveDocumentChanged();
        Documents.DocumentStateChanged += (_, _) => UpdateTitle();
        // Every editor opened gets the shared editor context menu built by the menu builder.
        Documents.DocumentOpened += document => document.Editor.ContextMenu = _menus.EditorMenu;
        // A pane asking to be shown is handled on the UI thread, since output can be written from
        // background work.
        Output.ActivationRequested += _ => Ui.Thread.Post(() => Dock.Show("output"));
        // The tab menu resolves a tab to its file path only when it is a document whose kind
        // DocumentPreview recognises; otherwise it gets null. Its preview action runs
        // PreviewFileAsync either in a tab or in the side tool window.
        DocumentTabMenu.Attach(Avalonia.Application.Current,
            dockable => Documents.FindByDockable(dockable)?.FilePath is { } path && DocumentPreview.KindOf(path) is not null ? path : null,
            (path, toSide) => _ = PreviewFileAsync(path, toSide));

        // Git features are wired only in editions that include them. Otherwise _changeBars and
        // _blame stay null, ToggleBlameAsync returns early, and the explorer gets no Git state
        // callbacks.
        if (Product.Current.Git)
        {
            // Git status changes are handled on the UI thread, since OnGitStatusChanged updates
            // the explorer and status-bar buttons.
            Git.StatusChanged += () => Ui.Thread.Post(OnGitStatusChanged);
            _changeBars = new GitChangeBars(Git, Documents, CompareWithCommitAsync);
            _blame = new GitBlame(Git, Documents, (path, commit) => ShowFileHistoryAsync(path, commit));
            _explorer.GitStateOf = Git.StateOf;
            _explorer.IsInRepository = Git.Contains;
        }
        // Explorer requests start asynchronous work whose tasks are discarded; each of those
        // methods reports its own failures.
        _explorer.FileActivated += path => _ = OpenPathAsync(path);
        _explorer.SelectionChanged += path => _properties.Show(path);
        _explorer.PropertiesRequested += project => _ = ShowProjectPropertiesAsync(project);
        _explorer.HistoryRequested += path => _ = ShowFileHistoryAsync(path);
        _explorer.PreviewRequested += (path, toSide) => _ = PreviewFileAsync(path, toSide);
        _explorer.RunSettingsRequested += project => _ = ShowRunSettingsAsync(project);
        _explorer.NewProjectRequested += solution => _ = AddNewProjectAsync(solution);
        _explorer.ExistingProjectRequested += (solution, extensions) => _ = AddExistingProjectAsync(solution, extensions);

        // While a debug session is paused, a hover shows the value of the name under the pointer.
        Intelligence.DebugHover = async (document, offset, cancellation) =>
        {
            // The hover only evaluates while execution is paused and the pointer is on an
            // identifier. For example, hovering "order.Total" asks the debugger for that
            // expression and shows "order.Total = 12.5"; an evaluation error shows no hover.
            if (!Debug.IsPaused || WordAt(document.Editor.Document, offset) is not { } word) return null;
            var value = await Debug.EvaluateAsync(word, "hover");
            return value.IsError ? null : word + " = " + value.Value;
        };

        UpdateTitle();
        // The initial content opens asynchronously; its own catch reports any exception, so the
        // discarded task loses nothing.
        _ = OpenInitialContentAsync(args, uncleanExit);
    }

    /// <summary>The identifier (letters, digits, underscores, dotted members) around an offset, or null.</summary>
    private static string? WordAt(TextDocument document, int offset)
    {
        // Dots count as part of the word, so a member access such as obj.Name is taken whole.
        static bool Part(char c) => char.IsLetterOrDigit(c) || c is '_' or '.';
        // An offset equal to TextLength is accepted, so a pointer just past the last character
        // still finds the word before it.
        if (offset < 0 || offset > document.TextLength) return null;
        // The scan walks left from the offset and then right, stopping at the first character that
        // isn't a word character. In "x = obj.Name;" with the offset inside Name, start stops
        // after the space and end stops at the semicolon, which gives "obj.Name".
        var start = offset;
        while (start > 0 && Part(document.GetCharAt(start - 1))) start--;
        var end = offset;
        while (end < document.TextLength && Part(document.GetCharAt(end))) end++;
        // Dots at either end are trimmed, so a trailing "obj." gives "obj" and a lone "." gives an
        // empty string.
        var word = document.GetText(start, end - start).Trim('.');
        // Empty results and words starting with a digit, such as "42" or "3.5", give null, so
        // numbers are never sent to the debugger.
        return word.Length > 0 && !char.IsDigit(word[0]) ? word : null;
    }

    /// <summary>Open Preview, when the active document is one the preview draws (Markdown, HTML, SVG).</summary>
    public Func<Task>? ShowPreviewCommand => PreviewOfActive(toSide: false);

    /// <summary>Open Preview to the Side, likewise.</summary>
    public Func<Task>? ShowPreviewSideCommand => PreviewOfActive(toSide: true);

    /// <summary>
    /// Gives null when there is no active file or DocumentPreview doesn't know its kind; otherwise
    /// the returned delegate opens the preview for that path.
    /// </summary>
    private Func<Task>? PreviewOfActive(bool toSide)
        => Documents.Active?.FilePath is { } path && DocumentPreview.KindOf(path) is not null
            ? () => PreviewFileAsync(path, toSide)
            : null;

    private async Task OpenPathAsync(string path)
    {
        try
        {
            // Solution files are checked before folders and plain files, so a solution opens its
            // folder as the workspace instead of opening as text. A path that exists as neither
            // file nor folder is ignored.
            if (File.Exists(path) && SolutionFile.IsSolution(path))
                OpenSolution(path);
            else if (Directory.Exists(path))
                OpenFolder(path);
            else if (File.Exists(path))
                await Documents.OpenAsync(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors are caught and reported here; other exceptions stay in
            // the discarded task.
            ReportError(ex);
        }
    }

    /// <summary>Restart the application, optionally in safe mode. The current instance
    /// shuts down first (asking about unsaved or running documents), then the new one starts.</summary>
    public void Restart(bool safeMode)
    {
        // A restart requested while a shutdown is already running is dropped.
        if (_shuttingDown) return;
        Log.Write(safeMode ? "Restarting in safe mode" : "Restarting");
        var arguments = new List<string>();
        // The current folder goes first so the new instance opens it as its first argument.
        var folder = Workspace.RootPath;
        if (folder != null) arguments.Add(folder);
        if (safeMode) arguments.Add(SafeModeArgument);
        // Stored for ShutdownAsync, which starts the new instance only after the documents are
        // settled; a cancelled shutdown clears it.
        _restartArguments = arguments.ToArray();
        // Closing the window runs the normal shutdown through OnMainWindowClosing, including the
        // prompts for unsaved documents.
        _window.Close();
    }

    /// <summary>Run a command in a visible terminal: the IDE's own terminal when the edition has one, else the system's terminal.</summary>
    public void RunInTerminal(string title, string fileName, IReadOnlyList<string> arguments,
                              string workingDirectory, IReadOnlyDictionary<string, string>? environment = null)
    {
        // Posted to the UI thread, since callers may run on background threads and the dock and
        // terminal view are UI objects.
        Ui.Thread.Post(() =>
        {
            // Editions without a built-in terminal hand the command to the system terminal and
            // only report when none could be started.
            if (!Product.Current.Terminal)
            {
                if (!SystemTerminal.Run(title, fileName, arguments, workingDirectory, environment))
                    SetStatus("No terminal was found to run " + title + " in.");
                return;
            }
            Dock.Show("terminal");
            // The dock is asked to show the terminal first; the command reaches the view only once
            // its factory has created _terminal.
            _terminal?.RunCommand(title, fileName, arguments, workingDirectory, environment);
        });
    }
    /// <summary>Show the terminal panel (Terminal › New Terminal / Show Terminal); a new session when asked or when there are none.</summary>
    public void ShowTerminal(bool newSession = false)
    {
        Dock.Show("terminal");
        if (_terminal is null) return;
        // A new session is opened when asked for or when the view has none; otherwise the current
        // session gets focus.
        if (newSession || !_terminal.HasSessions)
            _terminal.NewSession();
        else
            _terminal.FocusCurrent();
    }

    public async Task OpenLogFileAsync()
    {
        var path = Log.FilePath;
        // When there is no log path or the file is gone, only the status bar says so.
        if (path is not null && File.Exists(path))
            await Documents.OpenAsync(path);
        else
            SetStatus("There is no log file");
    }

    public async Task OpenThirdPartyNoticesAsync()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "THIRD-PARTY-NOTICES.txt");
        if (!File.Exists(path))
        {
            SetStatus("The third-party notices file is missing from this installation");
            return;
        }
        var text = await File.ReadAllTextAsync(path);
        // The notices open as a read-only document under a fixed id, not as an editable file.
        Documents.OpenReadOnly("tordatia:third-party-notices", "THIRD-PARTY-NOTICES.txt", text, null);
    }

    public async Task OpenWebPageAsync(string address)
    {
        // Addresses that don't parse as absolute URIs are ignored without a message.
        if (Uri.TryCreate(address, UriKind.Absolute, out var uri))
            await Ui.Launcher.OpenUriAsync(uri);
    }

    public async Task OpenLogsFolderAsync()
    {
        // The folder is created first so the launcher always has an existing folder to open.
        Directory.CreateDirectory(LogsDirectory);
        await Ui.Launcher.OpenFolderAsync(LogsDirectory);
    }

    private bool IsThirdParty(LoadedPlugin plugin) => PluginManager.IsThirdParty(plugin);

    /// <summary>Show the Plugins window: installed plugins, third-party plugins found in the user's folder, and where to find more.</summary>
    public void ShowPlugins(int initialTab = 0)
    {
        Dock.Show("plugins");
        // The tab index picks which page of the Plugins view is shown.
        _pluginsView.ShowTab(initialTab);
    }

    public async Task InstallPluginFromFileAsync()
    {
        ShowPlugins(0);
        await _pluginsView.InstallFromFileAsync();
    }

    /// <summary>Check for application updates at startup and then every day, for as long as
    /// the application runs. Names what's out on the status bar; downloading and
    /// installing wait for a click (Help › Install Update), so nothing downloads without
    /// asking.</summary>
    private async Task CheckForAppUpdatesLoopAsync()
    {
        // The first check waits 30 seconds after the loop starts.
        await Task.Delay(TimeSpan.FromSeconds(30)); // let startup finish first
        // The setting is read again on each pass, so turning update checks off ends the loop after
        // its next wake-up, and so does a shutdown.
        while (!_shuttingDown && Settings.Current.CheckForAppUpdates)
        {
            // A failed check is only logged; the loop keeps running and tries again a day later.
            try { ShowAvailableUpdate(await Updates.CheckAsync()); }
            catch (Exception ex) { Log.Write("Checking for updates failed: " + ex.Message); }
            await Task.Delay(TimeSpan.FromHours(24));
        }
    }

    private void ShowAvailableUpdate(RedCedar.Updates.AvailableUpdate? update)
    {
        // The field is set at once on the calling thread; only the status item and the command
        // refresh are posted to the UI thread.
        _availableUpdate = update;
        Ui.Thread.Post(() =>
        {
            // A null update gives null text, which removes the status item; otherwise the item
            // names the version and clicking it runs help.installUpdate.
            SetStatusItem("appUpdate", update is null ? null : "Update to " + update.Version,
                update is null ? null : Product.Current.Name + " " + update.Version + " is available (this is " + Updates.Version + "). Click to install it.",
                "help.installUpdate");
            Commands.InvalidateCanExecute(); // the command's title shows the pending version
        });
    }

    /// <summary>Help › Check for Updates…: the manual check, an update dialog when there's one, and a note when there isn't.</summary>
    public async Task CheckForUpdatesAsync()
    {
        // Installs that can only be updated through an app store get that explanation, plus a
        // button that opens the store page.
        if (Updates.Kind == RedCedar.Updates.InstallKind.AppStoreOnly)
        {
            // Answers are compared without the underscore that marks the button's access key.
            if (await ShowMessageAsync("Check for Updates", Updates.Reason!, "_Open Microsoft Store", "_Close") == "Open Microsoft Store")
                await Ui.Launcher.OpenUriAsync(Updates.StoreUri!);
            return;
        }
        // A non-null Reason means updates are declined for this install, and that reason is shown
        // instead of checking.
        var declined = Updates.Reason;
        if (declined is not null)
        {
            await ShowMessageAsync("Check for Updates", declined, "OK");
            return;
        }
        SetStatus("Checking for updates…");
        RedCedar.Updates.AvailableUpdate? update;
        try
        {
            update = await Updates.CheckAsync();
        }
        catch (Exception ex)
        {
            // The status is reset before the error dialog so it doesn't keep saying a check is
            // running.
            SetStatus("Ready");
            await ShowMessageAsync("Check for Updates", "The update list couldn't be read: " + ex.Message, "OK");
            return;
        }
        SetStatus("Ready");
        // The result is recorded as the available update first, because InstallUpdateAsync reads
        // it from _availableUpdate rather than from this local.
        ShowAvailableUpdate(update);
        if (update is null)
            await ShowMessageAsync("Check for Updates", Product.Current.Name + " " + Updates.Version + " is the latest release.", "OK");
        else
            await InstallUpdateAsync();
    }

    /// <summary>Help › Install Update…: ask, download and verify it, then close — documents
    /// are settled through the usual prompts — and install.
    /// Restarting into the new version happens after this instance has exited, because it
    /// replaces the files the running version lives in.</summary>
    public async Task InstallUpdateAsync()
    {
        var update = _availableUpdate;
        // There is nothing to do without a recorded update or while an install is already under
        // way.
        if (update is null || _installingUpdate) return;
        // Only the wording differs between install kinds: an AppImage replaces itself, while other
        // kinds install the new version in place.
        var consequence = Updates.Kind == RedCedar.Updates.InstallKind.AppImage
            ? "the AppImage is replaced and it starts again"
            : "the new version is installed in its place and starts";
        var answer = await ShowMessageAsync("Install Update",
            Product.Current.Name + " " + update.Version + " is available (this is " + Updates.Version + ").\n\n" +
            "Install it now? It's downloaded and checked first; then " + Product.Current.Name + " closes (asking about unsaved documents) and " + consequence + ".",
            update.ReleaseNotes is null ? ["_Install", "Later"] : ["_Install", "_Release Notes", "Later"]);
        // Choosing Release Notes opens them and ends the call; installing then needs the command
        // again.
        if (answer == "Release Notes" && Uri.TryCreate(update.ReleaseNotes, UriKind.Absolute, out var notes))
        {
            await Ui.Launcher.OpenUriAsync(notes);
            return;
        }
        if (answer != "Install") return;
        // Set before downloading, so a second click while the download runs returns at the top.
        _installingUpdate = true;
        try
        {
            // Progress<int> reports each percentage to the status bar while the download runs.
            var progress = new Progress<int>(percent => SetStatus($"Downloading {Product.Current.Name} {update.Version}… {percent}%"));
            var file = await Updates.DownloadAsync(update, progress);
            SetStatus("Installing " + Product.Current.Name + " " + update.Version);
            // The installer hands back an action to run after shutdown and whether to restart.
            // Both go through the normal shutdown, which runs _afterShutdown once the documents
            // are settled.
            await Updates.InstallAsync(update, file, (after, restart) => Ui.Thread.Post(() =>
            {
                _afterShutdown = after;
                if (restart) Restart(false);
                else _window.Close();
            }));
        }
        catch (Exception ex)
        {
            // Clearing the flag lets the user try again from the status item or the Help menu.
            _installingUpdate = false;
            SetStatus("The update wasn't installed");
            // Access and I/O failures on an AppImage install get an extra hint that its folder may
            // not be writable.
            var readOnlyFolder = (ex is UnauthorizedAccessException or IOException) && Updates.Kind == RedCedar.Updates.InstallKind.AppImage
                ? " The AppImage's folder may not be writable: download the new AppImage from ixsavia.dev instead." : "";
            await ShowMessageAsync("Install Update", $"{Product.Current.Name} {update.Version} wasn't installed: {ex.Message}{readOnlyFolder}", "OK");
        }
    }

    /// <summary>
    /// True only while an update is known and no install has started.
    /// </summary>
    public bool HasAvailableUpdate => _availableUpdate is not null && !_installingUpdate;

    private async Task CheckForPluginUpdatesAsync()
    {
        // The gallery is refreshed first so PluginManager.Updates reflects the feed.
        await PluginManager.RefreshGalleryAsync();
        foreach (var (id, plugin) in PluginManager.Updates)
        {
            // A plugin with no installed record writes a blank old version in the line below.
            var installed = PluginManager.Installed(id);
            Output.General.WriteLine($"Plugin update available: {plugin.Name} {installed?.Manifest.Version} → {plugin.Version}");
        }
    }

    private void ShowPluginUpdates()
    {
        // Updates already downloaded and waiting to install are left out, so the count shows only
        // what still needs the user.
        var updates = PluginManager.Updates.Values
            .Where(update => PluginManager.PendingFor(update.Id) is null).ToList();
        // Zero updates removes the item; otherwise the text reads "1 plugin update" or, for three,
        // "3 plugin updates". The tooltip lists one "name version" line each.
        SetStatusItem("pluginUpdates", updates.Count == 0 ? null
                : updates.Count == 1 ? "1 plugin update" : updates.Count + " plugin updates",
            string.Join("\n", updates.Select(update => update.Name + " " + update.Version)),
            "plugins.showUpdates");
    }

    /// <summary>
    /// What the IDE is doing right now, for a crash report: safe mode, the workspace,
    /// the open documents and the plugins. Cheap and safe to call: it's used while
    /// capturing an unexpected exit.
    /// </summary>
    private string DescribeState()
    {
        var text = new StringBuilder();
        text.AppendLine($"Safe mode: {(SafeMode ? "yes" : "no")}");
        text.AppendLine($"Workspace: {Workspace.RootPath ?? "(none)"}");
        text.AppendLine($"Documents open: {Documents.Open.Count}");
        text.AppendLine("Plugins:");
        foreach (var plugin in _plugins)
        {
            // Whether a plugin counts as third-party is decided by PluginManager.IsThirdParty.
            var kind = IsThirdParty(plugin) ? "third-party" : "bundled";
            // A line looks like "  example.plugin 1.2.0 (bundled): Loaded"; when the plugin has an
            // error it follows after " - ".
            text.AppendLine($"  {plugin.Manifest.Id} {plugin.Manifest.Version} ({kind}): {plugin.State}{(plugin.Error is null ? "" : " - " + plugin.Error)}");
        }
        return text.ToString();
    }

    /// <summary>
    /// The previous session never reached a clean shutdown (crash, freeze, kill): offer
    /// to reopen it in safe mode, the usual way out when a plugin is responsible.
    /// </summary>
    private async Task ReportUncleanExitAsync(UncleanExit exit)
    {
        // The log line gets the session start in round-trip format and the report path or "none".
        Log.Write($"The previous session (started {exit.StartedAt:o}) didn't shut down; report: {exit.ReportPath ?? "none"}");
        // Only loaded third-party plugins are named as suspects.
        var suspects = _plugins.Where(p => p.State == PluginState.Loaded && IsThirdParty(p)).ToList();
        // Already in safe mode, or with no third-party plugin loaded, there is nothing to offer,
        // so the unclean exit is only noted in Output and on the status bar.
        if (SafeMode || suspects.Count == 0)
        {
            Output.General.WriteLine(exit.ReportPath is { } reportPath
                ? $"{Product.Current.Name} didn't shut down properly the last time it ran (started {exit.StartedAt:g}). Crash report: {reportPath}"
                : $"{Product.Current.Name} didn't shut down properly the last time it ran (started {exit.StartedAt:g}).");
            SetStatus(exit.ReportPath is null
                ? Product.Current.Name + " didn't shut down properly last time"
                : Product.Current.Name + " didn't shut down properly last time; the crash report is in Help › Open Logs Folder");
            return;
        }
        var names = string.Join(", ", suspects.Select(p => p.Manifest.Name));
        var report = exit.ReportPath is null ? "" : "\n\nA crash report was saved:\n" + exit.ReportPath;
        // "Open Report" is offered only when a crash report was saved.
        var buttons = exit.ReportPath is null ? new[] { "Restart in _Safe Mode", "_Continue" }
                                              : new[] { "Restart in _Safe Mode", "Open _Report", "_Continue" };
        var answer = await ShowMessageAsync(Product.Current.Name + " Closed Unexpectedly",
            $"{Product.Current.Name} didn't shut down properly the last time it ran (started {exit.StartedAt:g}).{report}\n\n"
            + $"Third-party plugins are a common cause ({names}). Restart in safe mode, with only "
            + Product.Current.Name + "'s own plugins?",
            buttons);
        // Restart(true) goes through the normal shutdown, so the new instance starts in safe mode
        // with the current folder.
        if (answer == "Restart in Safe Mode")
            Restart(true);
        else if (answer == "Open Report" && exit.ReportPath is { } path)
            await Documents.OpenAsync(path);
    }

    /// <summary>
    /// Starts the asynchronous open without waiting for it; when no folder is open yet,
    /// OpenFolderAsync reaches Workspace.Open before its first await.
    /// </summary>
    public void OpenFolder(string path) => _ = OpenFolderAsync(path);

    /// <summary>
    /// Opens a folder as the workspace; the previous folder's tabs are asked about first,
    /// and a Cancel there keeps the previous folder open.
    /// </summary>
    public async Task OpenFolderAsync(string path)
    {
        // Editions without folder support only log the request.
        if (!Product.Current.Folders)
        {
            Log.Write(Product.Current.Name + " doesn't open folders; not opening " + path);
            return;
        }
        if (!Directory.Exists(path))
        {
            SetStatus("Project folder not found: " + path);
            return;
        }
        var previous = Workspace.RootPath;
        // Full paths with trailing separators trimmed are compared, so "/src/app/" and "/src/app"
        // count as the same folder and reopening it doesn't prompt. A different folder first
        // closes the old folder's tabs, and a cancel there keeps everything as it was.
        if (previous is not null && !string.Equals(
                Path.GetFullPath(previous).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                DocumentService.PathComparison)
            && !await CloseFolderTabsAsync(previous))
            return;
        // The folder goes into the recent list and the settings are saved before Workspace.Open
        // raises RootChanged.
        Settings.AddRecentWorkspace(Path.GetFullPath(path));
        Settings.Save();
        Workspace.Open(path);
    }

    public void OpenSolution(string path)
    {
        var solution = Path.GetFullPath(path);
        // Preferring the solution makes the project system pick this one when its folder holds
        // several.
        SolutionFile.Prefer(solution); // this one, when its folder has several
        var folder = Path.GetDirectoryName(solution)!;
        // When the solution's folder is already the workspace, for example "/src/app/App.sln" with
        // "/src/app" open, only the projects are reloaded; otherwise its folder opens as the
        // workspace.
        if (string.Equals(Workspace.RootPath?.TrimEnd(Path.DirectorySeparatorChar), folder,
            DocumentService.PathComparison))
            Projects.Reload(); // already open: re-resolve which solution the tab names
        else
            OpenFolder(folder);
    }

    /// <summary>Run a cancellable piece of work through the build service; refused when a debugging session is running.</summary>
    public Task<bool> RunStoppableAsync(Func<CancellationToken, Task> run)
    {
        // While a debugging session is active the work is refused with false, without running it.
        if (Debug.IsActive)
            return Task.FromResult(false);
        return Build.RunStoppableAsync(run);
    }

    /// <summary>True while a build or a debugging session is running.</summary>
    public bool IsRunning => Build.IsBusy || Debug.IsActive;

    public async Task CloseFolderAsync()
    {
        var folder = Workspace.RootPath;
        // Closing with no folder open skips the prompts and still clears the workspace.
        if (folder is not null && !await CloseFolderTabsAsync(folder)) return; // the current workspace stays open
        Workspace.Open(null);
    }

    /// <summary>Closes the documents under a folder and the other tabs for it; false if the user cancelled, in which case nothing else is closed.</summary>
    private async Task<bool> CloseFolderTabsAsync(string root)
    {
        // Documents under the folder are closed first; a cancel there returns false before any
        // other tab is touched.
        if (!await Documents.CloseUnderAsync(root)) return false;
        // A trailing separator keeps "/src/app/" from matching tabs under "/src/apple". Dock tabs
        // whose id contains it, such as "history:/src/app/x.cs", are then closed.
        var folder = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        Dock.CloseDocuments(id => id.Contains(folder, DocumentService.PathComparison));
        return true;
    }

    /// <summary>Where the user's own templates live: an app-wide folder under the application data directory, beside the settings.</summary>
    public UserTemplates UserTemplates =>
        _userTemplates ??= new UserTemplates(Path.Combine(Settings.DataDirectory, "templates"));

    /// <summary>File › Export as Template…: save the open project as a reusable template.</summary>
    public async Task ExportTemplateAsync()
    {
        var root = Workspace.RootPath;
        // Without an open folder there is nothing to export.
        if (root is null) return;
        // Listing the files runs off the UI thread, since it walks the whole folder.
        var files = await Task.Run(() => UserTemplates.FilesToInclude(root));
        // Existing templates let the dialog flag a name already taken, ignoring case.
        var existing = UserTemplates.Load();
        var info = await ExportTemplateDialog.ShowAsync(MainWindow, root, files.Count, ProjectTemplates.Templates,
            name => existing.Any(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase)));
        if (info is null) return;
        // The active file opens when the template is later used to create a project.
        var active = Documents.Active?.FilePath;
        // The active file is recorded only when it is among the exported files, as a path relative
        // to the root compared without case.
        if (active is not null && files.Contains(Path.GetRelativePath(root, active), StringComparer.OrdinalIgnoreCase))
            info.FileToOpen = Path.GetRelativePath(root, active);
        SetStatus("Exporting " + info.Name + "…");
        try
        {
            // The export also runs off the UI thread and returns how many files it wrote.
            var count = await Task.Run(() => UserTemplates.Export(root, info));
            // The category's slashes become menu arrows, so "Web/API" shows as "Web › API".
            SetStatus($"Exported '{info.Name}' ({count} files): it's under My Templates in File › New › Project › {info.Category.Replace("/", " › ")}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            await ShowMessageAsync("Export Template", "Couldn't save the template: " + ex.Message, "OK");
        }
    }

    /// <summary>Asks before deleting one of the user's templates; false when it isn't deleted.</summary>
    private async Task<bool> DeleteUserTemplateAsync(ProjectTemplate template)
    {
        // The confirmation's owner is the last owned window that is active, which puts it over the
        // new-project dialog; otherwise it is the main window.
        var owner = MainWindow.OwnedWindows.LastOrDefault(w => w.IsActive) ?? MainWindow;
        if (await Dialogs.ShowMessageAsync(owner, "Delete Template",
                "Delete the template '" + template.Name + "'? Projects already made from it aren't affected.",
                "_Delete", "Cancel") != "Delete")
            return false;
        // Deletion errors are shown to the user and counted as not deleted.
        try { UserTemplates.Delete(template); return true; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            await Dialogs.ShowMessageAsync(owner, "Delete Template", "Couldn't delete it: " + ex.Message, "OK");
            return false;
        }
    }

    /// <summary>File › New › Project…: the template gallery; the new project's folder becomes the open one, like Open Folder. An optional template id preselects that template.</summary>
    public async Task NewProjectAsync(string? templateId = null)
    {
        // The dialog gets the built-in templates, the user's templates, the delete callback, the
        // saved new-project settings and an optional template id.
        var choice = await NewProjectDialog.ShowAsync(MainWindow, ProjectTemplates.Templates, UserTemplates.Load(), DeleteUserTemplateAsync,
            Settings.Current.NewProject, null, templateId);
        if (choice is null) return;
        var (template, request) = choice.Value;
        // Settings are saved once a choice is made, which keeps any change made to the new-project
        // settings handed to the dialog.
        Settings.Save();

        // The New Project pane is cleared and shown so the template's output for this run is the
        // only thing in it.
        var pane = Output.GetPane("New Project");
        pane.Clear();
        pane.Activate();
        pane.WriteLine($"Creating {request.Name} ({template.Name}) in {request.SolutionDirectory}");
        SetStatus("Creating " + request.Name + "…");

        ProjectTemplateResult result;
        try
        {
            // The target folder is created before the template runs.
            Directory.CreateDirectory(request.SolutionDirectory);
            result = await template.Create(request, pane, CancellationToken.None);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            pane.WriteLine(ex.Message);
            // These exceptions are written to the pane and treated as a failed result, so both
            // paths end at the same status message.
            result = new ProjectTemplateResult(false);
        }
        if (!result.Succeeded)
        {
            SetStatus("Couldn't create " + request.Name + ": see Output › New Project");
            return;
        }
        pane.WriteLine("Done.");
        // The new folder opens as the workspace, which asks about the previous folder's tabs
        // first.
        OpenFolder(request.SolutionDirectory);
        // The template's suggested file is opened only if it actually exists.
        if (result.FileToOpen is { } file && File.Exists(file))
            await Documents.OpenAsync(file);
        SetStatus("Created " + request.Name);
    }

    /// <summary>Solution context menu › New Project…: a fresh project in a subfolder under the solution's folder, wired into the solution.</summary>
    private async Task AddNewProjectAsync(ProjectNode solution)
    {
        // Unlike NewProjectAsync, the dialog gets the solution's path and a hint that the project
        // goes in a folder under the solution's folder.
        var choice = await NewProjectDialog.ShowAsync(MainWindow, ProjectTemplates.Templates, UserTemplates.Load(), DeleteUserTemplateAsync,
            Settings.Current.NewProject,
            solution.Path,
            "folder under the solution's folder");
        if (choice is null) return;
        var (template, request) = choice.Value;
        // A chosen template that doesn't use a solution returns without creating anything.
        if (!template.UsesSolution) return;
        Settings.Save();

        var pane = Output.GetPane("New Project");
        pane.Clear();
        pane.Activate();
        pane.WriteLine($"Creating {request.Name} ({template.Name}) in {request.SolutionDirectory}");
        SetStatus("Creating " + request.Name + "…");
        try
        {
            Directory.CreateDirectory(request.SolutionDirectory);
            var result = await template.Create(request, pane, CancellationToken.None);
            if (!result.Succeeded || result.ProjectFile is null)
            {
                SetStatus("Couldn't create " + request.Name + ": see Output › New Project");
                return;
            }
            // Wiring into the solution reports its own failure, so a false result just stops here.
            if (!await AddToSolutionAsync(solution, result.ProjectFile, pane)) return;
            pane.WriteLine("Done.");
            if (result.FileToOpen is { } file && File.Exists(file))
                await Documents.OpenAsync(file);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            pane.WriteLine(ex.Message);
            SetStatus("Couldn't create " + request.Name + ": see Output › New Project");
        }
    }

    /// <summary>Solution context menu › Add Existing Project…: picks a project file anywhere and wires it in, like creating a new one.</summary>
    private async Task AddExistingProjectAsync(ProjectNode solution, IReadOnlyList<string> extensions)
    {
        // Each extension becomes a file pattern, so ".csproj" becomes "*.csproj", and the picker
        // starts in the solution's folder.
        var files = await Ui.Files.OpenFilesAsync(new OpenFileOptions("Add Existing Project")
        {
            Kinds = [new FileKind("Project Files", [.. extensions.Select(e => "*" + e)])],
            StartFolder = Path.GetDirectoryName(solution.Path),
        });
        // Only the first picked file is used; a cancelled pick or a file without a local path
        // returns.
        if (files.FirstOrDefault()?.LocalPath is not { } path) return;
        // The Solution pane is cleared so AddToSolutionAsync's messages for this attempt stand
        // alone.
        var pane = Output.GetPane("Solution");
        pane.Clear();
        if (!await AddToSolutionAsync(solution, path, pane)) return;
    }

    /// <summary>Asks the project system backing the solution to wire the project into it; the workspace reloads when it did, and the pane shows why when it didn't.</summary>
    private async Task<bool> AddToSolutionAsync(ProjectNode solution, string project, IOutputPane pane)
    {
        var solutionName = Path.GetFileName(solution.Path);
        bool settled;
        try
        {
            // No active project system counts as not added, without an exception.
            settled = Projects.System is { } system
                && await system.AddProjectAsync(solution, project, pane, CancellationToken.None);
        }
        catch (Exception ex)
        {
            Log.Write($"Adding {project} to {solution.Path} failed: {ex}");
            pane.WriteLine(ex.Message);
            settled = false;
        }
        if (!settled)
        {
            // On failure the pane is shown, and the status bar names the pane to look in.
            pane.Activate();
            SetStatus($"Couldn't add {Path.GetFileName(project)} to {solutionName}: see Output › {pane.Name}");
            return false;
        }
        // The projects are reloaded only after the project system reports success.
        Projects.Reload();
        SetStatus("Added " + Path.GetFileNameWithoutExtension(project) + " to " + solutionName);
        return true;
    }

    public void ShowWindowSwitcher(bool backwards)
    {
        // Tabs in the order they were last used, then the tool windows.
        var documents = Documents.MostRecentlyUsed.Concat(Documents.Open.Except(Documents.MostRecentlyUsed))
            .Select(d => new SwitcherEntry(d.Title, d.FilePath ?? d.SourceUri, () => Documents.Show(d))).ToList();
        // Tool windows are listed with no path detail; choosing one shows it through the dock.
        var toolWindows = Dock.OpenToolWindows()
            .Select(t => new SwitcherEntry(t.Title, null, () => Dock.Show(t.Id))).ToList();
        // With nothing open at all the switcher isn't shown.
        if (documents.Count + toolWindows.Count > 0)
            _switcher.Show(toolWindows, documents, backwards);
    }

    /// <summary>Every command in the palette, with its menu and shortcut in its detail line.</summary>
    public void ShowCommandPalette()
    {
        // Entries pair a command with its gesture. Commands whose CanExecute returns false are
        // left out, and a missing CanExecute counts as runnable. Titles lose their access-key
        // underscores and menu paths such as "Edit/Find" read "Edit › Find".
        var commands = _menus.Entries
            .Where(e => e.Item1.CanExecute?.Invoke() ?? true)
            .Select(e => (Id: e.Item1.Id, Title: e.Item1.Title.Replace("_", ""),
                          Where: e.Item1.Menu?.Replace("/", " › "),
                          Shortcut: e.Item2?.ToString()))
            .Select(c => new QuickPickItem(c.Title, c.Where, c.Shortcut, () => Commands.ExecuteAsync(c.Id)))
            .OrderBy(i => i.Title, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        // Matching runs over the title and the detail, so typing a menu name finds its commands.
        _quickPick.Show("Type a command name", filter => commands.Where(i => QuickPick.Matches(filter, i.Title + " " + i.Detail)), "");
    }

    /// <summary>Ctrl+P: complete the files of the open project.</summary>
    public void ShowGoToFile()
    {
        var root = Workspace.RootPath;
        // Go To File needs an open folder and only says so on the status bar without one.
        if (root is null) { SetStatus("Open a project folder to use Go To File."); return; }
        // The picker opens at once with an empty list, and the file list fills in once the
        // background walk finishes.
        _quickPick.Show("Type part of a file name", _ => [], "");
        // Walking a large source tree takes a while; the list fills in once it's done.
        _ = Task.Run(() => EnumerateWorkspaceFiles(root))
            .ContinueWith(task =>
            {
                // The continuation runs on the synchronisation context captured here, so
                // UpdateSource is called back on the UI thread.
                var files = task.Result
                    .Select(path => (Path: path, Relative: Path.GetRelativePath(root, path), Name: Path.GetFileName(path)))
                    .ToList();
                // With the filter "main", files whose name contains "main" come first and the rest
                // follow, each group ordered by shorter relative path. An empty filter orders
                // everything by relative path length.
                _quickPick.UpdateSource(filter => files
                    .Where(f => QuickPick.Matches(filter, f.Relative))
                    .OrderByDescending(f => filter.Length > 0 && f.Name.Contains(filter.Trim(), StringComparison.OrdinalIgnoreCase)).ThenBy(f => f.Relative.Length)
                    .Select(f => new QuickPickItem(f.Name, Path.GetDirectoryName(f.Relative), null, () => Documents.OpenAsync(f.Path))));
            }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    private static List<string> EnumerateWorkspaceFiles(string root)
    {
        var files = new List<string>();
        // A stack gives a depth-first walk with no recursion.
        var pending = new Stack<string>([root]);
        while (pending.Count > 0 && files.Count < MaxQuickOpenFiles)
        {
            var directory = pending.Pop();
            try
            {
                // Subfolders that FileNode.IsHiddenPath treats as hidden are never entered.
                foreach (var subfolder in Directory.EnumerateDirectories(directory))
                    if (!FileNode.IsHiddenPath(Path.GetFileName(subfolder)))
                        pending.Push(subfolder);
                // Files are taken from every directory visited, including the root.
                files.AddRange(Directory.EnumerateFiles(directory));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
        return files;
    }

    private async Task ShowProjectPropertiesAsync(ProjectNode project)
    {
        var system = Projects.System;
        // Without an active project system there are no properties to show.
        if (system is null) return;
        IProjectProperties? properties;
        try
        {
            SetStatus("Reading " + project.Name + "'s properties…");
            // Reading properties can throw; any exception is reported and the dialog isn't shown.
            properties = await system.GetPropertiesAsync(project, CancellationToken.None);
        }
        catch (Exception ex)
        {
            ReportError(ex);
            return;
        }
        // A null result means the project system has nothing editable for this project.
        if (properties is null)
        {
            SetStatus(system.DisplayName + " has no properties to edit for " + project.Name + ".");
            return;
        }
        SetStatus("Ready");
        // The wrapper keeps only the values the user changes, and they are what SaveAsync
        // receives.
        var values = new ProjectPropertyValues(properties);
        // Each property page becomes an options page over the same values; a dialog closed without
        // OK saves nothing.
        if (!await OptionsDialog.ShowAsync(_window, [.. properties.Pages.Select(p => new RegisteredOptionsPage(p, values))], properties.Title))
            return;
        try
        {
            await properties.SaveAsync(values.Changes, CancellationToken.None);
            // The title loses " Properties", so "App Properties" shows as "App" in the saved
            // message.
            SetStatus($"Saved {properties.Title.Replace(" Properties", "")} ({values.Changes.Count} change(s))");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Xml.XmlException)
        {
            // Only I/O, access and XML errors are shown to the user here.
            await ShowMessageAsync(properties.Title, "The changes couldn't be saved.\n\n" + ex.Message, "OK");
        }
    }

    public async Task ShowRunSettingsAsync(string project)
    {
        // The command is reachable before the window has opened.
        await _windowOpened.Task;
        // The status changes only when the dialog reports a save.
        if (await RunSettingsDialog.ShowAsync(_window, BuildTargets, project)) SetStatus("Run settings saved");
    }

    public async Task ShowOptionsAsync()
    {
        // A cancelled dialog leaves everything as it was.
        if (!await OptionsDialog.ShowAsync(_window, Options.Pages, "Options")) return;
        // After a save the theme, open documents and terminal shells follow the new settings, and
        // the language servers restart for the open documents.
        Settings.Save();
        ShellCommands.ApplyTheme(Settings.Current.Theme);
        Documents.ApplySettings();
        _terminal?.RefreshShells();
        await LanguageServers.RestartAsync(Documents.Open);
    }

    /// <summary>
    /// Posted to the UI thread, so any thread may call it.
    /// </summary>
    public void SetStatus(string text) => Ui.Thread.Post(() => _window.StatusText.Text = text);

    public Task<string?> ShowMessageAsync(string title, string message, params string[] buttons)
        => Ui.Dialogs.ShowMessageAsync(title, message, buttons);

    /// <summary>A line typed in a dialog (plugins ask for confirmation words this way).</summary>
    public Task<string?> PromptAsync(string title, string label, string initialValue = "")
        => Ui.Dialogs.PromptAsync(title, label, initialValue, "OK", true);

    /// <summary>The Quick Pick, turned into a chooser. Escape or a click outside it gives null.</summary>
    public async Task<int?> ChooseAsync(string placeholder, IReadOnlyList<ChoiceItem> items)
    {
        // The chooser lives in the main window's palette host, which may not be shown
        // yet while the startup dialog is up.
        await _windowOpened.Task;
        // The task completes with the chosen item's index in the caller's list, whatever filter
        // was typed, or with null on close.
        var choice = new TaskCompletionSource<int?>();
        // The close handler is attached before the picker is shown, so closing it at any point is
        // caught.
        _quickPick.Closed += CancelOnClose;
        var entries = items.Select((item, index) => new QuickPickItem(item.Title, item.Detail, item.Hint,
            () =>
            {
                // TrySetResult keeps only the first outcome between a pick and a close.
                choice.TrySetResult(index);
                return Task.CompletedTask;
            })).ToList();
        _quickPick.Show(placeholder, filter => entries.Where(e => QuickPick.Matches(filter, e.Title + " " + e.Detail)), "");
        return await choice.Task;

        // The handler detaches itself, so a later use of the shared Quick Pick can't complete this
        // chooser.
        void CancelOnClose()
        {
            _quickPick.Closed -= CancelOnClose;
            // The null is posted rather than set at once, and TrySetResult ignores it if an item
            // has already set the index.
            Ui.Thread.Post(() => choice.TrySetResult(null));
        }
    }

    /// <summary>
    /// A status bar item in the built-in transparent style; it appears once it has text
    /// and goes away when its text is cleared.
    /// </summary>
    public void SetStatusItem(string id, string? text, string? tooltip = null, string? commandId = null)
        => SetStatusItem(id, text, tooltip, commandId, null);

    private void SetStatusItem(string id, string? text, string? tooltip, string? commandId, string? icon)
    {
        // All status-bar changes happen on the UI thread.
        Ui.Thread.Post(() =>
        {
            if (text is null)
            {
                // Removing an unknown id does nothing.
                if (_statusItems.Remove(id, out var removed))
                    _window.StatusItems.Children.Remove(removed);
                return;
            }
            if (!_statusItems.TryGetValue(id, out var button))
            {
                // Buttons are created once per id and reused, so later updates keep the button's
                // position in the bar.
                button = new Button
                {
                    Background = Avalonia.Media.Brushes.Transparent,
                    Foreground = Avalonia.Media.Brushes.White,
                    BorderThickness = new Avalonia.Thickness(0), Padding = new Avalonia.Thickness(4, 0),
                    MinHeight = 0, FontSize = 12,
                };
                _statusItems[id] = button;
                _window.StatusItems.Children.Add(button);
            }
            // With an icon, the content becomes the icon and the text side by side; without one it
            // is the text alone.
            button.Content = icon is null ? text : new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 4 }
                .Also(panel =>
                {
                    panel.Children.Add(MenuIcons.Create(icon, Avalonia.Media.Brushes.White));
                    panel.Children.Add(new TextBlock { Text = text, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center });
                });
            ToolTip.SetTip(button, tooltip);
            // The command id rides in Tag; a null id leaves a button that does nothing on click.
            button.Tag = commandId;
            // Detaching before attaching keeps one click handler however many times the item is
            // updated.
            button.Click -= OnStatusItemClick;
            button.Click += OnStatusItemClick;
        });
    }

    /// <summary>
    /// The handler is async void, so any exception from the command is caught and reported here
    /// instead of escaping to the dispatcher.
    /// </summary>
    private async void OnStatusItemClick(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string commandId })
        {
            try { await Commands.ExecuteAsync(commandId); }
            catch (Exception ex) { ReportError(ex); }
        }
    }

    public void ReportError(Exception ex)
    {
        // Errors go to the log and the General pane with the full exception, and the pane is
        // brought forward. The status bar gets only the message.
        Log.Write($"Error: {ex}");
        Output.General.WriteLine($"Error: {ex}");
        Output.General.Activate();
        SetStatus(ex.Message);
    }

    private void RegisterCodeNavigation()
    {
        Dock.Register(new ToolWindowDefinition("outline", "Outline", ToolWindowLocation.Left, () => _outline) { Order = 10, Icon = "outline" });
        // Search results show line previews through LineText and navigate through NavigateAsync;
        // paths are taken relative to the current root.
        var references = new ReferencesView(() => Workspace.RootPath, NavigateAsync, LineText);
        Dock.Register(new ToolWindowDefinition("references", "References", ToolWindowLocation.Bottom, () => references) { Order = 20, Icon = "find" });
        // Every completed reference search replaces the view's contents and brings the window
        // forward.
        Intelligence.ReferencesFound += (symbol, locations) =>
        {
            references.Show(symbol, locations);
            Dock.Show("references");
        };
        var hierarchy = new HierarchyView(
            (source, item, range) => Intelligence.GoToHierarchyItemAsync(source, item, range),
            () => Workspace.RootPath);
        Dock.Register(new ToolWindowDefinition("hierarchy", "Hierarchy", ToolWindowLocation.Bottom, () => hierarchy) { Order = 21, Icon = "outline" });
        // Hierarchy results do the same for the hierarchy window.
        Intelligence.HierarchyFound += (source, items, types) =>
        {
            hierarchy.Show(source, items, types);
            Dock.Show("hierarchy");
        };
    }

    private void RegisterToolWindows()
    {
        // Which tool windows exist depends on the edition's flags; unsupported ones are never
        // registered.
        var product = Product.Current;
        if (product.Folders)
        {
            Dock.Register(new ToolWindowDefinition("projectExplorer", "Project Explorer", ToolWindowLocation.Left,
                () => _explorer) { Icon = "solution", Default = ToolWindowDefault.Open });
        }
        if (product.Testing)
        {
            // Test results navigate to their line at column 1.
            Dock.Register(new ToolWindowDefinition("testExplorer", "Test Explorer", ToolWindowLocation.Left,
                () => new TestExplorerView(Tests, (path, line) => NavigateAsync(path, line, 1))) { Order = 15, Icon = "test" });
        }
        if (product.Folders && product.Git)
        {
            // The Git Changes view opens files, shows diffs and runs the remote commands through
            // this class's methods.
            Dock.Register(new ToolWindowDefinition("gitChanges", "Git Changes", ToolWindowLocation.Left,
                () => new GitChangesView(Git, this,
                    path => Documents.OpenAsync(path),
                    change => ShowDiffAsync(change),
                    () => FetchAsync(), () => PullAsync(), () => PushAsync(), () => SyncAsync()))
            { Order = 5, Icon = "branch", Default = ToolWindowDefault.Open });
        }
        if (product.PropertiesWindow)
        {
            Dock.Register(new ToolWindowDefinition("properties", "Properties", ToolWindowLocation.Right, () => _properties) { Icon = "properties" });
        }

        if (product.Designer)
            Dock.Register(new ToolWindowDefinition("toolbox", "Toolbox", ToolWindowLocation.Left, () => _toolbox) { Order = 5, Icon = "layout", Default = ToolWindowDefault.Open });

        // The designer in the active document tab is the one the Code and Preview commands act on.
        void FollowDesigner(IDockable? dockable)
        {
            // A document tab holding a designer becomes the active designer and the toolbox
            // follows it.
            if (dockable is global::Dock.Model.Avalonia.Controls.Document { Content: DesignerView designer })
            {
                ActiveDesigner = designer;
                _toolbox.ShowFor(designer);
                return;
            }
            // Any other document tab clears the active designer. Tool windows leave it alone, so
            // clicking Toolbox or Properties keeps the designer they work on.
            if (dockable is global::Dock.Model.Controls.IDocument and not global::Dock.Model.Controls.ITool)
            {
                ActiveDesigner = null;
                _toolbox.ShowFor(null);
            }
        }
        // Both activation and focus changes are followed, since either can change which tab the
        // user is working in.
        Dock.Factory.ActiveDockableChanged += (_, e) => FollowDesigner(e.Dockable);
        Dock.Factory.FocusedDockableChanged += (_, e) => FollowDesigner(e.Dockable);

        if (product.Preview)
        {
            Dock.Register(new ToolWindowDefinition(PreviewToolWindow, "Preview", ToolWindowLocation.Right, () => new PreviewPane(Documents)) { Order = 20, Icon = "preview" });
        }
        Dock.Register(new ToolWindowDefinition("output", "Output", ToolWindowLocation.Bottom, () => new OutputView(Output)) { Icon = "output", Default = ToolWindowDefault.Open });
        if (product.ErrorListWindow)
        {
            Dock.Register(new ToolWindowDefinition("errorList", "Error List", ToolWindowLocation.Bottom,
                () => new ErrorListView(LanguageServers, BuildProblems, () => Workspace.RootPath, NavigateAsync))
            { Order = 10, Icon = "error-list", Default = ToolWindowDefault.Open });
        }
        // A build that finds errors brings the Error List forward.
        Build.ErrorsFound += () => Dock.Show("errorList");
        if (product.CodeNavigation)
        {
            RegisterCodeNavigation();
        }

        if (product.Plugins)
        {
            Dock.Register(new ToolWindowDefinition("plugins", "Plugins", ToolWindowLocation.Bottom, () => _pluginsView) { Order = 100, Icon = "plugin" });
        }

        if (product.Terminal)
        {
            // Each time the factory runs, _terminal is set to the new view and its colours follow
            // the current theme variant.
            Dock.Register(new ToolWindowDefinition("terminal", "Terminal", ToolWindowLocation.Bottom,
                () =>
                {
                    _terminal = new TerminalView(Settings, () => Workspace.RootPath);
                    _terminal.SetDark(Avalonia.Application.Current?.ActualThemeVariant == ThemeVariant.Dark);
                    return _terminal;
                }) { Order = 25, Icon = "terminal" });
        }

        if (product.Devices)
        {
            RegisterDevices();
        }

        // Editions without debugging skip the debug windows and their event wiring below.
        if (!product.Debugging)
            return;

        // Locals gets AddWatch so a value can be sent to the Watch window.
        Dock.Register(new ToolWindowDefinition("locals", "Locals", ToolWindowLocation.Bottom, () => new LocalsView(Debug, AddWatch)) { Order = 30, Icon = "locals" });
        Dock.Register(new ToolWindowDefinition("watch", "Watch", ToolWindowLocation.Bottom, () => new WatchView(Debug)) { Order = 31, Icon = "watch" });
        Dock.Register(new ToolWindowDefinition("immediate", "Immediate", ToolWindowLocation.Bottom, () => new ImmediateView(Debug)) { Order = 32, Icon = "immediate" });
        Dock.Register(new ToolWindowDefinition("callStack", "Call Stack", ToolWindowLocation.Right, () => new CallStackView(Debug)) { Order = 10, Icon = "call-stack" });
        // Shared by the two handlers below: the call stack and locals are forced open once per
        // debug session, not on every pause.
        var shownThisSession = false;
        Debug.StateChanged += () =>
        {
            // The flag resets once the session ends, so the next session opens them again.
            if (!Debug.IsActive) shownThisSession = false;
            // Run, Debug, Build and Stop follow the session.
            Commands.InvalidateCanExecute();
        };
        Debug.Paused += () =>
        {
            if (shownThisSession) return;
            shownThisSession = true;
            Dock.Show("callStack");
            Dock.Show("locals");
        };
    }

    private void RegisterDevices()
    {
        // The choice survives restarts.
        Devices.PreferredTarget = Settings.Current.DeviceTarget is { Length: > 0 } saved ? saved : null;
        // Created on first show and reused after that.
        DeviceManagerView? manager = null;
        Dock.Register(new ToolWindowDefinition(DeviceManagerToolWindow, "Target Manager", ToolWindowLocation.Bottom,
            () => manager ??= new DeviceManagerView(Devices, SetStatus)) { Order = 40, Icon = "device" });
        Devices.TargetChanged += (_, _) => Ui.Thread.Post(() =>
        {
            // A missing preferred target is saved as an empty string, which RegisterDevices reads
            // back as null.
            var device = Devices.PreferredTarget ?? "";
            // Settings are written only when the saved target actually changes.
            if (Settings.Current.DeviceTarget != device)
            {
                Settings.Current.DeviceTarget = device;
                Settings.Save();
            }
            UpdateDeviceStatus();
        });
        // Providers arriving or leaving can change the status item, for example from hidden to "No
        // target".
        Devices.ProvidersChanged += (_, _) => Ui.Thread.Post(UpdateDeviceStatus);
    }

    private void UpdateDeviceStatus()
    {
        // With no providers the item is removed; with providers but no chosen target it reads "No
        // target".
        var target = Devices.Providers.Count == 0 ? null : Devices.Target?.Device.Name ?? "No target";
        SetStatusItem("device", target, "Where programs run (a device, an emulator, a server): click to choose another", "devices.chooseTarget");
    }

    /// <summary>Lists the devices every provider can find and lets the user pick the one programs run on.</summary>
    public async Task ChooseDeviceTargetAsync()
    {
        var found = new List<DeviceTarget>();
        foreach (var provider in Devices.Providers)
        {
            try
            {
                // Each provider gets 15 seconds to list its devices.
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                // Each device found is paired with its provider as a DeviceTarget.
                found.AddRange((await provider.FindDevicesAsync(timeout.Token)).Select(d => new DeviceTarget(provider, d)));
            }
            catch (Exception ex) { Output.General.WriteLine($"{provider.Name}: couldn't list its devices: {ex.Message}"); }
        }
        // When nothing is found, the Target Manager opens and the status bar says whether any
        // provider exists at all.
        if (found.Count == 0)
        {
            Dock.Show(DeviceManagerToolWindow);
            SetStatus(Devices.Providers.Count == 0 ? "No plugin provides emulators or devices yet" : "No targets found");
            return;
        }
        var choice = await ChooseAsync("Device to run programs on",
            found.Select(t => new ChoiceItem(t.Device.Name, t.Provider.Name, t.Device.Detail)).ToList());
        // The chosen index maps back into found, and SetTarget receives true as its second
        // argument.
        if (choice is { } i) Devices.SetTarget(found[i], true);
    }

    private void AddWatch(string expression)
    {
        Debug.Breakpoints.AddWatch(expression);
        Dock.Show("watch");
    }

    private void LoadPlugins()
    {
        var product = Product.Current;
        // A plugin update installed on the last run becomes the version on disk.
        if (product.Plugins)
        {
            // Plugin updates left pending by the last run are applied before discovery, so the new
            // version is what gets loaded. Each note is logged and shown.
            foreach (var note in PluginManager.Installer.ApplyPending(null))
            {
                Log.Write(note);
                Output.General.WriteLine(note);
            }
        }
        var loader = new PluginLoader();
        // Discovery uses the search paths, the user's disabled list and the edition's allowed
        // plugins. In safe mode the user plugins folder is also passed to the loader.
        _plugins = loader.Discover(PluginSearchPaths, Settings.Current.DisabledPlugins,
            SafeMode ? new[] { Settings.UserPluginsDirectory } : null, null, product.AllowedPlugins).ToList();
        // Plugins the edition doesn't allow are logged and reported, and don't appear in the list.
        foreach (var id in loader.NotAllowed)
        {
            Log.Write($"Plugin {id} isn't loaded: {product.Name} takes only its own plugins");
            Output.General.WriteLine($"Plugin {id} isn't part of {product.Name}, so it isn't loaded.");
        }
        foreach (var plugin in _plugins)
        {
            var description = plugin.Manifest.Name + " " + plugin.Manifest.Version;
            if (plugin.State == PluginState.Loaded)
            {
                // Only plugins that loaded are activated; a plugin whose Activate throws is
                // reported by ActivatePlugin instead of here.
                if (ActivatePlugin(plugin) is not null)
                    Output.General.WriteLine("Loaded plugin " + description);
            }
            else if (plugin.State == PluginState.Failed)
            {
                Output.General.WriteLine("Plugin " + description + " failed to load: " + plugin.Error);
            }
            else if (plugin.State == PluginState.SafeMode)
            {
                Output.General.WriteLine("Plugin " + description + " isn't loaded in safe mode");
            }
            else
            {
                Output.General.WriteLine("Plugin " + description + " is disabled");
            }
        }

        // The Plugins view is given the final list once every plugin has been handled.
        _pluginsView.SetPlugins(_plugins, SafeMode);
    }

    /// <summary>Runs a plugin's Activate, recording what it registered so a later deactivation can take all of it back out.</summary>
    private PluginContext? ActivatePlugin(LoadedPlugin plugin)
    {
        // The context records everything the plugin registers, so it can be retracted later.
        var context = new PluginContext(this, plugin);
        try
        {
            // Instance is used without a null check because only loaded plugins reach this call.
            plugin.Instance!.Activate(context);
            // The context is kept only after a successful activation.
            _pluginContexts[plugin] = context;
            return context;
        }
        catch (Exception ex)
        {
            // After a throw, whatever the plugin had already registered is retracted, its code
            // unloaded and it is marked failed, so a half-activated plugin leaves nothing behind.
            context.Retract();
            plugin.Unload();
            plugin.MarkFailed("Activation failed: " + ex.Message);
            Output.General.WriteLine($"Plugin {plugin.Manifest.Name} {plugin.Manifest.Version} failed to activate: {ex}");
            return null;
        }
    }

    /// <summary>Enables or disables a plugin, updating the user's settings and, if possible, the running IDE.</summary>
    public async Task<bool> SetPluginEnabledAsync(LoadedPlugin plugin, bool enabled)
    {
        // The setting records the intent even when the change can't be applied now; at worst the
        // plugin only turns on or off at the next start.
        var disabled = Settings.Current.DisabledPlugins;
        // Every entry for this id is removed, ignoring case, before one is added back for a
        // disable, so the list never holds duplicates.
        disabled.RemoveAll(id => string.Equals(id, plugin.Manifest.Id, StringComparison.OrdinalIgnoreCase));
        if (!enabled)
            disabled.Add(plugin.Manifest.Id);
        // The setting is saved before the change is applied, so it takes effect at the next start
        // even if applying it now is refused.
        Settings.Save();
        var name = plugin.Manifest.Name;

        if (!enabled)
        {
            // Unloading can be refused while something is running; the method then returns false
            // with the setting already saved.
            if (plugin.State == PluginState.Loaded && !await UnloadPluginAsync(plugin)) return false;
            // A failed plugin never activated, so it is only unloaded.
            if (plugin.State == PluginState.Failed) plugin.Unload(); // a failed load never ran
            SetStatus(name + " is disabled");
        }
        else if (plugin.State is PluginState.Disabled or PluginState.Failed)
        {
            // In safe mode a third-party plugin stays off until a normal start, and the status bar
            // says so.
            if (SafeMode && IsThirdParty(plugin))
                SetStatus(name + " will load when " + Product.Current.Name + " isn't in safe mode");
            else
            {
                PluginLoader.Load(plugin);
                // Activation happens only if loading succeeded; a failed load or activation
                // reports the plugin's error.
                var context = plugin.State == PluginState.Loaded ? ActivatePlugin(plugin) : null;
                if (context is not null)
                {
                    Log.Write("Plugin " + plugin.Manifest.Id + " enabled");
                    // The running IDE is refreshed only for what this plugin contributed.
                    await RefreshAfterPluginChangeAsync(context.Contributes);
                    SetStatus(name + " is enabled");
                }
                else
                    SetStatus(name + " failed to load: " + plugin.Error);
            }
        }
        _pluginsView.SetPlugins(_plugins, SafeMode);
        return true;
    }

    /// <summary>Takes a plugin's contributions out of the running IDE; false while a build, debug session or test run is going.</summary>
    private async Task<bool> UnloadPluginAsync(LoadedPlugin plugin)
    {
        // Unloading is refused while a build, debug session or test run is going, since they may
        // be using the plugin's providers.
        if (Build.IsBusy || Debug.IsActive || Tests.IsBusy)
        {
            await ShowMessageAsync("Plugins", "Stop the build, debug session or test run before turning off " + plugin.Manifest.Name + ".", "OK");
            return false;
        }
        // A failing Deactivate is only logged, so its registrations are still retracted.
        try { plugin.Instance?.Deactivate(); }
        catch (Exception ex) { Log.Write($"Plugin {plugin.Manifest.Id} failed to deactivate: {ex}"); }
        var contributes = PluginContext.Contribution.None;
        // Retraction uses the context recorded at activation; each item that fails to come out is
        // logged.
        if (_pluginContexts.Remove(plugin, out var context))
        {
            contributes = context.Contributes;
            foreach (var failure in context.Retract()) Log.Write($"Removing what {plugin.Manifest.Id} registered: {failure}");
        }
        // Avalonia types are unregistered before Unload, so Avalonia's property registry no longer
        // holds the plugin's types.
        ForgetAvaloniaTypes(plugin);
        // Unload returns a weak reference to the load context, which is used to check whether it
        // was collected.
        var weak = plugin.Unload();
        Log.Write("Plugin " + plugin.Manifest.Id + " disabled");
        await RefreshAfterPluginChangeAsync(contributes);
        // The collection check runs in the background and updates the Plugins view when it ends.
        _ = ConfirmUnloadedAsync(plugin, weak);
        return true;
    }

    /// <summary>
    /// Hands the plugin's Avalonia-derived types to Avalonia's unregister path, so the
    /// plugin's load context can be collected.
    /// </summary>
    internal static void ForgetAvaloniaTypes(LoadedPlugin plugin)
    {
        var context = plugin.LoadContext;
        if (context is null) return;
        // When some types fail to load, the ones that did load are used and the nulls are filtered
        // out.
        var types = context.Assemblies.SelectMany(assembly =>
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { return ex.Types.OfType<Type>().ToArray(); }
        }).Where(typeof(Avalonia.AvaloniaObject).IsAssignableFrom).ToList();
        // Only AvaloniaObject-derived types are handed over; when unregistering fails a note is
        // logged, and the unload carries on.
        if (types.Count > 0 && !Avalonia.AvaloniaPropertyRegistry.Instance.UnregisterByModule(types))
            Log.Write("Plugin " + plugin.Manifest.Id + ": Avalonia couldn't forget its controls, so its code may stay in memory");
    }

    /// <summary>Checks a little later whether an unloaded plugin's context was actually collected, since collection is asynchronous and a leftover reference keeps it alive.</summary>
    private async Task ConfirmUnloadedAsync(LoadedPlugin plugin, WeakReference context)
    {
        // Up to ten tries 200 ms apart, about two seconds, stopping early once the context is
        // gone.
        for (var attempt = 0; attempt < 10 && context.IsAlive; attempt++)
        {
            await Task.Delay(200);
            LoadedPlugin.ClearHostCachesAgain(context);
            // Two collections with pending finalizers run in between, so objects freed by
            // finalizers are collected as well.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
        }
        // The result is recorded on the plugin and shown in the Plugins view.
        plugin.CodeStillLoaded = context.IsAlive;
        Log.Write(context.IsAlive
            ? $"Plugin {plugin.Manifest.Id}: its code is still referenced, so it stays in memory until {Product.Current.Name} restarts"
            : "Plugin " + plugin.Manifest.Id + " unloaded");
        _pluginsView.SetPlugins(_plugins, SafeMode);
    }

    /// <summary>Patches the live IDE after the plugin list changed: project systems, tests and languages re-resolve, and commands and the start page refresh.</summary>
    private async Task RefreshAfterPluginChangeAsync(PluginContext.Contribution contributes)
    {
        // Project systems changing reopens the current root, so a new or removed system takes
        // effect.
        if (contributes.HasFlag(PluginContext.Contribution.ProjectSystems))
            Projects.Open(Workspace.RootPath);
        if (contributes.HasFlag(PluginContext.Contribution.TestProviders))
            Tests.Reset();
        Commands.InvalidateCanExecute();
        _startPage.Refresh();
        // Either a language or a language server change reapplies languages to open documents and
        // restarts the servers.
        if ((contributes & (PluginContext.Contribution.Languages | PluginContext.Contribution.LanguageServers)) != 0)
        {
            Documents.ReapplyLanguages();
            UpdateLanguage();
            await LanguageServers.RestartAsync(Documents.Open);
        }
    }

    /// <summary>After a plugin's new version landed on disk: unloads the running copy, applies the pending install, then loads and activates the now-current version.</summary>
    private async Task<bool> ApplyPluginChangeNowAsync(string id)
    {
        // Only a third-party copy with this id, ignoring case, is replaced.
        var existing = _plugins.FirstOrDefault(p => string.Equals(p.Manifest.Id, id, StringComparison.OrdinalIgnoreCase) && IsThirdParty(p));
        if (existing is not null && existing.State == PluginState.Loaded
            && !await UnloadPluginAsync(existing))
        {
            // Its unload was refused while something runs, so the new version stays pending.
            return false; // the copy stays pending for the next restart
        }
        foreach (var note in PluginManager.Installer.ApplyPending(id))
        {
            Log.Write(note);
            Output.General.WriteLine(note);
        }
        // The old entry leaves the list whether or not a new one can be loaded.
        if (existing is not null) _plugins.Remove(existing);
        // Still pending means the install couldn't be applied now, and it will apply at the next
        // start.
        if (PluginManager.Installer.PendingFor(id) is not null)
        {
            _pluginsView.SetPlugins(_plugins, SafeMode); // still pending: it applies at the next start
            return false;
        }
        var directory = PluginManager.Installer.InstalledDirectory(id);
        if (directory is not null)
        {
            // The ids already in the list go to the loader along with the disabled list and the
            // safe-mode flag.
            var others = new HashSet<string>(_plugins.Select(p => p.Manifest.Id), StringComparer.OrdinalIgnoreCase);
            // A null result adds nothing, and the view is still refreshed below.
            if (PluginLoader.Open(directory, Settings.Current.DisabledPlugins, SafeMode, others, null) is { } updated)
            {
                _plugins.Add(updated);
                // The new copy is activated only if it loaded; then the IDE is refreshed for what
                // it contributes.
                if (updated.State == PluginState.Loaded && ActivatePlugin(updated) is { } context)
                {
                    Output.General.WriteLine("Loaded plugin " + updated.Manifest.Name + " " + updated.Manifest.Version);
                    await RefreshAfterPluginChangeAsync(context.Contributes);
                }
            }
        }
        _pluginsView.SetPlugins(_plugins, SafeMode);
        return true;
    }

    /// <summary>The folder to reopen at startup, when the settings ask for it and it still exists.</summary>
    internal static string? FolderToReopen(IdeSettings settings)
    {
        // Reopening is off unless the setting asks for it.
        if (!settings.ReopenLastWorkspace) return null;
        // A saved session wins over the recent list even when its folder is null, so a session
        // that ended with no folder reopens none.
        var last = settings.Session is { } session ? session.WorkspacePath : settings.RecentWorkspaces.FirstOrDefault();
        // A folder that no longer exists gives null.
        return last is null || !Directory.Exists(last) ? null : last;
    }

    private async Task OpenInitialContentAsync(string[] args, UncleanExit? uncleanExit)
    {
        try
        {
            // Only the first argument is used, after Start has removed the safe-mode switch.
            var target = args.FirstOrDefault();
            // A solution file argument opens its folder, and Prefer makes the project system
            // choose this solution there.
            var solution = target is not null && File.Exists(target) && SolutionFile.IsSolution(target)
                ? Path.GetFullPath(target) : null;
            // With no folder open yet, OpenFolderAsync reaches Workspace.Open without awaiting, so
            // RootPath is already set when the session is compared below.
            if (solution is not null)
            {
                SolutionFile.Prefer(solution);
                OpenFolder(Path.GetDirectoryName(solution)!);
            }
            else if (target is not null && Directory.Exists(target))
                OpenFolder(target);
            else if (FolderToReopen(Settings.Current) is { } folder)
                OpenFolder(folder);
            // Restore the tabs the user had open, in their order; the last active one is opened last.
            var restored = Settings.Current is { RestoreDocuments: true } settings
                           && settings.Session is { } session && string.Equals(session.WorkspacePath, Workspace.RootPath, DocumentService.PathComparison)
                ? session : null;
            // The session is restored only when tab restoring is on and it belongs to the folder
            // now open.
            if (restored is not null)
            {
                // Tabs reopen in their saved order, and files that no longer exist are skipped.
                foreach (var path in restored.Documents.Where(File.Exists))
                    await Documents.OpenAsync(path);
                // The active tab is opened last so it ends up active.
                if (restored.ActiveDocument is { } active && File.Exists(active))
                    await Documents.OpenAsync(active);
            }
            // A plain file given as the argument opens after the restored tabs.
            if (target is not null && File.Exists(target) && solution is null)
                await Documents.OpenAsync(target);
            // With no documents open, the start page is shown.
            if (Documents.Open.Count == 0)
                Dock.ShowStartPage();
            Dock.ShowDocumentWindows();

            // Floating windows need the main window and its screens, so the rest waits for Opened.
            await _windowOpened.Task;

            // The user's floating tool windows and floating documents come back as floating windows.
            if (Settings.Current.Layout?.FloatingWindows is { Count: > 0 } floatingTools)
                Dock.RestoreFloatingToolWindows(floatingTools.Select(FitToScreen));
            // Floating document groups come back only for documents that reopened; paths with no
            // open document are dropped.
            foreach (var saved in restored?.FloatingDocuments ?? [])
            {
                var documents = saved.Items.Select(Documents.FindByPath).OfType<EditorDocument>().ToList();
                var active = saved.Active is null ? null : Documents.FindByPath(saved.Active);
                Dock.Float(documents.Select(d => (IDockable)d.Dockable!).ToList(), FitToScreen(saved), active?.Dockable);
            }
            // Licensing starts only once the window is up.
            await Licensing.StartAsync();

            // An unclean exit takes priority over the startup New Project dialog, which needs an
            // edition that builds, the setting, no folder, no document, no argument, and at least
            // one template.
            if (uncleanExit is not null)
                await ReportUncleanExitAsync(uncleanExit);
            else if (Workspace.RootPath is null && Documents.Open.Count == 0 && target is null
                     && Product.Current is { Building: true, NewProjectOnStartup: true }
                     && Settings.Current.ShowNewProjectOnStartup
                     && ProjectTemplates.Templates.Count > 0)
                await NewProjectAsync();
            // Plugin updates are checked once in the background, only when the feed is configured.
            if (Product.Current.Plugins && Settings.Current.CheckForPluginUpdates && PluginManager.Feed.Length > 0)
                _ = CheckForPluginUpdatesAsync();
            // The daily app update loop starts only when the setting allows it and the install can
            // update itself.
            if (Settings.Current.CheckForAppUpdates && Updates.CanUpdate) _ = CheckForAppUpdatesLoopAsync();
        }
        catch (Exception ex)
        {
            // Any failure while opening the first content is reported rather than lost in the
            // discarded task.
            ReportError(ex);
        }
    }

    /// <summary>A window saved where no screen shows enough of it opens centred over the main window at its saved size; a window still on screen keeps its saved place.</summary>
    private FloatingWindowState FitToScreen(FloatingWindowState saved)
    {
        // A saved window counts as visible when some screen's working area shows at least 100 by
        // 50 pixels of it.
        const int minVisible = 100, minVisibleHeight = 50;
        // Width and height are at least 1 so a zero-size saved window still forms a valid
        // rectangle.
        var bounds = new PixelRect((int)saved.X, (int)saved.Y, Math.Max(1, (int)saved.Width), Math.Max(1, (int)saved.Height));
        // A window that was saved on a screen no longer attached, say at X = 5000, overlaps no
        // working area and is moved.
        if (MainWindow.Screens.All.Any(screen =>
            {
                var overlap = screen.WorkingArea.Intersect(bounds);
                return overlap.Width >= minVisible && overlap.Height >= minVisibleHeight;
            }))
            return saved;
        // Bounds are in device-independent units and Position in pixels, so the size difference is
        // scaled. With a main window 1200 wide, a saved width of 400 and scaling 1.5, the offset
        // is (1200 − 400) × 1.5 / 2 = 600 pixels.
        var scaling = MainWindow.RenderScaling;
        // The offset is never negative, so a window wider than the main one starts at its left
        // edge; size and contents are kept.
        return new FloatingWindowState
        {
            X = MainWindow.Position.X + Math.Max(0, (MainWindow.Bounds.Width - saved.Width) * scaling / 2),
            Y = MainWindow.Position.Y + Math.Max(0, (MainWindow.Bounds.Height - saved.Height) * scaling / 2),
            Width = saved.Width, Height = saved.Height, Items = saved.Items, Active = saved.Active,
        };
    }

    /// <summary>Releasing Ctrl commits the window switcher's choice.</summary>
    private void ObserveCtrlRelease(Window window)
    {
        window.KeyUp += (_, e) =>
        {
            // Releasing either Ctrl key while the switcher is open commits its selection.
            if (e.Key is Key.LeftCtrl or Key.RightCtrl && _switcher.IsOpen)
                _switcher.Commit();
        };
    }

    private string LineText(string path, int line)
    {
        // An open document's text is used first, so previews show unsaved edits.
        var open = Documents.FindByPath(path);
        if (open is not null)
        {
            var document = open.Editor.Document;
            // The line argument is zero-based, while GetLineByNumber is one-based, hence line + 1.
            return line < document.LineCount ? document.GetText(document.GetLineByNumber(line + 1)) : null!;
        }
        // Closed files are read lazily and the line-th line is taken; read errors give null.
        try { return File.ReadLines(path).Skip(line).FirstOrDefault()!; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null!; }
    }

    public async Task NavigateAsync(string path, int line, int column)
    {
        // Only editor documents are moved to the line and column.
        if (await Documents.OpenAsync(path) is EditorDocument document)
            document.GoTo(line, column);
    }

    private void OnGitStatusChanged()
    {
        // File states in the explorer and every command's enabled state follow the new Git status.
        _explorer.RefreshGitStates();
        Commands.InvalidateCanExecute();
        var status = Git.Status;
        // No repository removes both Git status items.
        if (status is null)
        {
            SetStatusItem("git.branch", null);
            SetStatusItem("git.sync", null);
            return;
        }
        // A detached HEAD shows the first seven characters of the commit.
        var branch = status.Branch ?? "(detached at " + status.Commit?[..7] + ")";
        SetStatusItem("git.branch", branch, "Branch: " + branch + (status.Upstream is null ? "\nNo upstream branch" :
            $"\nTracking {status.Upstream}: {status.Ahead} ahead, {status.Behind} behind")
            + $"\n{status.Staged.Count} staged, {status.Unstaged.Count} other change(s)\nClick to switch branch", "git.switchBranch", "branch");
        // Without a branch there is nothing to sync, so the sync item is removed.
        if (status.Branch is null) { SetStatusItem("git.sync", null); return; }
        // While a remote command runs, the item shows progress and has no command.
        if (Git.IsSyncing) { SetStatusItem("git.sync", "Syncing…", "Git is talking to the remote", null, "sync"); return; }
        // A branch without upstream offers Publish; otherwise the item reads, for example, "↓2 ↑1"
        // for two commits to pull and one to push.
        if (status.Upstream is null)
            SetStatusItem("git.sync", "Publish", "Push " + status.Branch + " to the remote and track it", "git.push", "push");
        else
            SetStatusItem("git.sync", $"↓{status.Behind} ↑{status.Ahead}",
                $"{status.Behind} to pull from {status.Upstream}, {status.Ahead} to push\nClick to sync (pull, then push)",
                "git.sync", "sync");
    }

    /// <summary>Shows what one change did: the last commit against the staged blob, or the index against the working file.</summary>
    public async Task ShowDiffAsync(GitChange change)
    {
        var name = Path.GetFileName(change.Path);
        string left, right, leftTitle, rightTitle;
        if (change.Staged)
        {
            // A staged change compares the last commit with the staged blob; a rename reads the
            // old path from HEAD.
            left = await Git.ShowAsync("HEAD", change.OriginalPath ?? change.Path) ?? "";
            // Missing content on either side becomes an empty string.
            right = await Git.ShowAsync("", change.Path) ?? "";
            leftTitle = name + " (last commit)";
            rightTitle = name + " (staged)";
        }
        else
        {
            // For an unstaged change the left side is the index; its title says "staged" when the
            // same file also has staged changes, and "last commit" otherwise.
            var staged = Git.Status?.Staged.Any(c => string.Equals(c.Path, change.Path, DocumentService.PathComparison)) == true;
            left = await Git.ShowAsync("", change.Path) ?? "";
            // A deleted file has an empty right side instead of reading the file.
            right = change.Kind == GitChangeKind.Deleted ? "" : WorkingText(change.Path);
            leftTitle = name + " (" + (staged ? "staged" : "last commit") + ")";
            rightTitle = name + " (working tree)";
        }
        // The staged and working-tree diffs of one file get different ids, so both can be open at
        // once.
        ShowDiff("diff:" + (change.Staged ? "staged" : "worktree") + ":" + change.Path,
            name + " " + (change.Staged ? "(staged)" : "(changes)"), change.Path, leftTitle, rightTitle, left, right);
    }

    /// <summary>Shows a file's commit history.</summary>
    public Task ShowFileHistoryAsync(string path, string? select = null)
    {
        // Files outside the repository only get a status message.
        if (Git.RelativePath(path) is null)
        {
            SetStatus(Path.GetFileName(path) + " isn't in a Git repository.");
            return Task.CompletedTask;
        }
        // Highlighting is resolved from the file's language, so the history view colours its text
        // like the editor.
        var view = new FileHistoryView(Git, path, select,
            Highlighting.Resolve(Languages.FindForFile(path), path)?.Scope, Highlighting);
        Dock.ShowDocument("history:" + path, "History: " + Path.GetFileName(path), view);
        return Task.CompletedTask;
    }

    /// <summary>Opens the UI framework's design surface for the active file, with its code file alongside for event handlers.</summary>
    public async Task ShowDesignerAsync()
    {
        // The active file must map to a UI framework and its design file, possibly another file
        // than the one open.
        if (Documents.Active?.FilePath is not { } path || UiFrameworks.Find(path) is not (var framework, var designFile))
        {
            SetStatus("This file has no design the designer can open.");
            return;
        }
        // The design file, and below the code file, open in the background without becoming the
        // active tab.
        var document = await Documents.OpenInBackgroundAsync(designFile);
        if (document is null) return;
        var codeFile = framework.FindCodeFile(designFile);
        var code = codeFile is null ? null : await Documents.OpenInBackgroundAsync(codeFile);
        var view = new DesignerView(framework, document, code);
        // The Properties window follows the designer's selection.
        view.SelectionChanged += (_, element) =>
        {
            // A cleared selection leaves the last element shown.
            if (element is null) return; // the last selected element stays in Properties
            // Event handlers can be edited only when the framework allows edits and there is a
            // code file.
            var events = framework.CanEdit && code is not null
                ? new PropertiesView.DesignEvents(framework.Events(element), name => view.HandlerOf(element.Id, name),
                    (name, method) => view.SetHandler(element.Id, name, method),
                    name => view.HandlerName(element, name))
                : null;
            _properties.ShowDesign(element, framework.CanEdit
                ? (name, value) =>
                {
                    // A reference with an empty element id resets the property; any other value
                    // sets it.
                    view.ApplyEdits([value is DesignReference { ElementId: "" }
                        ? new ResetPropertyEdit(element.Id, name) : new SetPropertyEdit(element.Id, name, value)]);
                } : null, events);
        };
        // Asking for a handler opens the code file at the handler's offset.
        view.HandlerRequested += (designer, offset) => ShowCode(designer, offset);
        // The tab is named for the code file when the design file is named after it.
        var name = codeFile is not null && Path.GetFileName(designFile)
            .StartsWith(Path.GetFileNameWithoutExtension(codeFile) + ".", StringComparison.OrdinalIgnoreCase)
            ? codeFile : designFile;
        // When the design file is named after the code file, the tab takes the code file's name:
        // "MainWindow.layout.json" beside "MainWindow.cs" starts with "MainWindow.", so the tab
        // reads "MainWindow.cs [Design]".
        Dock.ShowDocument("design:" + designFile, Path.GetFileName(name) + " [Design]", view);
        _toolbox.ShowFor(view);
    }

    /// <summary>The designer most recently shown or activated; the Code and Preview commands act on it.</summary>
    public DesignerView? ActiveDesigner { get; private set; }

    public async Task ShowCodeAsync()
    {
        // An active designer takes priority over the active file.
        if (ActiveDesigner is { } designer)
        {
            ShowCode(designer);
            return;
        }
        // Otherwise the active file's code file opens, unless it is the file already active.
        if (Documents.Active?.FilePath is { } path && UiFrameworks.Find(path) is (var framework, var designFile)
            && framework.FindCodeFile(designFile) is { } codeFile
            && !string.Equals(codeFile, path, StringComparison.OrdinalIgnoreCase))
            await Documents.OpenAsync(codeFile);
    }

    /// <summary>Opens a designer's code file, at a handler's offset when one is given.</summary>
    private void ShowCode(DesignerView designer, int? offset = null)
    {
        // Designs without a code file only get a status message.
        if (designer.Code?.FilePath is not { } codeFile)
        {
            SetStatus("This design has no code file.");
            return;
        }
        // The open and caret move run through the UI thread's dispatcher.
        Ui.Thread.InvokeAsync(async () =>
        {
            await Documents.OpenAsync(codeFile);
            if (offset is { } at)
            {
                // The offset is clamped to the text length before it becomes a line and column, so
                // a stale offset past the end lands at the end.
                var location = designer.Code!.Editor.Document.GetLocation(Math.Min(at, designer.Code.Editor.Document.TextLength));
                designer.Code.GoTo(location.Line, location.Column);
            }
        });
    }

    public void ShowPreview()
    {
        // Only file-backed documents that DocumentPreview recognises get a preview tab.
        if (Documents.Active?.FilePath is not { } path || DocumentPreview.KindOf(path) is not { } kind)
        {
            SetStatus("Preview shows Markdown, HTML and SVG documents.");
            return;
        }
        var view = new DocumentPreviewView(Documents.Active!, kind, file => Documents.OpenAsync(file));
        // The preview tab's id is built from the file path.
        Dock.ShowDocument("preview:" + path, "Preview " + Path.GetFileName(path), view);
    }

    private async Task PreviewFileAsync(string path, bool toSide)
    {
        // A file that fails to open gets no preview.
        if (await Documents.OpenAsync(path) is null) return;
        // The side preview is the Preview tool window; otherwise a tab previews the document just
        // opened, which is now active.
        if (toSide) Dock.Show(PreviewToolWindow);
        else ShowPreview();
    }

    public async Task ToggleBlameAsync()
    {
        // Without Git wiring or an active document, blame does nothing.
        if (Documents.Active is not { } document || _blame is null) return;
        // When the toggle fails, the message says the document needs saving or that its file has
        // no committed history.
        if (!await _blame.ToggleAsync(document))
            SetStatus(document.FilePath is null
                ? "Save the file first."
                : Path.GetFileName(document.FilePath) + " has no committed history to blame.");
    }

    /// <summary>The file's last committed version against its working text.</summary>
    public async Task CompareWithCommitAsync(EditorDocument document)
    {
        if (document.FilePath is not { } path) return;
        // A file missing from HEAD gets a status message instead of a diff.
        var head = await Git.ShowAsync("HEAD", path);
        if (head is null) { SetStatus(Path.GetFileName(path) + " isn't in the last commit."); return; }
        var name = Path.GetFileName(path);
        // The right side is the editor's current text, unsaved edits included.
        ShowDiff("diff:head:" + path, name + " (vs last commit)", path, name + " (last commit)", name + " (current)", head, document.Editor.Text);
    }

    private void ShowDiff(string id, string title, string path,
                          string leftTitle, string rightTitle, string left, string right)
    {
        // Both sides are highlighted with the file's language scope.
        var scope = Highlighting.Resolve(Languages.FindForFile(path), path)?.Scope;
        // The diff offers to open the file only when it exists on disk.
        var view = new DiffView(leftTitle, rightTitle, left, right, scope, Highlighting,
            File.Exists(path) ? () => Documents.OpenAsync(path) : null);
        Dock.ShowDocument(id, title, view);
    }

    private string WorkingText(string path)
    {
        // An open document's text is preferred over the file on disk.
        if (Documents.FindByPath(path) is { } open) return open.Editor.Text;
        // A missing or unreadable file gives an empty string.
        try { return File.Exists(path) ? File.ReadAllText(path) : ""; }
        catch (IOException) { return ""; }
    }

    public async Task SwitchBranchAsync()
    {
        var status = Git.Status;
        // Without Git status there is nothing to list; the status bar gives the reason Git
        // reports, or "No Git repository.".
        if (status is null) { SetStatus(Git.Unavailable ?? "No Git repository."); return; }
        var branches = await Git.BranchesAsync();
        // Item 0 is always Create New Branch, so a branch's index in the list is one less than its
        // choice.
        var items = new List<ChoiceItem> { new("+ Create New Branch…", "from " + (status.Branch ?? "the current commit"), null) };
        items.AddRange(branches.Select(b => new ChoiceItem(b.Name, b.Remote ? "remote" : null, b.Name == status.Branch ? "current" : null)));
        if (await ChooseAsync("Switch to branch", items) is not { } choice) return;
        if (choice == 0) { await CreateBranchAsync(); return; }
        var (name, remote) = branches[choice - 1];
        // Choosing the current branch does nothing.
        if (name == status.Branch) return;
        var result = await Git.SwitchAsync(name, remote);
        // A null result means Git couldn't be started.
        if (result is null || !result.Succeeded)
            await ShowMessageAsync("Switch Branch", result?.Message ?? "Git couldn't be started.", "OK");
        else
            SetStatus("Switched to " + (Git.Status?.Branch ?? name));
    }

    public async Task CreateBranchAsync()
    {
        if (Git.Status is null) return;
        // The name is trimmed; a cancelled prompt or a blank name creates nothing.
        if (await PromptAsync("New Branch", "Branch name (it starts from the current commit and becomes the current branch):") is not { } name || (name = name.Trim()).Length == 0)
            return;
        var result = await Git.CreateBranchAsync(name);
        if (result is null || !result.Succeeded)
            await ShowMessageAsync("New Branch", result?.Message ?? "Git couldn't be started.", "OK");
        else
            SetStatus("Created and switched to " + name);
    }

    /// <summary>Refetch from the remote; true when the fetch worked.</summary>
    public async Task<bool> FetchAsync()
    {
        // Fetch needs a repository, an idle Git and a remote, but not a branch.
        if (await CanSyncAsync("Fetch", needsBranch: false) is null) return false;
        // The message counts the commits to pull when there is an upstream and the branch is
        // behind.
        return await RunSyncAsync("Fetch", () => Git.FetchAsync(),
            status => status is { Upstream: not null, Behind: > 0 } ? $"Fetched: {status.Behind} commit(s) to pull" : "Fetched");
    }

    public async Task<bool> PullAsync()
    {
        var status = await CanSyncAsync("Pull", needsBranch: true);
        if (status is null) return false;
        // A branch with no upstream has nothing to pull.
        if (status.Upstream is null)
        {
            await ShowMessageAsync("Pull", "'" + status.Branch + "' isn't on the remote yet, so there's nothing to pull. Push it to publish it.", "OK");
            return false;
        }
        return await RunSyncAsync("Pull", () => Git.PullAsync(), s => "Pulled from " + s?.Upstream);
    }

    public async Task<bool> PushAsync()
    {
        var status = await CanSyncAsync("Push", needsBranch: true);
        if (status is null) return false;
        // With an upstream, a plain push is enough.
        if (status.Upstream is not null)
            return await RunSyncAsync("Push", () => Git.PushAsync(null), s => "Pushed to " + s?.Upstream);
        string remote;
        var remotes = await Git.RemotesAsync();
        // With exactly one remote, publishing only needs a yes.
        if (remotes.Count == 1)
        {
            if (await ShowMessageAsync("Publish Branch", $"'{status.Branch}' isn't on the remote yet. Publish it to {remotes[0]} and track it?", "_Publish", "Cancel") != "Publish") return false;
            remote = remotes[0];
        }
        else
        {
            // With several remotes the user picks one, and "origin" gets a hint. CanSyncAsync has
            // already checked that at least one exists.
            var items = new List<ChoiceItem>();
            items.AddRange(remotes.Select(r => new ChoiceItem(r, r == "origin" ? "the usual remote" : null, null)));
            if (await ChooseAsync("Publish '" + status.Branch + "' to", items) is not { } choice) return false;
            remote = remotes[choice];
        }
        // The message names the new upstream, or the chosen remote when no status is available.
        return await RunSyncAsync("Publish Branch", () => Git.PushAsync(remote), s => "Published " + status.Branch + " to " + (s?.Upstream ?? remote));
    }

    /// <summary>Pull, then push what's left; true when both worked.</summary>
    public async Task<bool> SyncAsync()
    {
        // A pull runs only when the branch is behind its upstream; a failed pull stops before
        // pushing.
        if (Git.Status is { Upstream: not null, Behind: > 0 } && !await PullAsync()) return false;
        // The status is read again after the pull; nothing to push ends with an up-to-date
        // message.
        if (Git.Status is { Upstream: not null, Ahead: 0 }) { SetStatus(Git.Status.Branch + " is up to date with " + Git.Status.Upstream + "."); return true; }
        // Otherwise the push runs, which also publishes a branch without upstream.
        return await PushAsync();
    }

    /// <summary>Gates a remote command: null after reporting why not (no repository, busy, detached, no remote).</summary>
    private async Task<GitStatus?> CanSyncAsync(string title, bool needsBranch)
    {
        // The checks run in order: repository, no remote command already running, a branch when
        // required, then at least one remote.
        var status = Git.Status;
        if (status is null) { SetStatus(Git.Unavailable ?? "No Git repository."); return null; }
        if (Git.IsSyncing) { SetStatus("Git is already talking to the remote."); return null; }
        if (needsBranch && status.Branch is null)
        {
            await ShowMessageAsync(title, "You're not on a branch (detached HEAD). Switch to a branch first.", "OK");
            return null;
        }
        // Asking Git for remotes is the only check that waits.
        if ((await Git.RemotesAsync()).Count == 0)
        {
            await ShowMessageAsync(title, "This repository has no remote. Add one in the Terminal (git remote add origin <url>), then try again.", "OK");
            return null;
        }
        return status;
    }

    /// <summary>Runs one Git remote command with its output in the Git pane; true on success.</summary>
    private async Task<bool> RunSyncAsync(string title, Func<Task<GitResult?>> operation, Func<GitStatus?, string> done)
    {
        var pane = Output.GetPane("Git");
        // The Git pane collects every remote command's output in sequence; it is not cleared.
        pane.WriteLine(title + "…");
        SetStatus(title + "…");
        var result = await operation();
        // A null result means Git couldn't be started.
        if (result is null) { await ShowMessageAsync(title, "Git couldn't be started.", "OK"); return false; }
        // Standard output and error are written only when they contain more than whitespace.
        foreach (var text in new[] { result.Output, result.Error }.Where(t => t.Trim().Length > 0))
            pane.WriteLine(text.TrimEnd());
        // The success message is built from the status after the command.
        if (result.Succeeded) { SetStatus(done(Git.Status)); return true; }
        pane.WriteLine($"{title} failed (exit code {result.ExitCode}).");
        // Explain may add an explanation for known failures, shown above Git's own message.
        var explanation = GitService.Explain(result);
        var answer = await ShowMessageAsync(title, explanation is null ? result.Message : explanation + "\n\n" + result.Message, "OK", "Show _Output");
        // The pane is shown only when the user asks for it.
        if (answer == "Show Output") pane.Activate();
        return false;
    }

    private void OnWorkspaceChanged()
    {
        // Each part tied to the root gets the new folder, or null when it was closed.
        _explorer.SetRoot(Workspace.RootPath);
        BuildTargets.SetRoot(Workspace.RootPath);
        Debug.Breakpoints.SetRoot(Workspace.RootPath);
        // Git watches the folder only in editions with Git.
        Git.SetFolder(Product.Current.Git ? Workspace.RootPath : null);
        Tests.Reset();
        Projects.Open(Workspace.RootPath);
        // Language servers restart in the background for the open documents.
        _ = LanguageServers.RestartAsync(Documents.Open);
        _startPage.Refresh();
        UpdateTitle();
        Commands.InvalidateCanExecute();
        SetStatus(Workspace.RootPath is null ? "Project folder closed" : "Opened " + Workspace.RootPath);
    }

    /// <summary>The active document changed: follow it with the caret position, Properties and the outline.</summary>
    private void OnActiveDocumentChanged()
    {
        // The old editor's caret handler is removed, so only the active editor drives the caret
        // display.
        if (_caretSource is not null)
            _caretSource.Editor.TextArea.Caret.PositionChanged -= OnCaretMoved;
        _caretSource = Documents.Active;
        if (_caretSource is not null)
        {
            _caretSource.Editor.TextArea.Caret.PositionChanged += OnCaretMoved;
            // Properties follow the active file.
            _properties.Show(_caretSource.FilePath);
        }
        // The outline is refreshed even with no active document, when the structure is built from
        // null.
        _outline.Show(Intelligence.StructureFor(_caretSource));
        UpdateCaret();
        UpdateLanguage();
        UpdateTitle();
        Commands.InvalidateCanExecute();
    }

    private void OnCaretMoved(object? sender, EventArgs e)
    {
        UpdateCaret();
    }

    /// <summary>Shows the active document's caret line and column on the status bar.</summary>
    private void UpdateCaret()
    {
        var caret = _caretSource?.Editor.TextArea.Caret;
        // With no active document the caret text is empty; otherwise it reads like "Ln 12, Col 5".
        _window.CaretText.Text = caret is null ? "" : $"Ln {caret.Line}, Col {caret.Column}";
    }

    /// <summary>The language status-bar item mirrors the active document's language.</summary>
    private void UpdateLanguage()
    {
        // With no active document the language text is empty.
        _window.LanguageText.Text = Documents.Active?.LanguageName ?? "";
    }

    /// <summary>
    /// The window title: the active document (with unsaved-changes mark), then the folder,
    /// then the product.
    /// </summary>
    private void UpdateTitle()
    {
        var parts = new List<string>();
        // An unsaved document gets " *" after its title.
        if (Documents.Active is { } document)
            parts.Add(document.IsDirty ? document.Title + " *" : document.Title);
        // The folder part is its last name, with any trailing separator trimmed first.
        if (Workspace.RootPath is { } root)
            parts.Add(Path.GetFileName(root.TrimEnd(Path.DirectorySeparatorChar)));
        parts.Add(SafeMode ? Product.Current.Name + " (Safe Mode)" : Product.Current.Name);
        // The parts are joined by " - ", for example "Program.cs * - app - Product (Safe Mode)".
        _window.Title = string.Join(" - ", parts);
    }

    private async Task OpenUserPluginsFolderAsync()
    {
        // The folder is created so the launcher can open it even before any plugin is installed.
        Directory.CreateDirectory(Settings.UserPluginsDirectory);
        await Ui.Launcher.OpenFolderAsync(Settings.UserPluginsDirectory);
    }

    /// <summary>Closing the main window runs the shutdown first; it closes the window itself once that's done.</summary>
    private void OnMainWindowClosing(object? sender, WindowClosingEventArgs e)
    {
        // The close issued at the end of ShutdownAsync passes through here.
        if (_closeConfirmed) return;
        // Every other close is cancelled, and the asynchronous shutdown closes the window itself
        // when it finishes.
        e.Cancel = true;
        _ = ShutdownAsync();
    }

    private void OnFloatingWindowClosing(object? sender, WindowClosingEventArgs e)
    {
        // Owner-closing and application-shutdown closes are remembered, so the guard passes them
        // to the IDE shutdown.
        if (!_closeConfirmed && e.CloseReason is WindowCloseReason.OwnerWindowClosing or WindowCloseReason.ApplicationShutdown)
            _ownerIsClosing = true;
    }

    /// <summary>A floating window closes only once its unsaved documents are settled; when the application is closing, the shutdown takes over.</summary>
    private bool CanCloseFloatingWindow(IDockWindow window)
    {
        // After the shutdown finishes, floating windows close freely.
        if (_closeConfirmed) return true;
        // A floating window closing along with the application starts the full shutdown, which
        // settles every document, and its own close is refused.
        if (_ownerIsClosing)
        {
            Log.Write("Floating window close deferred to IDE shutdown");
            _ownerIsClosing = false;
            Ui.Thread.Post(() => _ = ShutdownAsync());
            return false;
        }
        // The window's documents are those whose dock root is this window's layout.
        var documents = Documents.Open.Where(d => ReferenceEquals(DockHost.FindRoot(d.Dockable), window.Layout)).ToList();
        // With nothing that needs a save prompt, the window may close now.
        if (!documents.Any(Documents.NeedsSavePrompt)) return true;
        Log.Write($"Floating window has {documents.Count(Documents.NeedsSavePrompt)} unsaved document(s); asking first");
        // The prompts run after this refusal; the window closes itself once its documents are
        // settled, and stays open if the user cancels.
        Ui.Thread.Post(async () =>
        {
            if (await Documents.CloseManyAsync(documents))
            {
                Log.Write("Closing floating window after its documents were settled");
                window.Exit();
            }
        });
        return false;
    }

    private void ShowBusy(bool busy)
    {
        // Every desktop window gets the overlay; without a desktop lifetime only the main window
        // does.
        IReadOnlyList<Window> windows = Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop
            ? desktop.Windows : [_window];
        // The list is copied before the loop, as a snapshot of the windows.
        foreach (var window in windows.ToList())
        {
            if (busy) BusyOverlay.Show(window);
            else BusyOverlay.Hide(window);
        }
    }

    public Task QuitAsync() => ShutdownAsync();

    /// <summary>Saves the session, closes the documents (the user may cancel), stops the debugger, terminals, language servers and plugins, saves the settings, then closes the window; a pending restart or update runs last.</summary>
    private async Task ShutdownAsync()
    {
        // A second request while one is running is ignored.
        if (_shuttingDown) return;
        _shuttingDown = true;
        Log.Write($"Shutdown requested with {Documents.Open.Count} document(s) open");
        try
        {
            // The session is captured before the documents close, since closing them empties the
            // open list.
            var session = new WorkspaceSession
            {
                WorkspacePath = Workspace.RootPath,
                Documents = Documents.Open.Select(d => d.FilePath).OfType<string>().ToList(),
                ActiveDocument = Documents.Active?.FilePath,
            };
            // Each floating window keeps its file-backed documents; a window with none is left out
            // of the session.
            foreach (var (state, dockables, active) in Dock.FloatingWindows())
            {
                var paths = dockables.Select(Documents.FindByDockable).Select(d => d?.FilePath).OfType<string>().ToList();
                if (paths.Count == 0) continue;
                state.Items = paths;
                state.Active = active is null ? null : Documents.FindByDockable(active)?.FilePath;
                session.FloatingDocuments.Add(state);
            }
            // The layout is captured before closing too, while every tab is still in place.
            var layout = Dock.CaptureState();
            // The busy overlay goes up early only when no document will prompt, so it never covers
            // a save question.
            if (!Documents.Open.Any(Documents.NeedsSavePrompt))
                ShowBusy(true);
            SetStatus("Closing documents…");
            // When the user cancels, every shutdown flag, the restart arguments and the pending
            // update are cleared, so the IDE carries on as before.
            if (!await Documents.CloseAllAsync())
            {
                Log.Write("Shutdown cancelled by the user");
                MacQuit.Answer(false);
                ShowBusy(false);
                SetStatus("Ready");
                _shuttingDown = false;
                _restartArguments = null;
                _afterShutdown = null;
                _installingUpdate = false;
                return;
            }
            // From here on the shutdown can't be cancelled.
            ShowBusy(true);
            SetStatus("Stopping the debugger and terminals…");
            // The debugger stops before the terminals, Git and language servers.
            await Debug.StopAsync();
            _terminal?.KillAll();
            _changeBars?.Dispose();
            Git.Dispose();
            SetStatus("Stopping language servers…");
            await LanguageServers.ShutdownAsync();
            // Loaded plugins are deactivated; a failure is traced and doesn't stop the rest.
            foreach (var plugin in _plugins.Where(p => p.State == PluginState.Loaded))
            {
                try { plugin.Instance?.Deactivate(); }
                catch (Exception ex) { Trace.WriteLine($"Plugin {plugin.Manifest.Id} failed to deactivate: {ex}"); }
            }
            SetStatus("Saving settings…");
            // The session and layout captured earlier are saved last.
            Settings.Current.Session = session;
            Settings.Current.Layout = layout;
            Settings.Save();
        }
        catch (Exception ex)
        {
            // Any error in the steps above is traced, and the shutdown still finishes below.
            Trace.WriteLine($"Error while closing: {ex}");
        }
        // The crash reporter's session is ended on every completed shutdown, even after an error
        // above.
        _crashes.EndSession();
        // The new instance starts only now, after the documents are closed and the settings saved.
        if (_restartArguments is { } arguments)
            StartNewInstance(arguments);
        // An update's after-shutdown action runs after the restart; a failure there is only
        // logged.
        if (_afterShutdown is { } after)
        {
            try { after(); }
            catch (Exception ex) { Log.Write($"Could not start the update: {ex}"); }
        }
        // The flag lets this final close pass OnMainWindowClosing and any floating-window guard.
        _closeConfirmed = true;
        MacQuit.Answer(true);
        _window.Close();
    }

    private static void StartNewInstance(string[] arguments)
    {
        try
        {
            // Each argument goes into ArgumentList separately, so paths with spaces reach the new
            // process unchanged.
            var start = new ProcessStartInfo(AppInstance.Executable) { UseShellExecute = false };
            foreach (var argument in arguments)
                start.ArgumentList.Add(argument);
            // A failure to start the new process is only logged; this instance exits regardless.
            Process.Start(start);
            Log.Write("Started a new instance: " + string.Join(' ', arguments));
        }
        catch (Exception ex)
        {
            Log.Write($"Could not restart MelvoDex: {ex}");
        }
    }

    /// <summary>A project's property values as the options dialog edits them; only the values that differ are kept as changes.</summary>
    private sealed class ProjectPropertyValues : IOptionValues
    {
        private readonly IProjectProperties _source;

        public ProjectPropertyValues(IProjectProperties properties)
        {
            _source = properties;
        }

        /// <summary>
        /// Keys are the option keys, compared ordinally; this dictionary is what SaveAsync
        /// receives.
        /// </summary>
        public Dictionary<string, object?> Changes { get; } = new(StringComparer.Ordinal);

        /// <summary>
        /// Values are read from the project properties themselves, not from Changes.
        /// </summary>
        public object? GetValue(OptionDefinition option) => _source.GetValue(option.Key);

        public bool SetValue(OptionDefinition option, object? value)
        {
            // A value equal to the project's own value records nothing and returns false.
            if (Equals(_source.GetValue(option.Key), value)) return false;
            Changes[option.Key] = value;
            return true;
        }
    }

    /// <summary>Dialogs that wait for the main window to have opened before they're shown.</summary>
    private sealed class WhenOpenDialogs : IDialogs
    {
        private readonly Task _opened;
        private readonly IDialogs _dialogs;

        public WhenOpenDialogs(Task opened, IDialogs dialogs)
        {
            _opened = opened;
            _dialogs = dialogs;
        }

        public async Task<string?> ShowMessageAsync(string title, string message, params string[] buttons)
        {
            // Each dialog waits for the main window to have opened before passing the call on.
            await _opened;
            return await _dialogs.ShowMessageAsync(title, message, buttons);
        }

        public async Task<string?> PromptAsync(string title, string message, string initial = "", string okLabel = "OK", bool exact = false)
        {
            // Prompts wait the same way, and every argument is passed through unchanged.
            await _opened;
            return await _dialogs.PromptAsync(title, message, initial, okLabel, exact);
        }
    }
}
