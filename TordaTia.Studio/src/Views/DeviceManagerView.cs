using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using TordaTia.Core;
using TordaTia.Sdk;

namespace TordaTia.Studio.Views;

/// <summary>
/// The tool window that lists what programs can run on. Anything with a <see cref="IDeviceProvider"/> shows
/// up here: an emulator's images, a phone connected by USB, or a server a plugin is running, each under
/// its provider's own heading.
///
/// Picking a device ("Set as Target", or a double-click) decides where programs run.
/// </summary>
internal sealed class DeviceManagerView : DockPanel
{
    private readonly DeviceRegistry _devices;
    private readonly Action<string> _status;
    private readonly TreeView _tree;
    private readonly TextBlock _empty;
    private readonly ToolWindowToolbar _toolbar;
    private readonly Button _start;
    private readonly Button _stop;
    private readonly Button _target;
    // The selected device's own actions on the toolbar; rebuilt only when their titles change, so there
    // is no widget thrash when nothing in them changed.
    private readonly List<Button> _actions = new();

    // The nodes that were expanded, remembered by the row's text: the tree is rebuilt from scratch on
    // every refresh, and without this each refresh closed them again.
    private readonly HashSet<string> _expanded = new();

    // Which providers have had their change announcement wired to this window already.
    private readonly HashSet<IDeviceProvider> _subscribed = new();

    private CancellationTokenSource? _refreshing;

    public DeviceManagerView(DeviceRegistry devices, Action<string> status)
    {
        _devices = devices;
        _status = status;
        _tree = new TreeView();
        _empty = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.7,
            Margin = new Thickness(8),
            IsVisible = false,
        };

        _toolbar = new ToolWindowToolbar(icon => MenuIcons.Create(icon));
        _start = _toolbar.AddAction("run", "Start", "Start the selected emulator");
        _stop = _toolbar.AddAction("stop", "Stop", "Stop the selected emulator");
        _target = _toolbar.AddAction("device", "Set as Target", "Run programs on the selected device");
        var refresh = _toolbar.AddRight("refresh", "Refresh: ask each provider for its devices again");

        _start.Click += async (_, _) => await RunAsync(d => d.Provider.StartAsync(d.Device), "Starting");
        _stop.Click += async (_, _) => await RunAsync(d => d.Provider.StopAsync(d.Device), "Stopping");
        _target.Click += (_, _) => { if (SelectedDevice is { } device) _devices.SetTarget(device); };
        refresh.Click += async (_, _) => await RefreshAsync();

        DockPanel.SetDock(_toolbar, Avalonia.Controls.Dock.Top);
        Children.Add(_toolbar);

        DockPanel.SetDock(_empty, Avalonia.Controls.Dock.Top);
        Children.Add(_empty);

        _tree.ItemTemplate = new FuncTreeDataTemplate<Row>(
            (row, _) => row is null ? new Panel() : RowView(row),
            row => row.Children);

        // Two-way, so a user opening or closing a node writes straight into the shared set through
        // `Row.IsExpanded`.
        _tree.Styles.Add(new Style(x => x.OfType<TreeViewItem>())
        {
            Setters = { new Setter(TreeViewItem.IsExpandedProperty, new Binding("IsExpanded") { Mode = BindingMode.TwoWay }) },
        });

        _tree.SelectionChanged += (_, _) => UpdateButtons();

        // The selected device's own actions as a right-click menu, when its provider offers any.
        _tree.ContextRequested += (_, e) =>
        {
            var device = Actions();
            if (device != null && device.Count > 0)
            {
                // The menu is built from `Actions()` when it is requested, so it lists what the
                // provider offers at that moment.
                new ContextMenu { ItemsSource = device.Select(ActionItem).ToList() }.Open(_tree);
                e.Handled = true;
            }
        };

        _tree.DoubleTapped += (_, _) => { if (SelectedDevice is { } device) _devices.SetTarget(device); };
        Children.Add(_tree);

        // A provider added or removed: re-read the whole tree, on the screen's own thread.
        devices.ProvidersChanged += (_, _) => Dispatcher.UIThread.Post(() => RefreshAsync());

        // A different device (or none) made the target.
        devices.TargetChanged += (_, _) => Dispatcher.UIThread.Post(() => RefreshAsync());

        AttachedToVisualTree += (_, _) =>
        {
            // Attaching again starts with every heading collapsed: the set is emptied before the
            // first reading.
            _expanded.Clear();
            RefreshAsync();
        };

        UpdateButtons();
    }

    /// <summary>The selected device: rows with no target of their own (headings, notes) have none.</summary>
    private DeviceTarget? SelectedDevice => (_tree.SelectedItem as Row)?.Device;

    /// <summary>
    /// What a provider that won't say what it has as devices is shown as: a timeout is told as such, any
    /// other exception by its own message.
    /// </summary>
    internal static string ProviderProblem(Exception ex)
        => ex is OperationCanceledException
            ? "Couldn't list its devices: it didn't answer in time. Refresh to try again."
            : $"Couldn't list its devices: {ex.Message}";

    public async Task RefreshAsync()
    {
        // One reading at a time: the old one is cancelled before the new one is asked for, so two
        // readings never end up as two copies of the tree.
        _refreshing?.Cancel();
        // The token also cancels by itself after 30 seconds, so one provider that never answers
        // can't hold the reading open forever.
        var refreshing = _refreshing = new CancellationTokenSource(TimeSpan.FromSeconds(30));

        // A snapshot of the providers.
        var providers = _devices.Providers.ToList();

        // A provider found since last time announces its own devices' appearing and disappearing from now on.
        foreach (var provider in providers.Where(_subscribed.Add))
        {
            provider.DevicesChanged += (_, _) => Dispatcher.UIThread.Post(() => RefreshAsync());
        }

        _empty.Text = "No targets: none of the installed plugins provides any yet. "
            + "Plugins add emulators, connected devices and servers here.";
        // With no providers, only the note is shown. Any provider at all shows the tree, even if
        // none has devices.
        _empty.IsVisible = providers.Count == 0;
        _tree.IsVisible = providers.Count > 0;

        var selectedDevice = SelectedDevice;
        // The selection is kept as a key, read before any await: the rows are rebuilt below, so
        // the old row object can't be selected again, only a new one with the same key.
        var selected = selectedDevice is null ? null : DeviceRegistry.Key(selectedDevice);
        var rows = new List<Row>();
        foreach (var provider in providers)
        {
            IReadOnlyList<Row> children;
            try
            {
                var devices = await provider.FindDevicesAsync(refreshing.Token);
                var rowsOfDevices = new List<Row>();
                // `AddRange` walks the projection once, so each device found is offered exactly
                // once per reading. This happens before the staleness check, so a reading that is
                // later superseded has still offered its devices.
                rowsOfDevices.AddRange(devices.Select(d =>
                {
                    var target = new DeviceTarget(provider, d);
                    // Every device found is offered to the registry as well.
                    _devices.Offer(target);
                    return DeviceRow(target);
                }));
                children = rowsOfDevices;
                if (children.Count == 0)
                {
                    // A placeholder row with no device: it can be selected but enables nothing,
                    // because `SelectedDevice` is null for it.
                    children = [new Row("No devices", null, "info", null, Array.Empty<Row>())];
                }
            }
            catch (OperationCanceledException) when (!ReferenceEquals(refreshing, _refreshing))
            {
                // Superseded: the newer reading is already on its way; painting this one now would show old
                // rows (or an old error) for a moment before it.
                return;
            }
            catch (Exception ex)
            {
                // A provider that throws is the failure of that one provider, not of the panel: its problem
                // is shown under its heading and the others are still listed.
                children = [new Row(ProviderProblem(ex), null, "error", null, Array.Empty<Row>())];
            }

            // Headings share the one expansion set, keyed by text, so two providers with the same
            // `Name` open and close together. Device rows carry no set, so they always read as
            // collapsed.
            rows.Add(new Row(provider.Name, null, "device", null, children) { Expanded = _expanded });
        }

        // Out of date: a newer reading has started while this one awaited something; let it paint instead.
        if (!ReferenceEquals(refreshing, _refreshing))
        {
            return;
        }

        _tree.ItemsSource = rows;

        if (selected is not null)
        {
            // Only the device rows under each heading are searched. If the device is gone after
            // the reading, nothing is selected and the buttons turn off.
            _tree.SelectedItem = rows.SelectMany(r => r.Children)
                .FirstOrDefault(r => r.Device is { } d && DeviceRegistry.Key(d) == selected);
        }

        UpdateButtons();
    }

    private Row DeviceRow(DeviceTarget target)
    {
        var info = target.Device;
        // Compared by `DeviceRegistry.Key`, not by reference, since every reading creates new
        // `DeviceTarget` objects.
        var isTarget = _devices.Target is { } picked && DeviceRegistry.Key(picked) == DeviceRegistry.Key(target);
        var state = info.State switch
        {
            DeviceState.Ready => info.Kind == DeviceKind.Emulator ? "running" : "connected",
            DeviceState.Starting => "starting…",
            DeviceState.Stopping => "stopping…",
            DeviceState.Offline => "offline",
            _ => "stopped",
        };

        // Empty parts are dropped: a `Detail` of "API 34" on a running emulator that is the target
        // gives "API 34 · running · target". With no `Detail` and not the target, it gives just
        // "stopped".
        var detail = string.Join(" · ", new[] { info.Detail, state, isTarget ? "target" : null }
            .Where(s => !string.IsNullOrEmpty(s)));
        return new Row(info.Name, detail, "device", target, Array.Empty<Row>(), isTarget);
    }

    /// <summary>
    /// A tree row: the icon, the name (semi-bold when it is the target) and the detail dimmed.
    /// </summary>
    private static Control RowView(Row row)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        panel.Children.Add(MenuIcons.For(row.Icon));
        panel.Children.Add(new TextBlock
        {
            Text = row.Text,
            FontWeight = row.IsTarget ? FontWeight.SemiBold : FontWeight.Normal,
            VerticalAlignment = VerticalAlignment.Center,
        });

        if (row.Detail is not null)
        {
            panel.Children.Add(new TextBlock
            {
                Text = row.Detail,
                Opacity = 0.6,
                VerticalAlignment = VerticalAlignment.Center,
            });
        }

        return panel;
    }

    /// <summary>
    /// Start and Stop mirror what the selected emulator is doing right now, "Set as Target" is there for
    /// any device; the selected device's own actions follow, named the way its provider named them.
    /// </summary>
    private void UpdateButtons()
    {
        var device = SelectedDevice?.Device;
        // Start is offered only from `Stopped`, but Stop is offered while the emulator is still
        // `Starting` as well as `Ready`.
        _start.IsEnabled = device is { Kind: DeviceKind.Emulator, State: DeviceState.Stopped };
        _stop.IsEnabled = device is { Kind: DeviceKind.Emulator, State: DeviceState.Ready or DeviceState.Starting };
        _target.IsEnabled = device is not null;
        ShowActions(Actions());
    }

    /// <summary>
    /// Replaces the actions shown for the selected device with these ones only when their titles differ
    /// from the ones already up.
    /// </summary>
    private void ShowActions(IReadOnlyList<DeviceAction> actions)
    {
        // Same titles in the same order leave the buttons as they are; no actions before and none
        // now also counts as unchanged. `Tag` holds the title for this comparison.
        if (_actions.Select(b => b.Tag).SequenceEqual(actions.Select(a => a.Title)))
        {
            return;
        }

        foreach (var stale in _actions)
        {
            _toolbar.Remove(stale);
        }

        _actions.Clear();

        foreach (var action in actions)
        {
            // The label loses a trailing ellipsis, so "Reboot…" shows as "Reboot", while the
            // tooltip keeps the full title.
            var button = _toolbar.AddAction(action.Icon, action.Title.TrimEnd('…'), action.Title);
            button.Tag = action.Title;
            button.Click += async (_, _) =>
            {
                // The button outlives refreshes that keep the titles: run the action the provider offers now.
                if (Actions().FirstOrDefault(a => a.Title == action.Title) is { } current)
                {
                    await RunAsync(_ => current.RunAsync(), current.Title.TrimEnd('…'));
                }
            };
            _actions.Add(button);
        }
    }

    /// <summary>
    /// The selected device's <see cref="IDeviceProvider.GetActions"/>; a provider that throws here is logged
    /// and read as "no actions".
    /// </summary>
    private IReadOnlyList<DeviceAction> Actions()
    {
        if (SelectedDevice is not { } device)
        {
            return Array.Empty<DeviceAction>();
        }

        try
        {
            return device.Provider.GetActions(device.Device);
        }
        catch (Exception ex)
        {
            TordaTia.Studio.Services.Log.Write($"{device.Provider.Name} couldn't list its actions: {ex}");
            return Array.Empty<DeviceAction>();
        }
    }

    /// <summary>One of the device's own actions as a right-click menu entry, running what it says.</summary>
    private MenuItem ActionItem(DeviceAction action)
    {
        var item = new MenuItem { Header = action.Title };
        item.Click += async (_, _) => await RunAsync(_ => action.RunAsync(), action.Title.TrimEnd('…'));
        return item;
    }

    /// <summary>
    /// The device is the one selected when the action starts. Failures are reported on the status
    /// line and not rethrown, and a refresh always follows, so the tree shows the device's new
    /// state either way.
    /// </summary>
    private async Task RunAsync(Func<DeviceTarget, Task> action, string verb)
    {
        if (SelectedDevice is not { } device)
        {
            return;
        }

        _status($"{verb} {device.Device.Name}…");
        try
        {
            await action(device);
            // An empty string clears the "…ing" message once the action has finished.
            _status("");
        }
        catch (Exception ex)
        {
            _status($"{device.Device.Name}: {ex.Message}");
        }

        await RefreshAsync();
    }

    /// <summary>
    /// One tree row: what it says, an optional note dimmed, the icon kind, and the device behind it, or
    /// none for the headings and the notes.
    /// </summary>
    internal sealed record Row(
        string Text,
        string? Detail,
        string Icon,
        DeviceTarget? Device,
        IReadOnlyList<Row> Children,
        bool IsTarget = false)
    {
        /// <summary>The tree's shared set of expanded nodes, by <see cref="Text"/>.</summary>
        public HashSet<string>? Expanded { get; init; }

        /// <summary>Avalonia's TreeView binds each node's expansion to this: the set above, as it's read.</summary>
        public bool IsExpanded
        {
            // A row without a set, such as a device row, always reads as collapsed, and setting it
            // does nothing.
            get => Expanded?.Contains(Text) ?? false;
            set
            {
                if (value) Expanded?.Add(Text);
                else Expanded?.Remove(Text);
            }
        }
    }
}
