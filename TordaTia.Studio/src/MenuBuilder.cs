using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using TordaTia.Core;
using TordaTia.Sdk;
using TordaTia.Studio.Views;

namespace TordaTia.Studio;

/// <summary>Builds the main menu, editor context menu, toolbar and key bindings.
/// Everything comes from the same <see cref="CommandRegistry"/>, so every
/// surface runs the same commands.</summary>
internal sealed class MenuBuilder
{
    /// <summary>Where Edit entries start to be mirrored in the editor context menu.</summary>
    internal const int EditorMenuFrom = 86;

    private readonly MainWindow _window;
    private readonly CommandRegistry _registry;
    private readonly Action<Exception> _onError;
    private readonly List<Window> _keyTargets = [];
    private readonly List<(Window Window, KeyBinding Binding)> _bindings = [];
    private readonly List<RelayCommand> _relays = [];
    private List<(KeyGesture Gesture, RelayCommand Command)> _gestures = [];

    public MenuBuilder(MainWindow window, CommandRegistry registry, Action<Exception> onError)
    {
        _window = window;
        _registry = registry;
        _onError = onError;
        _keyTargets.Add(window);
        // Relays from earlier rebuilds are already released and gone from _relays, so only the
        // current set is told to requery.
        registry.CanExecuteInvalidated += (_, _) =>
        {
            foreach (var r in _relays)
                r.RaiseCanExecuteChanged();
        };
    }

    /// <summary>The code editor's context menu, always rebuilt from the Edit
    /// entries: pinned once, so a page's reference to it can never go stale
    /// across rebuilds.</summary>
    public ContextMenu EditorMenu { get; } = CreateEditorMenu();

    private static ContextMenu CreateEditorMenu()
    {
        var menu = new ContextMenu();
        // An empty menu is cancelled instead of opening. This happens when Edit has nothing at or
        // past EditorMenuFrom and no submenus.
        menu.Opening += (_, e) => e.Cancel = menu.Items.Count == 0;
        return menu;
    }

    /// <summary>Every command paired with its parsed gesture, as of the last rebuild.</summary>
    public IReadOnlyList<(CommandDefinition Definition, KeyGesture? Gesture)> Entries { get; private set; }
        = [];

    /// <summary>Registers another window: its own chord list has to carry the
    /// same commands, and gestures added later propagate too.</summary>
    public void AddKeyTarget(Window window)
    {
        // A window added after a rebuild still gets every current chord. Later rebuilds reach it
        // through _keyTargets.
        _keyTargets.Add(window);
        foreach (var (gesture, relay) in _gestures)
            Bind(window, gesture, relay);
        // Forgetting a closed window keeps Rebuild from removing bindings from it or binding to it
        // again.
        window.Closed += (_, _) =>
        {
            _keyTargets.Remove(window);
            _bindings.RemoveAll(b => ReferenceEquals(b.Window, window));
        };
    }

    /// <summary>
    /// Tells whether a gesture in a window should be left alone instead of
    /// running its command.
    /// </summary>
    public Func<Window, KeyGesture, bool>? YieldGesture { get; set; }

    /// <summary>
    /// The document's own handler for a gesture that otherwise falls back to a
    /// command: a chord with both meanings would run twice, so it is offered
    /// first.
    /// </summary>
    public Func<Window, KeyGesture, Func<Task?>?>? DocumentKeyHandler { get; set; }

    /// <summary>Clears the chords and rebuilds everything from the registry.
    /// Commands are routed instead of Click handlers so that the menu, the
    /// toolbar and a key are the same call.</summary>
    public void Rebuild()
    {
        // Old bindings come off every window before new ones go on, so a chord never has two
        // bindings from different rebuilds.
        foreach (var (window, binding) in _bindings)
            window.KeyBindings.Remove(binding);
        _bindings.Clear();
        // Menu items from the old build may still hold these relays. Releasing them makes those
        // items disabled and inert.
        foreach (var relay in _relays)
            relay.Release();
        _relays.Clear();
        _gestures = [];

        var menu = new MenuNode("");
        var toolbar = new List<Entry>();
        var entries = new List<(CommandDefinition, KeyGesture?)>();
        // The index breaks ties between equal Order values, so those commands keep their registry
        // order.
        foreach (var (definition, index) in _registry.Commands.Select((c, i) => (c, i)))
        {
            var relay = new RelayCommand(definition.Execute,
                () => _registry.CanExecute(definition), _onError);
            _relays.Add(relay);
            var gesture = ParseGesture(definition.Gesture);
            entries.Add((definition, gesture));
            // A gesture with BindGesture off still shows beside the menu item, but no key runs it.
            if (gesture is not null && definition.BindGesture)
            {
                _gestures.Add((gesture, relay));
                foreach (var window in _keyTargets)
                    Bind(window, gesture, relay);
            }
            var entry = new Entry(definition, index, relay, gesture);
            if (definition.Menu is not null)
                menu.GetOrAdd(MenuPath(definition.Menu)).Entries.Add(entry);
            if (definition.ToolbarText is not null || definition.ToolbarMenu is not null)
                toolbar.Add(entry);
        }
        Entries = entries;

        _window.MainMenu.Items.Clear();
        // Names missing from TopLevelOrder take index TopLevelOrder.Length, so they come after
        // Help, alphabetically and ignoring case.
        foreach (var child in menu.Children
                     .OrderBy(n => { var i = Array.IndexOf(TopLevelOrder, n.Name); return i < 0 ? TopLevelOrder.Length : i; })
                     .ThenBy(n => n.Name, StringComparer.CurrentCultureIgnoreCase))
            _window.MainMenu.Items.Add(CreateMenuItem(child, topLevel: true));

        EditorMenu.Items.Clear();
        // Paths are already mapped by MenuPath here, so a "Devices" menu would appear as
        // "Targets".
        var edit = menu.Children.FirstOrDefault(n => n.Name == "Edit");
        if (edit is not null)
            Fill(EditorMenu.Items, edit.Entries.Where(e => e.Command.Order >= EditorMenuFrom),
                edit.Children);

        BuildToolbar(toolbar);
    }

    private void Bind(Window window, KeyGesture gesture, RelayCommand relay)
    {
        var binding = new KeyBinding
        {
            Gesture = gesture,
            Command = new YieldingCommand(relay,
                () => YieldGesture?.Invoke(window, gesture) ?? false,
                () => DocumentKeyHandler?.Invoke(window, gesture), _onError),
        };
        window.KeyBindings.Add(binding);
        _bindings.Add((window, binding));
    }

    /// <summary>The top level of the menu in its fixed order; everything else
    /// follows alphabetically.</summary>
    private static readonly string[] TopLevelOrder =
    ["File", "Edit", "View", "Git", "Query", "Build", "Debug", "Test", "Targets",
     "Tools", "Window", "Help"];

    /// <summary>A key binding's command: the document's own handler goes first;
    /// otherwise the command runs unless the gesture yields.</summary>
    private sealed class YieldingCommand(
        RelayCommand relay, Func<bool> yields, Func<Func<Task?>?> documentHandler, Action<Exception> onError) : ICommand
    {
        public event EventHandler? CanExecuteChanged
        {
            add => relay.CanExecuteChanged += value;
            remove => relay.CanExecuteChanged -= value;
        }

        /// <summary>
        /// A document handler enables the chord even when the command is disabled or the gesture
        /// yields.
        /// </summary>
        public bool CanExecute(object? parameter)
            => documentHandler() is not null || (!yields() && relay.CanExecute(parameter));

        public async void Execute(object? parameter)
        {
            // The document's handler takes the chord when it has one, so a chord
            // with both a document and a command meaning runs only once.
            if (documentHandler() is { } run)
            {
                try
                {
                    await run();
                }
                catch (Exception failure)
                {
                    onError(failure);
                }
                return;
            }
            relay.Execute(parameter);
        }
    }

    /// <summary>A command as placed in the menu and toolbar.</summary>
    private sealed record Entry(
        CommandDefinition Command,
        int Index,
        RelayCommand Relay,
        KeyGesture? Gesture);

    private static MenuItem CreateMenuItem(MenuNode node, bool topLevel)
    {
        var item = new MenuItem
        {
            // Top-level headers carry an access key.
            Header = topLevel ? AccessKeyed(node.Name) : node.Name,
            Icon = topLevel ? null : MenuIcons.Blank(),
        };
        Fill(item.Items, node.Entries, node.Children);
        return item;
    }

    private static void Fill(ItemCollection items, IEnumerable<Entry> entries, List<MenuNode> children)
    {
        string? previousGroup = null;
        foreach (var (command, _, relay, gesture) in entries
                     .OrderBy(e => e.Command.Order)
                     .ThenBy(e => e.Index))
        {
            // A separator goes in wherever Group changes between neighbours in sorted order, but
            // never first. A group split apart by Order gets a separator at each change.
            if (items.Count > 0 && command.Group != previousGroup)
                items.Add(new Separator());
            items.Add(new MenuItem
            {
                Header = command.Title,
                Command = relay,
                InputGesture = gesture,
                Icon = MenuIcons.For(command.Icon),
            });
            previousGroup = command.Group;
        }
        // A separator between commands and submenus only when both are present.
        if (children.Count > 0 && items.Count > 0)
            items.Add(new Separator());
        foreach (var child in children)
            items.Add(CreateMenuItem(child, topLevel: false));
    }

    /// <summary>Fills the toolbar: a button per command, a dropdown per toolbar
    /// group, and a divider wherever the top-level menu changes.</summary>
    private void BuildToolbar(List<Entry> entries)
    {
        var bar = _window.ToolBarPanel;
        bar.Children.Clear();
        string? previousMenu = null;
        // A group's dropdown is added once, at its first command.
        var groupedNames = new HashSet<string>();
        foreach (var entry in entries)
        {
            // Later commands of an already-placed group are skipped before the divider check, so
            // they leave previousMenu unchanged.
            if (entry.Command.ToolbarMenu is { } name && !groupedNames.Add(name))
                continue;
            // Only the top-level part of the raw path counts. A command without a menu gives null,
            // which differs from any named menu.
            var menu = entry.Command.Menu?.Split('/')[0];
            // The first toolbar item never gets a leading divider.
            if (_window.ToolBarPanel.Children.Count > 0 && menu != previousMenu)
                bar.Children.Add(new Border
                {
                    Width = 1,
                    Margin = new Thickness(4, 3),
                    Background = Brushes.White,
                    Opacity = 0.3,
                });
            previousMenu = menu;

            if (entry.Command.ToolbarMenu is { } group)
            {
                bar.Children.Add(CreateDropDown(
                    group, [.. entries.Where(o => o.Command.ToolbarMenu == group)]));
                continue;
            }
            var button = new Button
            {
                Content = MenuIcons.Labelled(entry.Command.Icon, entry.Command.ToolbarText!),
                Command = entry.Relay,
            };
            button.Classes.Add("toolbar");
            // The tooltip names the command, with its gesture when it has one.
            var title = entry.Command.Title.Replace("_", "");
            ToolTip.SetTip(button, entry.Gesture is null ? title : $"{title} ({entry.Gesture})");
            _window.ToolBarPanel.Children.Add(button);
        }
    }

    /// <summary>A toolbar group: a dropdown showing the first command's icon and
    /// the group's name, listing the group's commands.</summary>
    private static DropDownButton CreateDropDown(string name, List<Entry> entries)
    {
        var flyout = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
        string? previousGroup = null;
        var ordered = entries.OrderBy(e => e.Command.Order).ThenBy(e => e.Index).ToList();
        foreach (var (command, _, relay, gesture) in ordered)
        {
            if (flyout.Items.Count > 0 && command.Group != previousGroup)
                flyout.Items.Add(new Separator());
            flyout.Items.Add(new MenuItem
            {
                Header = command.Title,
                Command = relay,
                InputGesture = gesture,
                Icon = MenuIcons.For(command.Icon),
            });
            previousGroup = command.Group;
        }
        var button = new DropDownButton
        {
            Content = MenuIcons.Labelled(ordered[0].Command.Icon, name),
            Flyout = flyout,
        };
        button.Classes.Add("toolbar");
        ToolTip.SetTip(button, name);
        return button;
    }

    private static KeyGesture? ParseGesture(string? text)
    {
        // A null or blank gesture means no shortcut.
        if (string.IsNullOrWhiteSpace(text))
            return null;
        try
        {
            // The gesture string is translated for the platform before parsing.
            return KeyGesture.Parse(Sdk.KeyGestures.ForPlatform(text));
        }
        catch (ArgumentException)
        {
            // A gesture that fails to parse leaves the command without a shortcut rather than
            // failing the whole rebuild.
            return null;
        }
    }

    /// <summary>Splits a menu path on '/'; a "Devices" top level is shown as
    /// "Targets".</summary>
    internal static string[] MenuPath(string menu)
    {
        // Empty segments are dropped, e.g. "Devices//Deploy/" gives ["Targets", "Deploy"].
        var path = menu.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (path.Length > 0 && path[0] == "Devices")
            path[0] = "Targets";
        return path;
    }

    internal static string AccessKeyed(string name)
        => name == "Targets" ? "Ta_rgets" : "_" + name;

    /// <summary>A node of the menu tree being built.</summary>
    private sealed class MenuNode(string name)
    {
        public string Name { get; } = name;
        public List<MenuNode> Children { get; } = [];
        public List<Entry> Entries { get; } = [];

        public MenuNode GetOrAdd(IEnumerable<string> path)
        {
            var node = this;
            foreach (var segment in path)
            {
                // Matching is exact and per parent, so equal names under different parents are
                // separate nodes.
                var child = node.Children.FirstOrDefault(c => c.Name == segment);
                if (child is null)
                {
                    child = new MenuNode(segment);
                    node.Children.Add(child);
                }
                node = child;
            }
            return node;
        }
    }
}
