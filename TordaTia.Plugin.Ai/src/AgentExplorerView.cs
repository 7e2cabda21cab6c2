using System.Collections.ObjectModel;
using System.Text;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Threading;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Ai;

/// <summary>
/// Chat with a registered agent about the project and what's in focus. An answer streams in under
/// its agent as the agent writes it. The agent may edit files or run commands only while the lock
/// allows it.
/// </summary>
internal sealed partial class AgentExplorerView : DockPanel
{
    // A file in focus or the editor's other tabs is sent along with every question, so a large one
    // is cut down before then. An agent that needs the rest can read the project like any other
    // file.
    private const int MaxFocusCharacters = 40000;

    private readonly IPluginContext _context;
    private readonly AgentStore _store;
    private readonly WorkspaceTools _tools;

    // Agent Explorer's own widgets.
    private readonly ObservableCollection<RegisteredAgent> _agents =
        new ObservableCollection<RegisteredAgent>();
    private readonly ComboBox _agentList = new ComboBox
    {
        HorizontalAlignment = HorizontalAlignment.Stretch,
        VerticalAlignment = VerticalAlignment.Center,
    };
    private readonly DockPanel _chooser = new DockPanel { Margin = new Thickness(8, 2, 8, 4) };
    private readonly TextBlock _noAgents = new TextBlock
    {
        Text = "No agents yet. Register one to chat with it about your project.",
        TextWrapping = TextWrapping.Wrap,
        Opacity = 0.7,
        Margin = new Thickness(8, 4),
    };
    private readonly StackPanel _transcript = new StackPanel { Spacing = 10, Margin = new Thickness(8) };
    private readonly ScrollViewer _scroller = new ScrollViewer
    {
        HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
    };
    // What the next question will be sent along with, shown above the box so nothing about what's
    // in focus is hidden; selecting or editing text is what changes it, so the box reports back.
    private readonly TextBlock _contextLine = new TextBlock
    {
        FontSize = 11,
        Opacity = 0.65,
        TextTrimming = TextTrimming.CharacterEllipsis,
        Margin = new Thickness(8, 4, 8, 2),
    };
    private const string AskPlaceholder =
        "Ask about the project or what's selected (Enter to send, Shift+Enter for a new line)";

    private readonly TextBox _input = new TextBox
    {
        AcceptsReturn = true,
        TextWrapping = TextWrapping.Wrap,
        MinHeight = 56,
        MaxHeight = 160,
        PlaceholderText = AskPlaceholder,
    };
    private readonly Button _send;
    private readonly Button _stop;
    private readonly Button _edit;
    private readonly Button _remove;
    private readonly ToggleButton _formatted = new ToggleButton();
    private readonly ToggleButton _lock = new ToggleButton();

    private readonly AgentPermissions _permissions = new AgentPermissions();
    private readonly DispatcherTimer _expiry = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };

    // Which agent the open conversation is with. A new one is only offered, and started after a
    // confirmation, when the selection moves to a different agent or New Chat is chosen.
    private RegisteredAgent? _chatAgent;
    private bool _hasMessages;

    // Setting Agent Explorer up, including the selection that loading carries over: that selection
    // is the agent, not moving to one.
    private bool _restoringAgent;

    // The conversation with the agent, opened on the first message and kept until a new one is
    // asked for, the agent changes or its plugin is switched off.
    private IChatSession? _session;
    private IAgentKind? _sessionKind;
    private CancellationTokenSource? _running;
    private readonly List<AnswerView> _answers = new List<AnswerView>();

    public AgentExplorerView(IPluginContext context, AgentStore store)
    {
        _context = context;
        _store = store;
        // This view's own file tools, permitted through the editor rather than the disk: an agent
        // may act on a file that's open and unsaved.
        _tools = new WorkspaceTools(() => context.Workspace.RootPath, _permissions, new EditorFiles(context.Documents), new CommandHost(this));

        var toolbar = new ToolWindowToolbar(context.Shell);
        toolbar.AddAction("add", "Register", "Register an agent").Click +=
            async (_, _) => await RegisterAsync();
        _edit = toolbar.AddAction("settings", "Edit", "Edit the selected agent: its name, model, effort and key");
        _edit.Click += async (_, _) => await EditAsync();
        _remove = toolbar.AddAction("delete", "Remove", "Remove the selected agent");
        _remove.Click += async (_, _) => await RemoveAsync();
        toolbar.AddAction("chat", "New Chat", "Start a new conversation").Click +=
            async (_, _) => { if (await ConfirmNewChatAsync()) NewChat(); };

        // Display the agent's answers as formatted Markdown; without the formatting library the raw
        // text is shown.
        _formatted.Content = context.Shell.CreateIcon("markdown") ?? new TextBlock { Text = "MD" };
        // The formatted choice is stored, so it carries over between sessions.
        _formatted.IsChecked = _store.ShowsFormatted;
        _formatted.IsCheckedChanged += (_, _) =>
        {
            var shown = _formatted.IsChecked == true;
            _store.ShowsFormatted = shown;
            // Answers already shown switch too, not just new ones.
            foreach (var answer in _answers) answer.SetFormatted(shown);
        };

        _lock.Click += async (_, _) => await ToggleLockAsync();
        // Posted, so these handlers run on the UI thread whichever thread raises the event.
        _permissions.Changed += (_, _) => Dispatcher.UIThread.Post(PermissionsChanged);
        context.Agents.KindsChanged += (_, _) => Dispatcher.UIThread.Post(KindsChanged);

        // Once the time the user allowed has passed, the lock goes back on by itself. Nothing is
        // taken back: an edit already made stays.
        _expiry.Tick += (_, _) =>
        {
            // The timer ticks every second but only acts once the allowed time has passed.
            if (!_permissions.HasExpired) return;
            _permissions.Lock();
            _context.Shell.SetStatus("Agent Explorer locked: the time allowed for changes is up");
        };

        toolbar.AddRight(_lock);
        toolbar.AddRight(_formatted, "Show answers as formatted Markdown");

        ShowLock();

        DockPanel.SetDock(toolbar, Dock.Top);
        Children.Add(toolbar);

        _agentList.ItemsSource = _agents;
        // A null item gets an empty Panel instead of a row.
        _agentList.ItemTemplate = new FuncDataTemplate<RegisteredAgent>((RegisteredAgent agent, INameScope _) =>
            agent is null ? new Panel() : AgentRow(agent), supportsRecycling: false);
        _agentList.SelectionChanged += (_, _) => AgentChanged();
        AutomationProperties.SetName(_agentList, "Agent");
        ToolTip.SetTip(_agentList, "The agent to chat with");

        var agentLabel = new TextBlock
        {
            Text = "Agent:",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0),
        };
        DockPanel.SetDock(agentLabel, Dock.Left);
        _chooser.Children.Add(agentLabel);
        _chooser.Children.Add(_agentList);

        var use = new StackPanel();
        use.Children.Add(_chooser);
        use.Children.Add(_noAgents);
        use.Children.Add(new Separator { Margin = new Thickness(0, 2) });
        DockPanel.SetDock(use, Dock.Top);
        Children.Add(use);

        _send = new Button { Content = "_Send", MinWidth = 70, HorizontalContentAlignment = HorizontalAlignment.Center };
        _send.Click += async (_, _) => await SendAsync();
        _stop = new Button
        {
            Content = "Stop",
            MinWidth = 70,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            IsVisible = false,
        };
        _stop.Click += (_, _) => _running?.Cancel();
        // Tunnel routing runs this before the TextBox's own handler, which would otherwise insert
        // a newline for Enter because AcceptsReturn is set.
        _input.AddHandler(InputElement.KeyDownEvent, async (_, e) =>
        {
            // Enter sends the question; Shift+Enter starts a new line, as in a chat application.
            if (e.Key == Key.Enter && e.KeyModifiers == KeyModifiers.None)
            {
                e.Handled = true;
                await SendAsync();
            }
        }, RoutingStrategies.Tunnel);

        _input.GotFocus += (_, _) => UpdateContextLine();

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(8, 4, 8, 8),
        };
        actions.Children.Add(_stop);
        actions.Children.Add(_send);
        var compose = new StackPanel();
        compose.Children.Add(_contextLine);
        compose.Children.Add(new Border { Margin = new Thickness(8, 0), Child = _input });
        compose.Children.Add(actions);
        DockPanel.SetDock(compose, Dock.Bottom);
        Children.Add(compose);

        _scroller.Content = _transcript;
        Children.Add(_scroller);

        context.Documents.ActiveDocumentChanged += (_, _) => UpdateContextLine();
        context.Workspace.RootChanged += (_, _) =>
        {
            // Permissions given for one project don't carry over to another.
            _permissions.Lock();
            UpdateContextLine();
        };

        Reload();
        UpdateContextLine();
    }

    RegisteredAgent? Selected => _agentList.SelectedItem as RegisteredAgent;

    void Reload(string? select = null)
    {
        var keep = select ?? Selected?.Id;
        // The flag is raised before the list is cleared, because clearing, refilling and selecting
        // each raise SelectionChanged, and none of them is the user moving to another agent. The
        // finally lowers it even when loading throws.
        _restoringAgent = true;
        try
        {
            _agents.Clear();
            foreach (var agent in _store.Load()) _agents.Add(agent);
            // The kept id may no longer be in the list, for example after a removal. Then the
            // first agent is chosen, or nothing when the list is empty.
            _agentList.SelectedItem = _agents.FirstOrDefault(a => a.Id == keep) ?? _agents.FirstOrDefault();
        }
        finally
        {
            _restoringAgent = false;
        }
        _noAgents.IsVisible = _agents.Count == 0;
        _chooser.IsVisible = _agents.Count > 0;
        // This runs after the flag is down, so a reloaded list still gets compared with the open
        // conversation's agent.
        AgentChanged();
    }

    void AgentChanged()
    {
        ShowPlaceholder();
        // Edit, Remove and Send need a selected agent, and Send also needs no answer to be
        // running.
        _edit.IsEnabled = _remove.IsEnabled = Selected is not null;
        _send.IsEnabled = Selected is not null && _running is null;

        // Moving back to the agent a conversation is already open with isn't a change of subject.
        if (_restoringAgent || Selected == _chatAgent) return;
        // A conversation that was asked for is ended before another agent's begins, after the
        // confirmation that releases it. The selection is put back when the answer is no.
        if (_hasMessages && _chatAgent is { } previous && _agents.Contains(previous))
        { _ = SwitchAgentAsync(previous); return; }
        // An agent selected before any question is asked just takes the question.
        NewChat();
    }

    async Task SwitchAgentAsync(RegisteredAgent previous)
    {
        // Starting another conversation takes the one that's open, so it's confirmed before it
        // happens. Cancelling puts the selection back on the agent the conversation is with.
        if (await ConfirmNewChatAsync()) NewChat();
        else
        {
            // The selection is restored under the flag so that putting it back doesn't start a
            // second confirmation. AgentChanged then refreshes the buttons and placeholder, and
            // returns early because Selected is the conversation's agent again.
            _restoringAgent = true;
            try { _agentList.SelectedItem = previous; }
            finally { _restoringAgent = false; }
            AgentChanged();
        }
    }

    /// <summary>
    /// Asks before a new conversation replaces one that's under way, and says whose reply is still
    /// coming when one is. False on Cancel.
    /// </summary>
    async Task<bool> ConfirmNewChatAsync()
    {
        var warning = NewChatQuestion(_chatAgent?.Name, _hasMessages, _running is not null);
        return warning is null || await _context.Shell.ShowMessageAsync(
            "New Chat", warning, new[] { "_New Chat", "Cancel" }) == "New Chat";
    }

    /// <summary>
    /// What is asked before a new conversation replaces one that's under way, with the reply still
    /// coming stopped when there is one, or null when there's nothing to replace.
    /// </summary>
    internal static string? NewChatQuestion(string? agent, bool hasMessages, bool answering)
    {
        // Null means the caller goes ahead without asking. For example, ("Reviewer", true, true)
        // gives "Clear this conversation with Reviewer and start a new one? It can't be brought
        // back. The answer still coming is stopped."
        if (!hasMessages) return null;
        var about = agent is null ? "this conversation" : $"this conversation with {agent}";
        var stopping = answering ? " The answer still coming is stopped." : "";
        return $"Clear {about} and start a new one? It can't be brought back.{stopping}";
    }

    /// <summary>
    /// The set of agent kinds changed: a conversation whose kind is gone (its plugin was switched
    /// off) is stopped, and the list is refilled.
    /// </summary>
    void KindsChanged()
    {
        if (_sessionKind is { } kind && !AgentStore.Kinds.Contains(kind))
        {
            // The stream is cancelled before the session is ended, so it stops first.
            _running?.Cancel();
            EndSession();
            _transcript.Children.Add(Note((_chatAgent?.Name ?? "The agent") +
                " was stopped: the plugin it's from was disabled."));
            ScrollToEnd();
        }
        Reload();
    }

    /// <summary>
    /// Closes the conversation with the agent, if one is open. The close runs in the background,
    /// and a failure is written to the General pane.
    /// </summary>
    public void EndSession()
    {
        var ended = _session;
        if (ended is IAsyncDisposable stopping)
            _ = Task.Run(async () =>
            {
                try { await stopping.DisposeAsync(); }
                catch (Exception ex) { _context.Output.GetPane("General")
                    .WriteLine("Agent Explorer: closing a conversation: " + ex.Message); }
            });
        _session = null;
        _sessionKind = null;
    }

    /// <summary>
    /// Stops an answer still being written and closes the conversation, waiting a few seconds at
    /// most for it to close.
    /// </summary>
    public void Shutdown()
    {
        _running?.Cancel();
        var ended = _session;
        if (ended is IAsyncDisposable stopping)
            try
            {
                // DisposeAsync runs on a pool thread, so its awaits don't need the UI thread this
                // Wait is blocking. After 5 seconds Wait returns false and disposal carries on
                // unobserved. A disposal that throws surfaces as an AggregateException, which is
                // dropped.
                Task.Run(() => stopping.DisposeAsync().AsTask()).Wait(TimeSpan.FromSeconds(5));
            }
            catch (AggregateException) { }
        _session = null;
        _sessionKind = null;
    }

    /// <summary>
    /// Starts a fresh conversation with the selected agent. Edits it already made stay in the
    /// files.
    /// </summary>
    public void NewChat()
    {
        // The order matters. The running answer is cancelled before its session is closed, and
        // fields are reset only after that.
        _running?.Cancel();
        // An unlock granted for this chat only ends with it.
        if (_permissions.ChatOnly) _permissions.Lock();
        EndSession();
        _chatAgent = Selected;
        _hasMessages = false;
        _transcript.Children.Clear();
        _answers.Clear();
        if (Selected is { } agent)
            _transcript.Children.Add(Note($"New chat with {agent.Name} ({ModelName(agent)}). It sees the open project and what's selected, and can read the project's files. It changes files or runs commands only while you allow it with the lock above." + (AgentStore.Kind(agent.Kind)?.Caveat is { } cav ? " " + cav : "")));
    }

    // "Unlock": how the agent may act on the project this time. Locking again doesn't take back
    // what's already been done.
    async Task ToggleLockAsync()
    {
        if (_permissions.IsUnlocked)
        {
            _permissions.Lock();
            ShowLock();
            return;
        }
        // The ToggleButton has already flipped IsChecked on click. This puts it back to the real
        // state, so it doesn't show unlocked while the dialog is open or after Cancel.
        ShowLock();
        var unlocked = await UnlockAgentDialog.ShowAsync(
            Owner, Selected?.Name ?? "the agent", Selected is { } csel ? AgentStore.Kind(csel.Kind)?.Caveat : null);
        if (unlocked is not null)
            _permissions.Unlock(unlocked.Abilities, unlocked.Length, unlocked.ChatOnly, unlocked.AskBeforeCommands);
        ShowLock();
    }

    void ShowLock()
    {
        var unlocked = _permissions.IsUnlocked;
        _lock.IsChecked = unlocked;
        _lock.Content = _context.Shell.CreateIcon(unlocked ? "unlock" : "lock")
            ?? new TextBlock { Text = unlocked ? "Unlocked" : "Locked" };
        ToolTip.SetTip(_lock, unlocked
            ? $"Agent may {AgentPermissions.Describe(_permissions.Abilities)} {_permissions.DescribeLength()}. Click to lock."
            : "Agent can only read the project. Click to allow changes.");
    }

    public async Task RegisterAsync()
    {
        var registered = await RegisterAgentDialog.ShowAsync(Owner, _context.Shell);
        if (registered is null) return;

        _store.Put(registered.Agent, registered.ApiKey, forgetKey: false);
        Reload(registered.Agent.Id);
    }

    async Task EditAsync()
    {
        if (Selected is not { } agent) return;
        if (await RegisterAgentDialog.ShowAsync(Owner, _context.Shell, agent) is not { } registered) return;

        _store.Put(registered.Agent, registered.ApiKey, registered.ForgetKey);
        // A conversation keeps the client it started with, so one that was open with this agent
        // is ended: the next message is asked with what's now saved.
        if (registered.ApiKey is not null || registered.Agent.Program != agent.Program
            || registered.Agent.Provider != agent.Provider || registered.Agent.Endpoint != agent.Endpoint)
            _chatAgent = null; // the next message is sent to a new conversation
        else if (_chatAgent?.Id == agent.Id) _chatAgent = registered.Agent;
        Reload(agent.Id);
    }

    async Task RemoveAsync()
    {
        if (Selected is not { } agent) return;

        var answer = await _context.Shell.ShowMessageAsync(
            "Remove Agent", $"Remove {agent.Name}? Its API key is deleted from the system's secret store.",
            new[] { "_Remove", "Cancel" });
        if (answer != "Remove") return;

        _store.Remove(agent);
        // No id is passed, so Reload looks for the removed agent's id, doesn't find it, and
        // selects the first agent.
        Reload();
    }

    // For the view's own tests: the same path as the lock's button and Edit, and what the chat
    // starts with and says.
    internal ComboBox AgentList => _agentList;
    internal TextBox Input => _input;
    internal bool ShowsNoAgents => _noAgents.IsVisible;
    internal string ContextLine => _contextLine.Text ?? "";
    internal Button SendButton => _send;
    internal Button StopButton => _stop;          // an answer still coming is cancelled by this
    internal Button EditButton => _edit;
    internal Button RemoveButton => _remove;
    internal ToggleButton LockButton => _lock;
    internal AgentPermissions Permissions => _permissions;
    internal string TranscriptText => string.Join("\n",
        _transcript.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text)
            .Concat(_transcript.GetLogicalDescendants().OfType<SelectableTextBlock>().Select(t => t.Text))
            .Where(t => !string.IsNullOrEmpty(t)));

    internal Task ToggleLockForTestAsync() => ToggleLockAsync();
    internal Task EditForTestAsync() => EditAsync();
    internal Task RemoveForTestAsync() => RemoveAsync();

    // Puts a question in the box for the user to send, replacing what was typed there.
    public void Ask(string text)
    {
        _input.Text = text;
        // The caret goes at the end, so typing continues the question.
        _input.CaretIndex = text.Length;
        _input.Focus();
    }

    public async Task SendAsync()
    {
        if (Selected is not { } agent) return;
        // One answer at a time: a question asked while another is still coming stays in the box.
        if (_running is not null) return;
        var message = _input.Text?.Trim();
        if (string.IsNullOrEmpty(message)) return;
        // An agent with tools of its own isn't sent anything while Agent Explorer is locked. The
        // request in the box is not cleared either, so nothing typed there is lost.
        if (LockedOut(agent.Name, AgentStore.Kind(agent.Kind)?.Caveat, _permissions.IsUnlocked) is { } blocked)
        { _context.Shell.SetStatus(blocked); return; }
        // An agent whose kind is unknown isn't sent anything, and the box isn't cleared either.
        if (AgentStore.Kind(agent.Kind) is null)
        { _context.Shell.SetStatus($"{agent.Name} isn't a kind of agent this plugin knows"); return; }
        _input.Clear();

        // A different agent is a different conversation: the confirmation normally happens when
        // the selection moved, but a question that gets here still carries the other's answers.
        if (_chatAgent is not null && _chatAgent.Id != agent.Id)
            if (!await ConfirmNewChatAsync()) { _input.Text = message; return; }
            else NewChat();

        if (!_hasMessages)
        {
            // A fresh conversation: open it with the agent, asked in a way it can act on the
            // project, and show who the conversation is with.
            _hasMessages = true;
            _chatAgent = agent;
            // The abilities and the ask-before-commands choice are read once here, when the
            // conversation opens.
            _session = _store.Open(agent, _tools, _permissions.Abilities != AgentAbilities.None,
                ask: _permissions.AsksBeforeCommands);
            _sessionKind = AgentStore.Kind(agent.Kind);
            _transcript.Children.Add(Note($"New chat with {agent.Name} ({ModelName(agent)})" +
                (AgentStore.Kind(agent.Kind)?.Caveat is { } caveat ? " " + caveat : "")
                + ". It sees the open project and what's selected, and can read the project's" +
                " files. It changes files or runs commands only while you allow it with the lock" +
                " above."));
        }
        _send.IsEnabled = false;
        _stop.IsVisible = true;
        _transcript.Children.Add(Bubble("You", message, user: true));
        var answer = new AnswerView(agent.Name, () => _context.Shell.CreateMarkdownView(), _store.ShowsFormatted);
        _transcript.Children.Add(answer.View);
        _answers.Add(answer);
        ScrollToEnd();

        // What's in focus is sent along: "Rename this" needs to know which file and which part of
        // it. Read on the UI thread.
        var context = CurrentContext();

        // _running is non-null exactly while an answer is being written. Stop cancels it, and the
        // finally clears it.
        _running = new CancellationTokenSource();
        var token = _running.Token;
        var session = _session;
        try
        {
            // Off the UI thread, so a tool call that waits for the user's answer doesn't hold the
            // UI thread that shows the question.
            await Task.Run(() => session.SendAsync(message, context, e =>
                Dispatcher.UIThread.Post(() => { answer.Add(e); ScrollToEnd(); }), token));
            answer.Finish();
        }
        catch (OperationCanceledException)
        {
            answer.Stopped();
        }
        catch (Exception ex)
        {
            // Failures are shown in the answer instead of escaping to the Click handler's await.
            answer.Add(new ChatEvent.Error(ex.Message));
        }
        finally
        {
            // Send comes back only if an agent is still selected.
            _send.IsEnabled = Selected is not null;
            _stop.IsVisible = false;
            _running = null;
        }
    }

    void SetRunning(bool running)
    {
        _stop.IsVisible = running;
        _send.IsEnabled = !running && Selected is not null;
    }

    ChatContext CurrentContext()
    {
        var root = _context.Workspace.RootPath;
        var document = _context.Documents.ActiveDocument;
        if (document is null)
            return new ChatContext
            {
                ProjectRoot = root,
                Allowed = _permissions.Abilities,
                AllowedFor = _permissions.IsUnlocked ? _permissions.DescribeLength() : null,
            };

        var selection = document.Selection;
        var inFocus = _tools.ForContext(
            document.FilePath, string.IsNullOrEmpty(selection.Text) ? document.Text : selection.Text);
        var file = inFocus.Text;
        // For example, a 50,000-character file is sent as its first 40,000 characters plus the
        // marker line.
        if (file?.Length > MaxFocusCharacters)
            file = file[..MaxFocusCharacters] + "\n… (cut here; read the file for the rest)";

        var context = new ChatContext
        {
            ProjectRoot = root,
            DocumentName = Describe(document, root),
            Language = document.Language?.DisplayName,
            FocusText = file,
            FocusWithheld = inFocus.Withheld,
            IsSelection = !string.IsNullOrEmpty(selection.Text),
            SelectionLine = selection.Line,
        };
        // The other tabs too: a file can refer to another, and the agent needs to be able to say so
        // as well as this one. A tab in another project is called by its full path instead.
        context.OpenDocuments = _context.Documents.Documents
            .Where(d => d != document)
            .Select(d => Describe(d, root))
            .Take(20)
            .ToList();
        context.Allowed = _permissions.Abilities;
        context.AllowedFor = _permissions.IsUnlocked ? _permissions.DescribeLength() : null;
        return context;
    }

    // A tab named by what the agent would need to ask for it: its file in the project's own words,
    // or its full path for one in a project that isn't open, as the agent can only read its own.
    static string Describe(IDocument document, string? root)
    {
        var path = document.FilePath;
        // Backslashes become slashes so names read the same on every OS. For example, root
        // C:\src\app and file C:\src\app\lib\x.cs give "lib/x.cs".
        return path is not null && root is not null
            && path.StartsWith(root, StringComparison.OrdinalIgnoreCase)
                ? Path.GetRelativePath(root, path).Replace('\\', '/')
                : document.FilePath ?? document.Title;
    }

    // An agent with tools of its own can act beyond the lock's checks, so nothing is sent to it
    // while Agent Explorer is locked.
    internal static string? LockedOut(string agent, string? caveat, bool unlocked) =>
        caveat is not null && !unlocked
            ? $"Not sent: {agent} has tools of its own that can act outside the lock's limits," +
              " so it isn't sent anything while Agent Explorer is locked." +
              " Unlock it with the lock above to chat."
            : null;

    static string? Caveat(RegisteredAgent? agent) => agent is null ? null : AgentStore.Kind(agent.Kind)?.Caveat;

    // Says, in the box instead of waiting for a send that's refused, when the agent won't be sent
    // anything while locked.
    void ShowPlaceholder()
    {
        var agent = Selected;
        _input.PlaceholderText = agent is not null && LockedOut(agent.Name, Caveat(agent), _permissions.IsUnlocked) is not null
            ? $"Unlock Agent Explorer (the lock above) to chat with {agent.Name}"
            : AskPlaceholder;
    }

    /// <summary>
    /// What the next question will be sent along with, in words that fit above the box: the project
    /// that's open, and the file in focus or — when a selection narrows it — the selection in it,
    /// or why it isn't sent. Names only the piece, not its text.
    /// </summary>
    internal static string ContextSummary(ChatContext context)
    {
        var shown = new List<string>();
        if (context.ProjectRoot is { } root)
            shown.Add(Path.GetFileName(root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)));
        if (context.DocumentName is { } documentName && context.FocusWithheld is { } withheld)
            shown.Add($"{documentName} (not sent: {withheld})");
        else if (context.DocumentName is { } document)
        {
            // Lines are counted as newline-separated pieces. "a\nb" counts 2, a trailing newline
            // adds one more, and no text counts 0.
            var lines = context.FocusText?.Split('\n').Length ?? 0;
            shown.Add(context.IsSelection
                ? $"{document} (selection, {lines} line{(lines == 1 ? "" : "s")})"
                : document);
        }
        if (context.Allowed != AgentAbilities.None) shown.Add("may " + AgentPermissions.Describe(context.Allowed));
        return shown.Count > 0 ? string.Join(" · ", shown) : "No project or document in focus";
    }

    // Refreshes the caption above the box. Called whenever what's open, or what of it is selected,
    // changes.
    void UpdateContextLine() => _contextLine.Text = "With: " + ContextSummary(CurrentContext());

    /// <summary>
    /// Background priority runs after layout, so the scroll reaches children that were just added.
    /// </summary>
    void ScrollToEnd() => Dispatcher.UIThread.Post(_scroller.ScrollToEnd, DispatcherPriority.Background);

    Window? Owner => TopLevel.GetTopLevel(this) as Window ?? _context.Shell.MainWindow;

    // The chosen model's display name when the agent's kind knows it, else its id.
    static string ModelName(RegisteredAgent agent) =>
        AgentStore.Kind(agent.Kind)?.Models.FirstOrDefault(m => m.Id == agent.Model)?.Name ?? agent.Model;

    /// <summary>
    /// Asks before the agent runs a command or uses one of its own tools, and writes a command's
    /// output to the Agent pane.
    /// </summary>
    sealed class CommandHost : ICommandHost
    {
        public const string Pane = "Agent";
        readonly AgentExplorerView _view;
        public CommandHost(AgentExplorerView view) => _view = view;

        public bool Confirm(string command, string folder)
        {
            var agent = _view._chatAgent?.Name ?? "The agent";
            // A command is the one thing the lock's limits can't cover: it's run as whoever started
            // the conversation, so it's asked about in its own words.
            var question = $"{agent} wants to run this command in {folder}:\n\n{command}\n\n" +
                "A command can do anything you can on this computer.";
            // This blocks the calling thread, a tool call's and never the UI thread (the chat is
            // sent off it), until the user answers.
            return _view._context.Shell.Ui.Dialogs.ShowMessageAsync(
                "Run Command", question, new[] { "_Run", "_Don't Run" }).GetAwaiter().GetResult() == "Run";
        }

        public bool Allow(string agentAction)
        {
            var agent = _view._chatAgent?.Name ?? "The agent";
            // One of the agent's own tools, which the lock's limits don't cover, so it's asked about
            // here.
            var question = $"{agent} asks to:\n\n{agentAction}\n\n" +
                "This is one of its own tools, which the lock's limits don't cover. Allow it once?";
            return _view._context.Shell.Ui.Dialogs.ShowMessageAsync(
                "Allow Agent", question, new[] { "_Allow", "_Don't Allow" }).GetAwaiter().GetResult() == "Allow";
        }

        /// <summary>
        /// Posted, because tool output arrives off the UI thread.
        /// </summary>
        public void Output(string line) => Dispatcher.UIThread.Post(() =>
            _view._context.Output.GetPane(Pane).WriteLine(line));
    }


    /// <summary>
    /// The open tabs, for the agent's file tools: a file that's open is read and changed in its
    /// editor, unsaved text included.
    /// </summary>
    sealed class EditorFiles : IOpenFiles
    {
        readonly IDocumentService _documents;
        public EditorFiles(IDocumentService documents) => _documents = documents;

        public string? Text(string path) => OnUiThread(() => Find(path)?.Text);
        public bool IsModified(string path) => OnUiThread(() => Find(path)?.IsDirty == true);
        public bool Replace(string path, string text) => OnUiThread(() => Find(path)?.ReplaceText(text) == true);

        IDocument? Find(string path)
        {
            // Paths match case-sensitively on Linux and ignore case elsewhere.
            var comparison = OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            // Both sides are made full paths so that relative or ".." forms name the same tab; for
            // example, "src/../a.cs" matches "a.cs".
            var full = Path.GetFullPath(path);
            return _documents.Documents.FirstOrDefault(
                d => d.FilePath is { } p && string.Equals(Path.GetFullPath(p), full, comparison));
        }

        // These are asked from off the UI thread, and the documents are UI objects.
        static T OnUiThread<T>(Func<T> read) =>
            Dispatcher.UIThread.CheckAccess() ? read() : Dispatcher.UIThread.Invoke(read);
    }

    /// <summary>
    /// One of the agent's answers as it's being written: the text, the steps it takes, and the
    /// progress it says it's making. The text streams in as it comes; the other two are kept apart
    /// from it, so a step the agent reports doesn't land in the middle of a paragraph.
    /// </summary>
    sealed class AnswerView
    {
        readonly Func<IMarkdownView?> _createMarkdown;
        // Built the first time the answer is shown formatted.
        IMarkdownView? _markdown;
        bool _formatted;
        readonly StackPanel _body = new StackPanel { Spacing = 4 };
        readonly StackPanel _problems = new StackPanel { Spacing = 4 };
        readonly TextBlock _activity = new TextBlock
        {
            FontSize = 11, Opacity = 0.6, FontStyle = FontStyle.Italic, TextWrapping = TextWrapping.Wrap,
            Text = "Thinking…",
        };
        readonly StringBuilder _text = new StringBuilder();
        // Redrawing a Markdown document on every piece of the answer is too often once it runs to a
        // few paragraphs, so the formatted text is redrawn a few times a second at most instead.
        // The raw text is redrawn per piece.
        static readonly TimeSpan RedrawInterval = TimeSpan.FromMilliseconds(250);
        readonly DispatcherTimer _redraw = new DispatcherTimer { Interval = RedrawInterval };
        // The steps the agent has taken, one per line.
        readonly TextBlock _steps = new TextBlock
        {
            FontSize = 11, Opacity = 0.6, TextWrapping = TextWrapping.Wrap, IsVisible = false,
        };

        public AnswerView(string agent, Func<IMarkdownView?> createMarkdown, bool formatted)
        {
            _createMarkdown = createMarkdown;
            _formatted = formatted;
            // The timer is one-shot. It stops on its tick, and Add restarts it only when it's
            // idle, so a formatted answer redraws at most about every 250 ms while text keeps
            // coming.
            _redraw.Tick += (_, _) => { _redraw.Stop(); Render(); };

            var header = new TextBlock { Text = agent, FontWeight = FontWeight.SemiBold };
            var panel = new StackPanel { Spacing = 2 };
            panel.Children.Add(header);
            panel.Children.Add(_steps);
            panel.Children.Add(_activity);
            panel.Children.Add(_body);
            panel.Children.Add(_problems);
            View = new Border { Padding = new Thickness(8, 6), Child = panel };
        }

        public Control View { get; }

        /// <summary>Adds one thing the agent did or wrote, in the order the provider produced it.</summary>
        public void Add(ChatEvent e)
        {
            switch (e)
            {
                case ChatEvent.Text text:
                    _text.Append(text.Delta);
                    _activity.IsVisible = false;
                    // The raw text is cheap to set per piece; the formatted text is redrawn a few
                    // times a second instead, soon after each change.
                    if (!_formatted) Render(); else if (!_redraw.IsEnabled) _redraw.Start();
                    break;
                case ChatEvent.Activity activity:
                    // What the agent is doing right now, not its answer.
                    _activity.Text = activity.Description + "…";
                    _activity.IsVisible = true;
                    // A step is also kept in the list of steps taken so far.
                    if (activity.Step)
                    {
                        _steps.Text = (_steps.Text is { Length: > 0 } so_far ? so_far + "\n" : "") +
                            "· " + activity.Description;
                        _steps.IsVisible = true;
                    }
                    // The next piece of the answer does not go on the same line as the one this
                    // activity may have been written after.
                    if (_text.Length > 0 && !_text.ToString().EndsWith("\n\n", StringComparison.Ordinal))
                        _text.Append("\n\n");
                    break;
                case ChatEvent.Error error:
                    _problems.Children.Add(new SelectableTextBlock
                    {
                        Text = error.Message, Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap,
                    });
                    break;
            }
        }

        public void Stopped() => _problems.Children.Add(new TextBlock
            { Text = "Stopped.", Opacity = 0.6, FontStyle = FontStyle.Italic });

        // Switching back from the raw text, or to it: an answer already being written is shown in
        // the chosen form right away, without waiting for another piece.
        public void SetFormatted(bool formatted)
        {
            if (formatted == _formatted) return;
            _formatted = formatted;
            Render();
        }

        public void Finish()
        {
            _redraw.Stop();
            Render();
            // "(no answer)" shows only when neither text nor a problem was written.
            _activity.IsVisible = _text.Length == 0 && _problems.Children.Count == 0;
            _activity.Text = "(no answer)";
        }

        // The answer so far: the elements that make it, and nothing else between them, so the
        // progress line and the notes keep their position whatever else has been written.
        void Render()
        {
            if (_formatted
                // Created the first time it's needed.
                && (_markdown ?? (_markdown = _createMarkdown())) is not null)
            {
                _markdown.Markdown = _text.ToString();
                // The control is replaced only when it isn't already the body's one child, so
                // redraws don't re-add it.
                if (_body.Children.Count != 1 || _body.Children[0] != _markdown.Control)
                {
                    _body.Children.Clear();
                    _body.Children.Add(_markdown.Control);
                }
                return;
            }
            // The raw form is rebuilt from scratch on every render.
            _body.Children.Clear();
            foreach (var (inCode, text) in AgentExplorerView.Segments(_text.ToString()))
            {
                // Empty pieces are skipped, such as the prose before an answer that opens with a
                // fence.
                if (text.Length == 0) continue;
                _body.Children.Add(inCode
                    ? new Border
                    {
                        Padding = new Thickness(6, 4),
                        CornerRadius = new CornerRadius(4),
                        Background = new SolidColorBrush(Color.FromArgb(24, 128, 128, 128)),
                        Child = new SelectableTextBlock
                        {
                            Text = text, FontFamily = new FontFamily("Cascadia Mono, Consolas, Menlo, monospace"),
                            FontSize = 12, TextWrapping = TextWrapping.Wrap,
                        },
                    }
                    : new SelectableTextBlock { Text = text, TextWrapping = TextWrapping.Wrap });
            }
        }
    }

    // The list an agent is shown: its display name and the model chosen for it.
    Control AgentRow(RegisteredAgent agent)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        if (_context.Shell.CreateIcon("chat") is { } logo) row.Children.Add(logo);
        row.Children.Add(new TextBlock { Text = agent.Name, VerticalAlignment = VerticalAlignment.Center });
        row.Children.Add(new TextBlock
        {
            Text = ModelName(agent), Opacity = 0.6, VerticalAlignment = VerticalAlignment.Center,
        });
        return row;
    }

    // The progress lines and the notes that aren't the agent's answer: plain left aligned text.
    static Control Note(string text) => new TextBlock
    {
        Text = text, TextWrapping = TextWrapping.Wrap,
        Opacity = 0.65, FontStyle = FontStyle.Italic,
    };

    // A message, with who said it. The text is selectable, so part of an answer can be copied.
    static Control Bubble(string who, string text, bool user, string? detail = null)
    {
        var message = new StackPanel { Spacing = 2 };
        message.Children.Add(new TextBlock { Text = who, FontWeight = FontWeight.SemiBold });
        // A smaller line of detail under who said it, when there is one.
        if (detail is not null)
            message.Children.Add(new TextBlock
            {
                Text = detail, FontSize = 11, Opacity = 0.6, TextWrapping = TextWrapping.Wrap,
            });
        message.Children.Add(new SelectableTextBlock { Text = text, TextWrapping = TextWrapping.Wrap });
        var bubble = new Border
        {
            // Only the user's messages are highlighted.
            Padding = new Thickness(8, 6),
            CornerRadius = new CornerRadius(6),
            Background = user ? new SolidColorBrush(Color.FromArgb(34, 63, 127, 191)) : Brushes.Transparent,
            Child = message,
        };
        return bubble;
    }

    /// <summary>
    /// An answer split into the pieces that are prose and the pieces that are fenced code (```),
    /// for showing the raw text with each fenced piece as a block of its own. <b>Internal</b> so
    /// its split can be tested on the text an agent writes, without a window.
    /// </summary>
    internal static IEnumerable<(bool InCode, string Text)> Segments(string text)
    {
        var inCode = false;
        var current = new StringBuilder();
        foreach (var line in text.Split('\n'))
        {
            // A fence line is dropped, along with any language name after the backticks. An
            // unclosed fence makes the rest of the text code. For example,
            // "Hi\n```cs\nx();\n```\nBye" gives (false,"Hi"), (true,"x();"), (false,"Bye").
            if (line.TrimStart().StartsWith("```", StringComparison.Ordinal))
            {
                // Leading and trailing newlines are trimmed from each piece, so blocks don't start
                // or end blank.
                yield return (inCode, current.ToString().Trim('\n', '\r'));
                current.Clear();
                inCode = !inCode;
                continue;
            }
            current.Append(line).Append('\n');
        }
        yield return (inCode, current.ToString().Trim('\n', '\r'));
    }
}
