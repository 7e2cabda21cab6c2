/*
 * Builds a two-tab plugin manager panel: an Installed list of LoadedPlugin rows and a Gallery list
 * of PluginFeedEntry rows, with a restart bar docked at the bottom. Row contents come from two
 * sources: the plugin list handed in through SetPlugins, and the gallery, pending-change, update
 * and restart state read from PluginManager. Whenever either source changes, through SetPlugins or
 * the manager's Changed event, Refresh rebinds both lists so their item templates rebuild every
 * row from current state. Row buttons call into PluginManager or the setEnabled delegate, and the
 * rows are redrawn the next time Refresh runs.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using TordaTia.Core;
using TordaTia.Studio.Services;
using TordaTia.Sdk;

namespace TordaTia.Studio.Views;

/// <summary>The plugin manager: installed plugins and the plugin gallery.</summary>
internal sealed class PluginsView : DockPanel
{
    private readonly SettingsStore _settings;
    private readonly PluginManager _manager;
    private readonly Window _owner;
    /// <summary>
    /// Saves a plugin's enabled flag; the returned bool tells whether saving worked, and false
    /// makes the row redraw from the saved settings.
    /// </summary>
    private readonly Func<LoadedPlugin, bool, Task<bool>> _setEnabled;
    private readonly TabControl _tabs = new();
    private readonly ListBox _installed = new();
    private readonly ListBox _gallery = new();
    private readonly TextBlock _galleryStatus = new() { Margin = new Thickness(6, 3), TextWrapping = TextWrapping.Wrap, Opacity = 0.8 };
    private readonly Control _restartBar;
    private readonly Control _safeModeNotice;
    /// <summary>
    /// The list last passed to SetPlugins; it starts empty so Refresh can bind before the first
    /// call.
    /// </summary>
    private IReadOnlyList<LoadedPlugin> _plugins = [];

    public PluginsView(
        Window owner,
        SettingsStore settings,
        PluginManager manager,
        Func<LoadedPlugin, bool, Task<bool>> setEnabled,
        Func<Task> openUserPluginsFolder,
        Action restart)
    {
        _owner = owner;
        _setEnabled = setEnabled;
        _settings = settings;
        _manager = manager;

        var toolbar = new ToolWindowToolbar(icon => MenuIcons.Create(icon, null));
        toolbar.AddAction("add", "Install from File…", "Install a plugin from a .zip file").Click += async (_, _) => await InstallFromFileAsync();
        toolbar.AddAction("open-folder", "Open User Plugins Folder", "Open the folder your own plugins are installed in").Click += async (_, _) => await openUserPluginsFolder();

        // Hidden until SetPlugins reports safe mode; its button calls the same restart delegate as
        // the restart bar.
        _safeModeNotice = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            IsVisible = false,
            Children =
            {
                new TextBlock { Text = "Safe mode: plugins in the user plugins folder aren't loaded.", Foreground = Brushes.DarkOrange, VerticalAlignment = VerticalAlignment.Center },
                ToolbarButton("Restart Normally", () =>
                {
                    restart();
                    return Task.CompletedTask;
                }),
            },
        };
        toolbar.AddItem(_safeModeNotice);

        var installedTab = new DockPanel();
        // The toolbar is docked Top and added before the list, because a DockPanel lets its last
        // child fill the remaining space, so the list takes whatever the toolbar leaves.
        DockPanel.SetDock(toolbar, Avalonia.Controls.Dock.Top);
        installedTab.Children.Add(toolbar);
        installedTab.Children.Add(_installed);
        // The template can be handed a null item, in which case an empty Panel stands in for a
        // row.
        _installed.ItemTemplate = new FuncDataTemplate<LoadedPlugin>((plugin, _) => plugin is null ? new Panel() : CreateInstalledRow(plugin));

        var galleryToolbar = new ToolWindowToolbar(icon => MenuIcons.Create(icon, null));
        galleryToolbar.AddItem(_galleryStatus);
        galleryToolbar.AddRight("refresh", "Refresh: read the gallery again").Click += async (_, _) => await _manager.RefreshGalleryAsync();

        var galleryTab = new DockPanel();
        DockPanel.SetDock(galleryToolbar, Avalonia.Controls.Dock.Top);
        galleryTab.Children.Add(galleryToolbar);
        galleryTab.Children.Add(_gallery);
        _gallery.ItemTemplate = new FuncDataTemplate<PluginFeedEntry>((entry, _) => entry is null ? new Panel() : CreateGalleryRow(entry));

        _tabs.Items.Add(new TabItem { Header = "Installed", Content = installedTab, FontSize = 13 });
        _tabs.Items.Add(new TabItem { Header = "Gallery", Content = galleryTab, FontSize = 13 });
        _tabs.SelectionChanged += (_, _) =>
        {
            // Selecting the Gallery tab (index 1) starts a read only when no entries have been
            // read, no error is recorded and no read is running, so switching tabs back and forth
            // doesn't refetch; the refresh button forces a new read. The task is not awaited.
            if (_tabs.SelectedIndex == 1 && _manager.GalleryEntries is null && _manager.GalleryError is null && !_manager.IsLoadingGallery)
            {
                _ = _manager.RefreshGalleryAsync();
            }
        };

        // Stays put at the bottom while the tabs scroll their own lists.
        var restartButton = ToolbarButton("Restart Now", () =>
        {
            restart();
            return Task.CompletedTask;
        });

        _restartBar = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            Margin = new Thickness(6, 3),
            IsVisible = false,
            Children =
            {
                new TextBlock { Text = $"Restart {Product.Current.Name} to apply plugin changes.", Foreground = Brushes.DarkOrange, VerticalAlignment = VerticalAlignment.Center },
                restartButton,
            },
        };
        // The restart bar is added before the tabs so it takes the bottom dock, and the tabs,
        // added last, fill the rest.
        DockPanel.SetDock(_restartBar, Avalonia.Controls.Dock.Bottom);
        Children.Add(_restartBar);
        Children.Add(_tabs);
        // Each change the manager reports rebuilds both lists.
        _manager.Changed += Refresh;
    }

    /// <summary>
    /// Replaces the installed list as a whole and shows or hides the safe-mode notice; nothing else
    /// assigns _plugins, so the Installed tab stays empty until this is called.
    /// </summary>
    public void SetPlugins(IReadOnlyList<LoadedPlugin> plugins, bool safeMode)
    {
        _plugins = plugins;
        _safeModeNotice.IsVisible = safeMode;
        Refresh();
    }

    /// <summary>
    /// 0 selects Installed and 1 Gallery; selecting 1 can trigger the first gallery read through
    /// the SelectionChanged handler.
    /// </summary>
    public void ShowTab(int index) => _tabs.SelectedIndex = index;

    private void Refresh()
    {
        // Setting ItemsSource to null first makes the ListBox drop and regenerate every row even
        // when the same collection instance is bound again, which is how checkbox, pending and
        // update state get re-read.
        _installed.ItemsSource = null;
        _installed.ItemsSource = _plugins;
        _gallery.ItemsSource = null;
        _gallery.ItemsSource = _manager.GalleryEntries;
        // Precedence: a loading message first, then the error text, then a count; with no entries
        // the count falls back to 0, giving "0 plugin(s) in" followed by the feed.
        _galleryStatus.Text = _manager.IsLoadingGallery ? $"Reading {_manager.Feed}…" : _manager.GalleryError ?? $"{_manager.GalleryEntries?.Count ?? 0} plugin(s) in {_manager.Feed}";
        _restartBar.IsVisible = _manager.RestartNeeded;
    }

    /// <summary>
    /// Only the first picked file is used, and only when it has a local path; cancelling the picker
    /// returns no files, so nothing is installed.
    /// </summary>
    public async Task InstallFromFileAsync()
    {
        var files = await _owner.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Install Plugin from File",
            FileTypeFilter = [new FilePickerFileType("MelvoDex plugin") { Patterns = ["*.tordatia-plugin"] }],
        });
        var file = files.FirstOrDefault();
        if (file?.TryGetLocalPath() is { } path)
        {
            await _manager.InstallFromFileAsync(path);
        }
    }

    private Control CreateInstalledRow(LoadedPlugin plugin)
    {
        // Checked unless the plugin's id is in the disabled list; the comparison ignores case, so
        // "A.B" and "a.b" count as the same id.
        var enabled = new CheckBox
        {
            IsChecked = !_settings.Current.DisabledPlugins.Contains(plugin.Manifest.Id, StringComparer.OrdinalIgnoreCase),
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 0, 8, 0),
        };
        // The checkbox is disabled while the setting is saved, to stop repeated toggles; it
        // becomes usable again only when a later Refresh rebuilds the row, which a failed save
        // does at once.
        enabled.IsCheckedChanged += async (_, _) =>
        {
            enabled.IsEnabled = false;
            if (!await _setEnabled(plugin, enabled.IsChecked == true))
            {
                Refresh(); // couldn't save: set the checkbox back
            }
        };

        // The guarded Disabled case must come before the plain one or it would never match; any
        // state not listed falls through to "Failed". The IBrush cast gives all arms one tuple
        // type.
        var (state, stateBrush) = plugin.State switch
        {
            PluginState.Loaded => ("Loaded", (IBrush)Brushes.SeaGreen),
            PluginState.Disabled when plugin.CodeStillLoaded => ($"Disabled (its code leaves memory when {Product.Current.Name} restarts)", Brushes.Gray),
            PluginState.Disabled => ("Disabled", Brushes.Gray),
            PluginState.SafeMode => ("Not loaded (safe mode)", Brushes.DarkOrange),
            _ => ("Failed", Brushes.IndianRed),
        };

        var details = Details(plugin.Manifest.Name, plugin.Manifest.Version, plugin.Manifest.Author, state, stateBrush, plugin.Manifest.Description);
        if (plugin.Error is { } error)
        {
            details.Children.Add(new SelectableTextBlock { Text = error, Foreground = Brushes.IndianRed, TextWrapping = TextWrapping.Wrap });
        }
        // Bundled plugins get a "bundled" marker in the id line; third-party ones show just the id
        // and directory.
        var origin = _manager.IsThirdParty(plugin) ? "" : " · bundled";
        details.Children.Add(new TextBlock { Text = $"{plugin.Manifest.Id}{origin} · {plugin.Directory}", FontSize = 11, Opacity = 0.6, TextTrimming = TextTrimming.CharacterEllipsis });

        // Only a third-party plugin can be updated or uninstalled from here.
        var actions = Actions();
        if (_manager.IsThirdParty(plugin))
        {
            // A queued install or removal replaces the Update and Uninstall buttons with its
            // description and an Undo button.
            var pending = _manager.PendingFor(plugin.Manifest.Id);
            if (pending is not null)
            {
                actions.Children.Add(PendingText(pending));
                actions.Children.Add(Button("Undo", () => _manager.CancelPending(plugin.Manifest.Id)));
            }
            else
            {
                // An Update button appears only when the manager's Updates map has an entry for
                // this id.
                if (_manager.Updates.TryGetValue(plugin.Manifest.Id, out var update))
                {
                    actions.Children.Add(Button($"Update to {update.Version}", () => _ = _manager.InstallFromGalleryAsync(update)));
                }
                actions.Children.Add(Button("Uninstall", () => _ = _manager.UninstallAsync(plugin)));
            }
        }

        return Row(enabled, details, actions);
    }

    private Control CreateGalleryRow(PluginFeedEntry entry)
    {
        // installed is null when no plugin with this id is present; intoThis is null when the
        // running SDK meets the entry's minimum version, otherwise it holds the text shown in red
        // below.
        var installed = _manager.Installed(entry.Id);
        var intoThis = PluginVersion.Incompatibility(entry.MinSdkVersion, SdkInfo.Version);
        // Traced: incompatibility wins; not installed or bundled gives no status text; an
        // installed third-party version older than the entry, e.g. 1.2 against 1.3 (Compare > 0),
        // shows "Installed: 1.2" in orange; an equal or newer one shows "Installed".
        var (status, statusBrush) = intoThis is not null
            ? ("Not compatible", (IBrush)Brushes.IndianRed)
            : installed is null
                ? ("" , Brushes.Gray)
                : !_manager.IsThirdParty(installed)
                    ? ("", Brushes.Gray)
                    : PluginVersion.Compare(entry.Version, installed.Manifest.Version) > 0
                        ? ($"Installed: {installed.Manifest.Version}", Brushes.DarkOrange)
                        : ("Installed", Brushes.SeaGreen);

        var details = Details(entry.Name, entry.Version, entry.Author, status, statusBrush, entry.Description);
        if (intoThis is not null)
        {
            details.Children.Add(new TextBlock { Text = intoThis, Foreground = Brushes.IndianRed, TextWrapping = TextWrapping.Wrap });
        }
        details.Children.Add(new TextBlock { Text = entry.Id, FontSize = 11, Opacity = 0.6 });

        // Branch order: a pending change wins, then bundled plugins get a note instead of buttons,
        // then Install or Update is offered only when compatible and either absent or older; an
        // installed equal-or-newer version gets no action.
        var actions = Actions();
        var pending = _manager.PendingFor(entry.Id);
        if (pending is not null)
        {
            actions.Children.Add(PendingText(pending));
            actions.Children.Add(Button("Undo", () => _manager.CancelPending(entry.Id)));
        }
        else if (installed is not null && !_manager.IsThirdParty(installed))
        {
            actions.Children.Add(new TextBlock { Text = $"Part of {Product.Current.Name}", Opacity = 0.6, VerticalAlignment = VerticalAlignment.Center });
        }
        else if (intoThis is null && (installed is null || PluginVersion.Compare(entry.Version, installed.Manifest.Version) > 0))
        {
            actions.Children.Add(Button(installed is null ? "Install" : "Update", () => _ = _manager.InstallFromGalleryAsync(entry)));
        }

        return Row(null, details, actions);
    }

    /// <summary>
    /// Builds a header line of name, version, optional author and optional state text, above an
    /// optional wrapped description; an empty author, state or description leaves that element out,
    /// which is how gallery rows hide an empty status.
    /// </summary>
    private static StackPanel Details(string name, string version, string? author, string stateText, IBrush stateBrush, string? description)
    {
        var line = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children =
            {
                new TextBlock { Text = name, FontWeight = FontWeight.SemiBold },
                new TextBlock { Text = version, Opacity = 0.7 },
            },
        };
        if (author is { Length: > 0 })
        {
            line.Children.Add(new TextBlock { Text = $"by {author}", Opacity = 0.7 });
        }
        if (stateText.Length > 0)
        {
            line.Children.Add(new TextBlock { Text = stateText, Foreground = stateBrush });
        }
        var details = new StackPanel { Spacing = 2, Children = { line } };
        if (description is { Length: > 0 })
        {
            details.Children.Add(new TextBlock { Text = description, TextWrapping = TextWrapping.Wrap });
        }

        return details;
    }

    /// <summary>
    /// Remove reads as a removal at restart; every other kind is shown as an install of
    /// pending.Version.
    /// </summary>
    private static TextBlock PendingText(PendingChange pending) =>
        new()
        {
            Text = pending.Kind == PendingKind.Remove
                ? $"Removed when {Product.Current.Name} restarts"
                : $"{pending.Version} installed when {Product.Current.Name} restarts",
            Foreground = Brushes.DarkOrange,
            VerticalAlignment = VerticalAlignment.Center,
        };

    private static StackPanel Actions() => new()
    {
        Orientation = Orientation.Horizontal,
        Spacing = 6,
        VerticalAlignment = VerticalAlignment.Top,
        Margin = new Thickness(8, 0, 0, 0),
    };

    /// <summary>
    /// Actions are docked right and added before details, so details, as the last child, fills the
    /// middle; gallery rows pass no leading control.
    /// </summary>
    private static DockPanel Row(Control? leading, Control details, Control actions)
    {
        var row = new DockPanel();
        if (leading is not null)
        {
            DockPanel.SetDock(leading, Avalonia.Controls.Dock.Left);
            row.Children.Add(leading);
        }
        DockPanel.SetDock(actions, Avalonia.Controls.Dock.Right);
        row.Children.Add(actions);
        row.Children.Add(details);
        return row;
    }

    /// <summary>
    /// Runs a synchronous action on click; callers that start async work discard the task with "_
    /// =" and do not wait for it.
    /// </summary>
    private static Button Button(string text, Action click)
    {
        var button = new Button { Content = text, Padding = new Thickness(10, 2) };
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>
    /// Adds the "toolbar" style class and awaits the delegate inside the click handler.
    /// </summary>
    private static Button ToolbarButton(string text, Func<Task> click)
    {
        var button = new Button { Content = text };
        button.Classes.Add("toolbar");
        button.Click += async (_, _) => await click();
        return button;
    }
}
