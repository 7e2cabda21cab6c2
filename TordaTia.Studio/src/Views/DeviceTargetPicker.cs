namespace TordaTia.Studio.Views;

using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using TordaTia.Core;
using TordaTia.Sdk;

/// <summary>
/// The toolbar's target chooser: the currently selected device (icon plus name), offered the devices that are plugged in now, and the two choices that are not devices at all.
/// <para>Picking a target is the only place a target is chosen.</para>
/// </summary>
internal sealed class DeviceTargetPicker : StackPanel
{
    internal const string NoTarget = "No target";
    internal const string ChooseTarget = "Choose Target…";
    internal const string TargetManager = "Target Manager…";

    private readonly DeviceRegistry _devices;
    private readonly Func<Task> _chooseTarget;
    private readonly Action _showTargetManager;
    private readonly ComboBox _box;
    /// <summary>
    /// Providers already subscribed to, so each one's DevicesChanged gets one handler however often
    /// refresh runs.
    /// </summary>
    private readonly HashSet<IDeviceProvider> _watched = [];

    private IReadOnlyList<DeviceTarget> _found = [];
    /// <summary>
    /// Set while Update rebuilds the list, because replacing ItemsSource and SelectedItem raises
    /// SelectionChanged, which would otherwise set the target or open a dialog.
    /// </summary>
    private bool _updating;
    /// <summary>
    /// Raised by every refresh; a refresh whose number is no longer the latest drops its answer, so
    /// a slow early answer never overwrites a newer one.
    /// </summary>
    private int _refresh;
    /// <summary>
    /// The signature of what is on screen; setting it to null forces the next Update to rebuild the
    /// list.
    /// </summary>
    private string? _shown;

    public DeviceTargetPicker(DeviceRegistry devices, Func<Task> chooseTarget, Action showTargetManager)
    {
        _devices = devices;
        _chooseTarget = chooseTarget;
        _showTargetManager = showTargetManager;

        Orientation = Orientation.Horizontal;
        Spacing = 4;
        Margin = new Avalonia.Thickness(4, 0, 0, 0);

        Control icon = MenuIcons.For("device");
        icon.VerticalAlignment = VerticalAlignment.Center;

        _box = new ComboBox
        {
            MinWidth = 150,
            MaxWidth = 240,
            VerticalAlignment = VerticalAlignment.Center
        };

        Children.Add(icon);
        Children.Add(_box);
        ToolTip.SetTip(this, "Target: where Run and Debug run programs (a device, an emulator, a server)");

        // Picking a device makes it the target; the two other choices put the shown target back and open their own dialog.
        _box.SelectionChanged += (_, __) =>
        {
            if (_updating || _box.SelectedItem is not ComboBoxItem { Tag: var tag }) return;

            if (tag is DeviceTarget target)
                _devices.SetTarget(target);
            else if (tag is string choice)
            {
                // The box now shows the action item; forgetting the signature makes Update put the
                // real target (or No target) back as selected.
                _shown = null;
                Update();
                if (choice == ChooseTarget) _ = _chooseTarget();
                else _showTargetManager();
            }
        };

        _box.DropDownOpened += (_, __) => _ = RefreshAsync();
        // Update touches the controls, so it is posted to the UI thread whichever thread raised
        // the event.
        devices.TargetChanged += (_, __) => Dispatcher.UIThread.Post(Update);
        // A provider came and went: ask again now, rather than waiting for the dropdown to open.
        devices.ProvidersChanged += (_, __) => Dispatcher.UIThread.Post(() => _ = RefreshAsync());

        Update();
        _ = RefreshAsync();
    }

    /// <summary>The choices the picker is currently offering, in order.</summary>
    internal IReadOnlyList<string> Items => [.. ((IEnumerable<ComboBoxItem>?)_box.ItemsSource ?? Array.Empty<ComboBoxItem>()).Select(i => (string)i.Content!)];

    /// <summary>What the picker is showing as chosen right now.</summary>
    internal string? Selected => (_box.SelectedItem as ComboBoxItem)?.Content as string;

    /// <summary>The chooser itself, so a test can take it and use it.</summary>
    internal ComboBox Box => _box;

    /// <summary>Asks every provider what is plugged in and shows the answer, once they have all answered.</summary>
    internal async Task RefreshAsync()
    {
        // HashSet.Add is false for a provider already present, so only new providers are
        // subscribed.
        foreach (IDeviceProvider provider in _devices.Providers.Where(_watched.Add))
            provider.DevicesChanged += (_, __) => Dispatcher.UIThread.Post(() => _ = RefreshAsync());

        int refresh = ++_refresh;
        IEnumerable<DeviceTarget>[] results = await Task.WhenAll(_devices.Providers.Select(async provider =>
        {
            try
            {
                // A provider that fails or does not answer in time offers nothing for this refresh: the others are still
                // offered, and it is asked again the next time round.
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                IReadOnlyList<DeviceInfo> devices = await provider.FindDevicesAsync(timeout.Token);
                return devices.Select(d => new DeviceTarget(provider, d));
            }
            catch (Exception ex) when (ex is not OutOfMemoryException) { return []; }
        }));

        if (refresh != _refresh) return;  // a newer refresh has answered since

        var found = results.SelectMany(f => f).ToList();
        _found = found;

        // Every device found is offered to the registry.
        foreach (DeviceTarget target in found)
            _devices.Offer(target);

        Update();
    }

    private void Update()
    {
        _updating = true;
        try
        {
            // With no providers there is nothing to choose, so the whole picker is hidden.
            IsVisible = _devices.Providers.Count > 0;

            DeviceTarget? target = _devices.Target;
            string? key = target is null ? null : DeviceRegistry.Key(target);

            // Only connected devices are listed, and the target itself, so the picker never shows a blank while something is selected.
            List<DeviceTarget> all = _found
                .Where(t => t.Device.State == DeviceState.Ready || DeviceRegistry.Key(t) == key)
                .ToList();

            // A target that no provider reported this time (disconnected, failed or timed out) is
            // still listed, at the top.
            if (target is not null && !all.Any(t => DeviceRegistry.Key(t) == key))
                all.Insert(0, target);

            // Only repaint when something actually changed.
            string signature = string.Join('\n', all.Select(t => $"{DeviceRegistry.Key(t)}|{t.Device.Name}|{t.Device.Detail}")) + "\n" + key;
            // The key ends the signature, so choosing another target from the same list still
            // repaints.
            if (signature == _shown) return;
            _shown = signature;

            var items = all.Select(t => new ComboBoxItem { Content = t.Device.Name, Tag = t }).ToList();

            // No target has no Tag, so picking it makes the selection handler do nothing.
            ComboBoxItem selected = items.FirstOrDefault(i => DeviceRegistry.Key((DeviceTarget)i.Tag!) == key)
                ?? new ComboBoxItem { Content = NoTarget };

            if (!items.Contains(selected))
                items.Insert(0, selected);

            items.Add(new ComboBoxItem { Content = ChooseTarget, Tag = ChooseTarget });
            items.Add(new ComboBoxItem { Content = TargetManager, Tag = TargetManager });

            // The device's own detail and its provider, so two devices with the same name can be told apart before anything is chosen.
            foreach (ComboBoxItem item in items.Where(i => i.Tag is DeviceTarget t && t.Device.Detail is { Length: > 0 }))
                ToolTip.SetTip(item, $"{((DeviceTarget)item.Tag!).Device.Detail} · {((DeviceTarget)item.Tag!).Provider.Name}");

            _box.ItemsSource = items;
            _box.SelectedItem = selected;
        }
        finally
        {
            _updating = false;
        }
    }
}
