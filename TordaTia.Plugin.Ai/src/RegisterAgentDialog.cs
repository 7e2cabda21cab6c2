using System;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using TordaTia.Sdk;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace TordaTia.Plugin.Ai;

/// <summary>The "Register Agent" form, also used as "Edit Agent" for an agent that already exists.
/// It offers the agent's kind, name, model, effort and API key, plus whatever setup the chosen kind
/// adds of its own.</summary>
sealed class RegisterAgentDialog : Window
{
    /// <param name="existing">The agent being edited, or null for a new one. Its kind can't be
    /// changed once set, because switching it would throw away the saved model and settings.</param>
    RegisterAgentDialog(RegisteredAgent? existing, IShell shell)
    {
        _existing = existing;
        _shell = shell;
        Title = existing == null ? "Register Agent" : "Edit Agent";
        SizeToContent = SizeToContent.WidthAndHeight;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        _kind.ItemsSource = _kinds
            .Select(k => AgentStore.Source(k, null) is { } from ? $"{k.Name} (from {from})" : k.Name)
            .ToList();
        // FindIndex gives -1 for a new agent or a saved kind that is no longer offered, so the
        // clamp falls back to the first kind.
        _kind.SelectedIndex = Math.Max(0, _kinds.ToList().FindIndex(k => k.Id == existing?.Kind));
        // The kind is fixed when editing, and there is nothing to choose with a single kind.
        _kind.IsEnabled = existing == null && _kinds.Count > 1;
        // Attached only after the index is set, so ShowKind can't run before the fields and
        // _keyLabel exist.
        _kind.SelectionChanged += (_, _) => ShowKind(null);

        _name.Text = existing?.Name ?? Kind.DefaultName;
        // Null or any other value maps to Medium; the indexes follow the Low, Medium, High order
        // of _effort's items.
        _effort.SelectedIndex = existing?.Effort switch { "low" => 0, "high" => 2, _ => 1 };

        _key.PlaceholderText = existing == null ? "" : "(unchanged)";
        // Kept as it's typed, on the UI thread, since Key is also read off it by a model list load.
        _key.TextChanged += (_, _) => _typedKey = _key.Text;
        // A key typed may be what the kind needs to list its models, so they're asked for again.
        _key.LostFocus += (_, _) => { if (!string.IsNullOrWhiteSpace(_typedKey)) _ = LoadModelsAsync(Kind); };
        // This overrides both placeholders above, so the missing store is what the user sees.
        if (!AgentStore.CanKeepKeys)
            _key.PlaceholderText = "This system has no secret store; install libsecret's secret-tool";

        var grid = new Grid { ColumnDefinitions = new("Auto,*"), RowSpacing = 8, ColumnSpacing = 12 };
        Label Row(int row, string label, Control control)
        {
            grid.RowDefinitions.Add(new(GridLength.Auto));
            var heading = new Label { Content = label, Target = control, VerticalAlignment = VerticalAlignment.Center, Padding = new(0) };
            Grid.SetRow(heading, row);
            Grid.SetRow(control, row);
            Grid.SetColumn(control, 1);
            grid.Children.Add(heading);
            grid.Children.Add(control);
            return heading;
        }
        Row(0, "_Kind:", _kind);
        Row(1, "", new StackPanel { Spacing = 10, Children = { _description, _caveat, _setup } });
        Row(2, "_Name:", _name);
        Row(3, "_Model:", _model);
        Row(4, "_Effort:", _effort);
        // Must come before ShowKind, which sets this label's content.
        _keyLabel = Row(5, "API _key:", _key);

        // A saved agent opens with its own kind's fields and its own model already chosen.
        ShowKind(existing?.Model);

        var registerButton = new Button { Content = existing == null ? "_Register" : "OK", MinWidth = 80, IsDefault = true, HorizontalContentAlignment = HorizontalAlignment.Center };
        var cancelButton = new Button { Content = "Cancel", MinWidth = 80, IsCancel = true, HorizontalContentAlignment = HorizontalAlignment.Center };
        registerButton.Click += (_, _) => Accept();
        cancelButton.Click += (_, _) => Close();

        Content = new StackPanel
        {
            Margin = new(20),
            Spacing = 12,
            Children =
            {
                grid,
                _error,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Children = { registerButton, cancelButton },
                },
            },
        };

        // A new agent whose kind needs an API key starts in the key box; otherwise focus starts
        // on the name.
        void FocusFirstField()
        {
            (existing == null && Kind.NeedsApiKey ? (Control)_key : _name).Focus();
        }
        // Posted rather than called, so focus is set only after the Opened handlers have returned.
        Opened += (_, _) => Dispatcher.UIThread.Post(FocusFirstField, DispatcherPriority.Input);
        // Stops a pending model load from updating a closed dialog.
        Closed += (_, _) => _loadingModels?.Cancel();
    }

    /// <summary>What the dialog's menu offers, in the order it offers it. Read from <see cref="AgentStore"/>
    /// rather than listed here, so a plugin's kind is chooseable here too.</summary>
    readonly IReadOnlyList<IAgentKind> _kinds = AgentStore.Kinds;
    /// <summary>The kind currently chosen. The clamp guards a selection of -1 by falling back to the
    /// first kind.</summary>
    IAgentKind Kind => _kinds[Math.Max(0, _kind.SelectedIndex)];

    /// <summary>Resets everything the kind decides (the default name, field behaviour, model list,
    /// setup), for when the kind changes or the dialog first opens. What the user has typed into the
    /// key box is left alone.</summary>
    void ShowKind(string? model)
    {
        var kind = Kind;
        // The name follows the kind only while it is empty or still some kind's default, so a
        // typed name survives a kind switch.
        if (_existing == null && (string.IsNullOrEmpty(_name.Text) || _kinds.Any(k => k.DefaultName == _name.Text)))
            _name.Text = kind.DefaultName;
        _description.Text = AgentStore.Source(kind, null) is { } from
            ? $"{kind.Description} It's from the plugin {from}, which runs in TordaTia Studio: Agent Explorer's limits cover what the agent does through its tools, not the plugin's own code."
            : kind.Description;
        _caveat.Text = kind.Caveat;
        _caveat.IsVisible = kind.Caveat != null;
        _model.IsEditable = kind.TypesModel;
        ShowModels(kind.Models, model);
        // Editable only when the kind uses a key and there is somewhere to keep it.
        _key.IsEnabled = (kind.NeedsApiKey || kind.TakesOptionalKey) && AgentStore.CanKeepKeys;
        _keyLabel.Content = kind.KeyLabel;
        // The optional key's own explanation rides its tooltip; cleared for a kind without one so
        // it doesn't linger over a different kind's key field.
        ToolTip.SetTip(_key, kind.TakesOptionalKey ? kind.OptionalKeyTip : null);
        _effort.IsEnabled = kind.HasEffort;
        // Only the saved agent's own kind gets its saved answers; every other kind starts from its
        // defaults.
        var existing = _existing?.Kind == kind.Id ? _existing : null;
        // A new setup for each kind; the key is passed as a delegate, so it is read when the setup
        // asks, not now.
        _agentSetup = new AgentSetup(Key, () => SetupChanged(kind), _shell, existing?.Program, existing?.Provider, existing?.Endpoint);
        _setup.Content = kind.CreateSetup(_agentSetup);
        _setup.IsVisible = _setup.Content != null;
        // Not awaited; a later call cancels this one.
        _ = LoadModelsAsync(kind);
    }
    AgentSetup? _agentSetup;
    string? _typedKey;

    /// <summary>What's typed into <see cref="_key"/> now, or failing that the key already saved for
    /// this agent -- but only when the agent is still the same kind and uses the same service.</summary>
    string? Key()
    {
        var typed = _typedKey?.Trim();
        if (!string.IsNullOrEmpty(typed))
            return typed;
        // No fallback for a new agent, a changed kind or a different service.
        if (_existing is not { } existing || existing.Kind != Kind.Id || IsAnotherService)
            return null;
        return AgentStore.ApiKey(existing);
    }

    /// <summary>Whether the setup's service (provider and endpoint) no longer matches the one of the
    /// agent being edited, in which case its saved key no longer carries over.</summary>
    bool IsAnotherService => _existing is { } existing && _agentSetup is { } setup
        && Service(existing.Provider, existing.Endpoint) != Service(setup.Provider, setup.Endpoint);

    /// <summary>Which service a provider/endpoint pair names: the OpenAI provider's address for an
    /// OpenAI kind, otherwise the pair itself.</summary>
    string Service(string? provider, string? endpoint) => Kind is OpenAiAgentKind
        ? OpenAiProvider.Find(provider).Address(endpoint)
        : $"{provider} {endpoint}";

    /// <summary>Called when the kind's setup changes: updates the key box's placeholder for whether
    /// the saved key still applies, and asks for the model list again, since a different service
    /// may name different models. If none come back, the existing list is kept.</summary>
    void SetupChanged(IAgentKind kind)
    {
        // Without a secret store the placeholder stays as the store message.
        if (_existing != null && AgentStore.CanKeepKeys)
            _key.PlaceholderText = IsAnotherService ? "" : "(unchanged)";
        _ = LoadModelsAsync(kind);
    }

    /// <summary>Fills the dropdown with a kind's model list, keeping <paramref name="model"/> selected
    /// when it's one of them -- or, failing that, as free text for a kind that <see cref="IAgentKind.TypesModel"/>,
    /// rather than picking the first entry and losing the name being edited.</summary>
    void ShowModels(IReadOnlyList<AgentModel> models, string? model)
    {
        _models = models;
        _model.ItemsSource = models.Select(m => m.Name).ToList();
        var selected = models.ToList().FindIndex(m => m.Id == model);
        // A typed name missing from a freshly loaded list stays as text instead of being replaced
        // by the first entry.
        if (selected < 0 && _model.IsEditable && !string.IsNullOrEmpty(model))
        {
            // Nothing in the list is selected, so the box shows the typed name.
            _model.SelectedIndex = -1;
            _model.Text = model;
            return;
        }
        // No match selects the first entry.
        _model.SelectedIndex = Math.Max(0, selected);
    }

    /// <summary>The chosen model's id: the typed name's own when it matches one of the list,
    /// otherwise just the typed name itself (a kind that allows), otherwise whichever entry the box
    /// has selected -- falling back to the kind's first model.</summary>
    string? ChosenModel()
    {
        // A typed name equal to an entry's Name maps to its Id: typing "X" with an entry Id "x-1",
        // Name "X" gives "x-1".
        if (_model.IsEditable && _model.Text?.Trim() is { Length: > 0 } typed)
            return _models.FirstOrDefault(m => m.Name == typed)?.Id ?? typed;
        // ElementAtOrDefault returns null for -1, which falls through to the kind's first model.
        return _models.ElementAtOrDefault(_model.SelectedIndex)?.Id ?? Kind.Models.FirstOrDefault()?.Id;
    }

    async Task LoadModelsAsync(IAgentKind kind)
    {
        _loadingModels?.Cancel();
        _loadingModels = new CancellationTokenSource();
        // Kept locally because _loadingModels may be replaced by a later call while this one
        // waits.
        var token = _loadingModels.Token;
        // Read before loading, so the current choice is reselected in the new list.
        var selected = ChosenModel() ?? _existing?.Model;
        // Captured so a later ShowKind replacing _agentSetup doesn't change what this load asks
        // with.
        var setup = _agentSetup;
        try
        {
            // The load runs off the UI thread; replacing the items is back on it.
            var models = await Task.Run(() => kind.LoadModelsAsync(setup!, token), token);
            // An empty result, a superseded load or a kind changed meanwhile leaves the current
            // list as it is.
            if (models is { Count: > 0 } && !token.IsCancellationRequested && Kind == kind)
                ShowModels(models, selected);
        }
        catch (OperationCanceledException) { }
    }

    void Accept()
    {
        var name = _name.Text?.Trim() ?? "";
        var typedKey = _key.Text?.Trim();
        var model = ChosenModel();
        // Checks run in order and only the first failing one is shown.
        var problem = name.Length == 0 ? "Give the agent a name."
            : Kind.NeedsApiKey && !AgentStore.CanKeepKeys
                ? "There's nowhere safe to keep an API key on this system."
            : Kind.NeedsApiKey && _existing == null && string.IsNullOrEmpty(typedKey)
                ? "Enter the API key."
            : Kind is { TakesOptionalKey: true } && !string.IsNullOrEmpty(typedKey) && !AgentStore.CanKeepKeys
                ? "There's nowhere safe to keep the token on this system."
            // Only a kind whose model is typed or chosen here requires one.
            : string.IsNullOrEmpty(model) && Kind.TypesModel
                ? "Choose or type a model."
            : _agentSetup is { } setup ? Kind.Problem(setup)
            : null;
        if (problem != null)
        {
            _error.Text = problem;
            _error.IsVisible = true;
            return;
        }
        var agent = new RegisteredAgent
        {
            Id = _existing?.Id ?? Guid.NewGuid().ToString("N"),
            Name = name,
            Kind = Kind.Id,
            Model = model ?? "",
            Effort = (_effort.SelectedItem as string ?? "Medium").ToLowerInvariant(),
            Program = _agentSetup?.Program,
            Provider = _agentSetup?.Provider,
            Endpoint = _agentSetup?.Endpoint,
        };
        // An empty box is passed as null, meaning no new key was entered.
        _result = new(agent, string.IsNullOrEmpty(typedKey) ? null : typedKey, IsAnotherService);
        Close();
    }

    public static async Task<AgentRegistration?> ShowAsync(Window owner, IShell shell, RegisteredAgent? existing = null)
    {
        var dialog = new RegisterAgentDialog(existing, shell);
        await dialog.ShowDialog(owner);
        // Null unless Accept ran, as when the dialog is cancelled or closed.
        return dialog._result;
    }

    AgentRegistration? _result;
    readonly ComboBox _kind = new() { HorizontalAlignment = HorizontalAlignment.Left };
    readonly RegisteredAgent? _existing;
    readonly IShell _shell;
    readonly TextBlock _description = new() { TextWrapping = TextWrapping.Wrap, MaxWidth = 380, Opacity = .7 };
    readonly TextBox _name = new() { MinWidth = 280 };
    readonly ComboBox _model = new() { HorizontalAlignment = HorizontalAlignment.Left };
    readonly ComboBox _effort = new() { HorizontalAlignment = HorizontalAlignment.Left, ItemsSource = new[] { "Low", "Medium", "High" } };
    readonly TextBox _key = new() { PasswordChar = '\u2022', RevealPassword = false };
    /// <summary>
    /// Set by Row in the constructor.
    /// </summary>
    Label _keyLabel = null!;
    readonly ContentControl _setup = new();
    readonly TextBlock _caveat = new() { Foreground = Brushes.DarkOrange, TextWrapping = TextWrapping.Wrap, MaxWidth = 380 };
    /// <summary>The kind's models list, kept so choosing one by name, or typing a free-text name instead, can be resolved back to its id at Accept.</summary>
    IReadOnlyList<AgentModel> _models = [];
    /// <summary>Cancels the kind's model-list refresh when it's asked for again before it finishes, or when the dialog closes.</summary>
    CancellationTokenSource? _loadingModels;
    readonly TextBlock _error = new() { Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap, MaxWidth = 380, IsVisible = false };

    /// <summary>
    /// Reach into the controls and Accept without showing the window.
    /// </summary>
    internal ComboBox KindBox => _kind;
    internal TextBox NameBox => _name;
    internal ComboBox ModelBox => _model;
    internal ComboBox EffortBox => _effort;
    internal TextBox KeyBox => _key;
    internal string Description => _description.Text ?? "";
    internal string? CaveatText => _caveat.IsVisible ? _caveat.Text : null;
    internal object? Setup => _setup.Content;
    internal string? Error => _error.IsVisible ? _error.Text : null;
    internal void AcceptForTest() => Accept();
}
