using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Media;
using Avalonia.Threading;
using Dock.Avalonia.Controls;
using Dock.Model.Avalonia;
using Dock.Model.Avalonia.Controls;
using Dock.Model.Core;
using Dock.Model.Core.Events;
using Dock.Model.Controls;
using TordaTia.Core;
using TordaTia.Sdk;
using TordaTia.Studio.Views;
using System.Runtime.CompilerServices;
using Avalonia.Layout;
using Avalonia.Interactivity;
using Avalonia.Data;
using Dock.Avalonia.Themes.Fluent;
using Avalonia.Styling;
using Avalonia.Collections;

namespace TordaTia.Studio.Services;

/// <summary>
/// Wires the product layout into the dock: a fixed structure (document area, left side panel,
/// right side panel, bottom panel) with tool windows docked into the sides and shown on demand
/// from the View menu. Tool windows can also be pinned, hidden or floated into their own windows.
/// </summary>
/// <remarks>
/// The root is never replaced: it always holds the full structure and the document windows.
///
///          Main (horizontal)
/// Left  | Center (vertical) | Right
///       | Documents         |
///       | Bottom            |
///
/// A tool window is closed with <c>HideDockable</c> and brought back with <c>RestoreDockable</c>.
/// Each side's panel lives for the whole session and is inserted into the structure once it
/// holds a tool window.
/// </remarks>
internal sealed class DockHost : IToolWindowRegistry
{
    /// <summary>
    /// Default proportion per side. Fractions of the full width or height, so they adapt to the
    /// current window size and the user can still resize each side afterwards.
    /// </summary>
    private static readonly Dictionary<ToolWindowLocation, double> DefaultProportions = new()
    {
        [ToolWindowLocation.Left] = 0.20,
        [ToolWindowLocation.Right] = 0.20,
        [ToolWindowLocation.Bottom] = 0.28,
    };

    /// <summary>
    /// Default size of a pinned tool window per side, in pixels.
    /// </summary>
    private static readonly Dictionary<ToolWindowLocation, double> DefaultPinnedSizes = new()
    {
        [ToolWindowLocation.Left] = 300,
        [ToolWindowLocation.Right] = 300,
        [ToolWindowLocation.Bottom] = 250,
    };

    private const string StartPageId = "startPage";

    private readonly CommandRegistry _commands;

    private readonly IProportionalDock _main;

    private readonly IProportionalDock _center;

    private Func<Control>? _createStartPage;

    private bool _attached;

    /// <summary>
    /// Registered tool windows, in registration order.
    /// </summary>
    private readonly Dictionary<string, ToolEntry> _tools = new(StringComparer.Ordinal);

    /// <summary>
    /// Tool window ids ordered by when each last became active, most recent first; drives the
    /// order of <see cref="OpenToolWindows"/>.
    /// </summary>
    private readonly List<string> _toolsUsed = new();

    /// <summary>
    /// Pinned and hidden state of tool windows that were unregistered, applied again when a tool
    /// window with the same id is registered.
    /// </summary>
    private readonly Dictionary<string, (bool Pinned, bool Hidden)> _removed = new(StringComparer.Ordinal);

    /// <summary>
    /// One persistent tool dock per side, inserted into the fixed structure in <see cref="Attach"/>
    /// or on first use.
    /// </summary>
    private readonly Dictionary<ToolWindowLocation, IToolDock> _toolDocks = new();

    /// <summary>
    /// Registered document windows by id, in registration order.
    /// </summary>
    private readonly Dictionary<string, DocumentWindow> _documentWindows = new(StringComparer.Ordinal);

    public DockHost(CommandRegistry commands)
    {
        _commands = commands;

        // Closing a tool moves it to the root's hidden list, and Show reverses that with
        // RestoreDockable. Closed documents are removed rather than hidden, which is why
        // ShowDocumentWindow recreates them.
        var factory = new TordaTiaDockFactory(this) { HideToolsOnClose = true, HideDocumentsOnClose = false };
        Factory = factory;
        Overflow = new ToolTabOverflow(this);

        Documents = Factory.CreateDocumentDock();
        Documents.Id = "documents";
        Documents.Title = "Documents";
        Documents.IsCollapsable = false;
        Documents.CanCreateDocument = false;

        foreach (var location in Enum.GetValues<ToolWindowLocation>())
        {
            var dock = Factory.CreateToolDock();
            dock.Id = location.ToString();
            dock.Title = location.ToString();
            dock.Alignment = location switch
            {
                ToolWindowLocation.Left => Dock.Model.Core.Alignment.Left,
                ToolWindowLocation.Right => Dock.Model.Core.Alignment.Right,
                _ => Dock.Model.Core.Alignment.Bottom,
            };
            dock.Proportion = DefaultProportions[location];

            _toolDocks[location] = dock;
        }

        // Center stacks Documents over the bottom panel; Main holds the side panels around Center.
        _center = Factory.CreateProportionalDock();
        _center.Id = "center";
        _center.Orientation = Dock.Model.Core.Orientation.Vertical;
        _center.IsCollapsable = false;

        _main = Factory.CreateProportionalDock();
        _main.Id = "main";
        _main.Orientation = Dock.Model.Core.Orientation.Horizontal;
        _main.IsCollapsable = false;

        Root = Factory.CreateRootDock();
        Root.Id = "root";
        Root.PinnedDockDisplayMode = PinnedDockDisplayMode.Overlay;

        Control = new DockControl { Factory = Factory, InitializeFactory = true, InitializeLayout = true };

        Factory.WindowOpened += (_, e) =>
        {
            if (e.Window?.Host is Window window)
            {
                HostWindowOpened?.Invoke(window);
            }

            if (e.Window is { } windowRoot)
            {
                // Post: when a floating window opens, the tool has not been moved into it yet.
                Dispatcher.UIThread.Post(() => UpdateFloatingTitle(windowRoot), DispatcherPriority.Loaded);
            }
        };

        Factory.ActiveDockableChanged += (_, e) =>
        {
            if (e.Dockable is { } active && FindRoot(active)?.Window is { } floatingWindow)
            {
                UpdateFloatingTitle(floatingWindow);
            }

            // Activation and focus both move a registered tool to the front of the
            // most-recently-used list.
            TouchTool(e.Dockable);
        };

        Factory.FocusedDockableChanged += (_, e) => TouchTool(e.Dockable);
    }

    public Factory Factory { get; }

    internal ToolTabOverflow Overflow { get; }

    public IRootDock Root { get; }

    public IDocumentDock Documents { get; }

    public DockControl Control { get; }

    /// <summary>
    /// Tool windows that are shown when the user has no saved layout.
    /// </summary>
    public IReadOnlyCollection<string> OpenByDefault { get; init; } = Product.Current.OpenToolWindows.ToArray();

    /// <summary>
    /// When set, tool windows not listed in <see cref="OpenByDefault"/> start closed.
    /// </summary>
    public bool OthersClosedByDefault { get; init; } = Product.Current.OtherToolWindowsClosed;

    /// <summary>
    /// Registered ids of tool windows that open in document windows rather than the side panels.
    /// </summary>
    public IReadOnlyCollection<string> AsDocuments { get; init; } = Product.Current.DocumentToolWindows.ToArray();

    /// <summary>
    /// Side name to initial size fraction, replacing the built-in defaults.
    /// </summary>
    public IReadOnlyDictionary<string, double> DefaultSizes { get; init; } = Product.Current.ToolWindowSizes;

    /// <summary>
    /// Raised for every dock window host that opens, so anything that belongs on every window
    /// can be added to windows that do not exist yet.
    /// </summary>
    public event Action<Window>? HostWindowOpened;

    /// <summary>
    /// Lets the shell veto closing a floating window. Closing is allowed when unset.
    /// </summary>
    public Func<IDockWindow, bool>? FloatingWindowCloseGuard { get; set; }

    /// <summary>
    /// Size fraction for one side: read from <see cref="DefaultSizes"/> when set to a plausible
    /// value, otherwise the built-in default.
    /// </summary>
    private double DefaultProportion(ToolWindowLocation location)
    {
        // The value must lie strictly between 0.05 and 0.9. Keys are side names as ToString gives
        // them, e.g. "Bottom".
        return DefaultSizes.TryGetValue(location.ToString(), out var size) && size is > 0.05 and < 0.9
            ? size
            : DefaultProportions[location];
    }

    /// <inheritdoc />
    public void Register(ToolWindowDefinition toolWindow)
    {
        // Ids are unique across tool windows and document windows, and a duplicate throws before
        // any content is created.
        if (_tools.ContainsKey(toolWindow.Id) || _documentWindows.ContainsKey(toolWindow.Id))
        {
            throw new InvalidOperationException($"A tool window with id '{toolWindow.Id}' is already registered.");
        }

        // Document windows get no Tool, icon or side dock. Their content is created now but placed
        // only when shown.
        if (AsDocuments.Contains(toolWindow.Id))
        {
            _documentWindows.Add(toolWindow.Id, new DocumentWindow(toolWindow, toolWindow.CreateContent()));
            RegisterViewCommand(toolWindow);
            return;
        }

        var tool = new Tool { Id = toolWindow.Id, Title = toolWindow.Title, Content = toolWindow.CreateContent() };
        if (toolWindow.Icon is { } icon)
        {
            ToolIcons.AddOrUpdate(tool, icon);
        }

        var entry = new ToolEntry(toolWindow, tool);
        _tools.Add(toolWindow.Id, entry);

        // Before Attach, the tool is only recorded, and Attach later places it with any saved
        // state.
        if (_attached)
        {
            var dock = EnsureAttached(toolWindow.Location);
            Factory.AddDockable(dock, tool);
            // Pinned takes precedence here, so a tool stored as both pinned and hidden comes back
            // pinned only.
            if (_removed.Remove(toolWindow.Id, out var previousState))
            {
                if (previousState.Pinned)
                {
                    Factory.PinDockable(tool);
                }
                else if (previousState.Hidden)
                {
                    Factory.HideDockable(tool);
                }
            }
            else
            {
                ApplyDefault(entry);
            }
        }

        RegisterViewCommand(toolWindow);
    }

    private void RegisterViewCommand(ToolWindowDefinition toolWindow)
    {
        _commands.Register(new CommandDefinition($"view.toolWindow.{toolWindow.Id}", toolWindow.Title, () => Show(toolWindow.Id))
        {
            Menu = "View",
            Group = "toolWindows",
            Order = toolWindow.Order,
            Icon = toolWindow.Icon,
        });
    }

    /// <summary>
    /// Shows document windows at startup, in registration order on top of the document area.
    /// </summary>
    public void ShowDocumentWindows()
    {
        var previouslyActive = Documents.ActiveDockable;
        foreach (var id in _documentWindows.Keys)
        {
            ShowDocumentWindow(id);
        }

        // Showing each window makes it active; restore the document that was active before.
        if (previouslyActive is not null && IsAttached(previouslyActive))
        {
            Activate(previouslyActive);
        }
    }

    private void ShowDocumentWindow(string id)
    {
        var window = _documentWindows[id];
        var document = window.Document;
        // A document the user closed is no longer attached. It is replaced by a new document that
        // hosts the same content control.
        if (document is null || !IsAttached(document))
        {
            // Detach the content from the old document so the new document can host it.
            if (window.Document is { } detached)
            {
                detached.Content = null;
            }

            window.Document = document = new Document
            {
                Id = id,
                Title = window.Definition.Title,
                Content = window.Content,
                CanPin = false,
            };
            Factory.AddDockable(Documents, document);
        }

        Activate(document);
    }

    /// <summary>
    /// The current tool window container for an id, if it is registered.
    /// </summary>
    internal IDockable? FindTool(string id)
    {
        return _tools.TryGetValue(id, out var entry) ? entry.Tool : null;
    }

    /// <inheritdoc />
    public void Unregister(string id)
    {
        if (_documentWindows.Remove(id, out var removedWindow))
        {
            if (removedWindow.Document is { } removedDocument
                && removedDocument.Owner is IDock documents
                && documents.VisibleDockables?.Contains(removedDocument) == true)
            {
                Factory.RemoveDockable(removedDocument, true);
            }

            if (removedWindow.Document is not null)
            {
                removedWindow.Document.Content = null;
            }

            (removedWindow.Content as IDisposable)?.Dispose();
            _commands.Unregister($"view.toolWindow.{id}");
            return;
        }

        // Unknown ids are ignored.
        if (!_tools.Remove(id, out var entry))
        {
            return;
        }

        var tool = entry.Tool;

        var root = FindRoot(tool) ?? Root;
        // The state is captured before the tool leaves its lists, so registering the same id again
        // restores it as pinned or hidden.
        _removed[id] = (Factory.IsDockablePinned(tool, root), root.HiddenDockables?.Contains(tool) == true);

        // A hidden tool is only dropped from the hidden list. A pinned tool is unpinned before it
        // is removed from its owner's visible list.
        if (root.HiddenDockables?.Contains(tool) == true)
        {
            root.HiddenDockables.Remove(tool);
        }
        else
        {
            if (Factory.IsDockablePinned(tool, root))
            {
                Factory.UnpinDockable(tool);
            }

            if (tool.Owner is IDock owner && owner.VisibleDockables is not null && owner.VisibleDockables.Contains(tool))
            {
                Factory.RemoveDockable(tool, true);
            }
        }

        var content = tool.Content;
        // The content is detached from the tool before it is disposed.
        tool.Content = null;
        (content as IDisposable)?.Dispose();
        _commands.Unregister($"view.toolWindow.{id}");
    }

    /// <summary>
    /// Ids and titles of the tool windows that are shown, most recently used first.
    /// </summary>
    public IReadOnlyList<(string Id, string Title)> OpenToolWindows()
    {
        var result = new List<(string Id, string Title)>();

        result.AddRange(_tools.Values
            // Attached and not in its root's hidden list.
            .Where(t => IsAttached(t.Tool) && FindRoot(t.Tool)?.HiddenDockables?.Contains(t.Tool) != true)
            .OrderBy(t =>
            {
                // Example: with a used list of [b, a], tools a, b and c come out as b, a, c.
                // Unused tools go after all used ones, ordered by Order.
                var position = _toolsUsed.IndexOf(t.Definition.Id);
                return position < 0 ? int.MaxValue : position;
            })
            // Tools never activated since startup fall back to registration order.
            .ThenBy(t => t.Definition.Order)
            .Select(t => (t.Definition.Id, t.Definition.Title)));

        return result;
    }

    /// <summary>
    /// Moves a tool window container to the most-recently-used position, if it is registered.
    /// </summary>
    private void TouchTool(IDockable? dockable)
    {
        // The reference check skips any other dockable that shares a registered id, such as a side
        // dock whose id equals a tool id.
        if (dockable?.Id is not { } id || !_tools.TryGetValue(id, out var entry) || entry.Tool != dockable)
        {
            return;
        }

        _toolsUsed.Remove(id);
        _toolsUsed.Insert(0, id);
    }

    /// <inheritdoc />
    public void Show(string id)
    {
        if (_documentWindows.ContainsKey(id))
        {
            ShowDocumentWindow(id);
            return;
        }

        if (!_tools.TryGetValue(id, out var entry))
        {
            return;
        }

        var tool = entry.Tool;
        var root = FindRoot(tool) ?? Root;
        // A hidden tool is restored before the pinned check. A pinned tool is then only previewed,
        // not docked.
        if (root.HiddenDockables?.Contains(tool) == true)
        {
            Factory.RestoreDockable(tool);
        }

        if (Factory.IsDockablePinned(tool, root))
        {
            Factory.PreviewPinnedDockable(tool);
            return;
        }

        if (!IsAttached(tool))
        {
            if (tool.Owner is IDock previousOwner)
            {
                // Drop the tool from its previous owner before adding it to its side panel.
                previousOwner.VisibleDockables?.Remove(tool);
            }

            Factory.AddDockable(EnsureAttached(entry.Definition.Location), tool);
        }

        // Open pinned previews are closed before the tool is activated.
        Factory.HidePreviewingDockables(Root);
        Activate(tool);
    }

    /// <summary>
    /// Puts the fixed structure into the control and applies saved panel sizes.
    /// </summary>
    public void Attach(ContentControl host, DockLayoutState? state, Func<Control> createStartPage)
    {
        _createStartPage = createStartPage;

        // Tools are ordered by saved index, with tools that have no saved state last, and ties are
        // broken by Order. A saved location that parses (case-insensitive) overrides the
        // definition's side.
        var entries = _tools.Values.Select(entry => (entry, state: state?.ToolWindows.GetValueOrDefault(entry.Definition.Id)))
            .Select(p => (p.entry, p.state, location: ParseLocation(p.state?.Location) ?? p.entry.Definition.Location))
            .OrderBy(p => p.state?.Index ?? int.MaxValue)
            .ThenBy(p => p.entry.Definition.Order)
            .ToList();

        foreach (var (location, dock) in _toolDocks)
        {
            dock.VisibleDockables = Factory.CreateList<IDockable>(entries
                .Where(p => p.location == location)
                .Select(p => p.entry.Tool)
                .ToArray());
            dock.ActiveDockable = dock.VisibleDockables.FirstOrDefault();

            // A saved proportion outside the open range 0.05 to 0.9 is ignored. For example, 0.95
            // for Left falls back to 0.20 unless DefaultSizes gives another value.
            dock.Proportion = state?.Proportions.TryGetValue(location.ToString(), out var size) == true && size is > 0.05 and < 0.9
                ? size
                : DefaultProportion(location);
        }

        Documents.VisibleDockables = Factory.CreateList<IDockable>(Array.Empty<IDockable>());
        _center.VisibleDockables = Factory.CreateList<IDockable>(new IDockable[] { Documents });
        _main.VisibleDockables = Factory.CreateList<IDockable>(new IDockable[] { _center });
        foreach (var location in Enum.GetValues<ToolWindowLocation>())
        {
            // Only sides that hold at least one tool enter the structure now. Empty sides are
            // inserted later by EnsureAttached.
            if (_toolDocks[location].VisibleDockables!.Count > 0)
            {
                Insert(location);
            }
        }
        Root.VisibleDockables = Factory.CreateList<IDockable>(new IDockable[] { _main });
        Root.DefaultDockable = _main;
        Root.ActiveDockable = _main;

        Control.Layout = Root;
        host.Content = Control;
        // This is set before the saved or default states are applied. From here on, Register adds
        // new tools straight into the live side docks.
        _attached = true;

        foreach (var (entry, toolState, location) in entries)
        {
            if (toolState is null)
            {
                ApplyDefault(entry);
                continue;
            }

            if (toolState.Pinned)
            {
                Factory.PinDockable(entry.Tool);
                // The value serves as both width and height, and PinnedSize later reads only the
                // one that fits the side. Sizes outside 50 to 4000 pixels (exclusive) fall back to
                // the default, e.g. a saved 30 on Bottom gives 250.
                var size = toolState.PinnedSize is { } saved and > 50 and < 4000 ? saved : DefaultPinnedSizes[location];
                entry.Tool.SetPinnedBounds(0, 0, size, size);
            }

            // A tool saved as both pinned and hidden gets both applied, pinning first.
            if (toolState.Hidden)
            {
                Factory.HideDockable(entry.Tool);
            }
        }
    }

    /// <summary>
    /// Hides or pins a tool window per its <see cref="ToolWindowDefinition.Default"/>, or per
    /// <see cref="OpenByDefault"/> and <see cref="OthersClosedByDefault"/> when they are set.
    /// </summary>
    private void ApplyDefault(ToolEntry entry)
    {
        // OpenByDefault wins over OthersClosedByDefault, which in turn wins over the definition's
        // own Default.
        var mode = OpenByDefault.Contains(entry.Definition.Id)
            ? ToolWindowDefault.Open
            : OthersClosedByDefault
                ? ToolWindowDefault.Closed
                : entry.Definition.Default;
        // Open needs no action, because the tool stays docked where it was added.
        switch (mode)
        {
            case ToolWindowDefault.Closed:
                Factory.HideDockable(entry.Tool);
                break;

            case ToolWindowDefault.AutoHide:
                Factory.PinDockable(entry.Tool);
                var size = DefaultPinnedSizes[entry.Definition.Location];
                // The same size is used for both axes, and PinnedSize reads back the axis that
                // matters for the side.
                entry.Tool.SetPinnedBounds(0, 0, size, size);
                break;
        }
    }

    /// <summary>
    /// Snapshot of panel proportions and tool window visibility for the layout file.
    /// </summary>
    public DockLayoutState CaptureState()
    {
        var state = new DockLayoutState();
        foreach (var (id, entry) in _tools)
        {
            // OriginalOwner is checked before Owner. When neither leads to a side dock, the
            // definition's side is saved with index 0.
            var dock = FindToolDock(entry.Tool.OriginalOwner ?? entry.Tool.Owner);
            var location = dock is null
                ? entry.Definition.Location
                : _toolDocks.First(d => d.Value == dock).Key;
            state.ToolWindows[id] = new ToolWindowState
            {
                Location = location.ToString(),
                // A tab the overflow pinned to the panel's edge keeps its place among the panel's tabs.
                Index = dock is null ? 0 : Overflow.Tabs(dock).IndexOf(entry.Tool),
                Hidden = Root.HiddenDockables?.Contains(entry.Tool) == true,
                Pinned = Factory.IsDockablePinned(entry.Tool, Root) && !Overflow.IsOverflowed(entry.Tool),
                PinnedSize = PinnedSize(entry.Tool, location),
            };
        }

        foreach (var (location, dock) in _toolDocks)
        {
            // Only sides in the structure with an in-range proportion are saved. Other sides take
            // their defaults on the next Attach.
            if (IsAttached(dock) && dock.Proportion > 0.05 && dock.Proportion < 0.9)
            {
                state.Proportions[location.ToString()] = dock.Proportion;
            }
        }

        foreach (var (window, leaves, active) in FloatingWindows())
        {
            // Only registered tools count, so a window holding only documents, or nothing, is
            // skipped.
            var items = leaves.OfType<Tool>().Where(t => t.Id is not null && _tools.ContainsKey(t.Id)).ToList();
            if (items.Count == 0)
            {
                // Document windows and empty containers are not restored.
                continue;
            }

            window.Items = items.Select(t => t.Id!).ToList();
            // This is null when the active leaf is a document or there is no active leaf.
            window.Active = (active as Tool)?.Id;
            state.FloatingWindows.Add(window);
        }

        return state;
    }

    /// <summary>
    /// Last pinned bounds the tool reported for the given side. <c>GetPinnedBounds</c> yields the
    /// width when part of the left or right side and the height when part of the bottom side.
    /// </summary>
    private static double? PinnedSize(Tool tool, ToolWindowLocation location)
    {
        tool.GetPinnedBounds(out _, out _, out var width, out var height);
        var size = location == ToolWindowLocation.Bottom ? height : width;
        // NaN, infinity, zero or a negative size yields null, so Attach falls back to the default
        // pinned size.
        return double.IsFinite(size) && size > 0 ? size : null;
    }

    /// <summary>
    /// Scans the floating dock windows, each described by a snapshot of its frame, its leaf
    /// dockables and its active leaf.
    /// </summary>
    public IEnumerable<(FloatingWindowState Window, IReadOnlyList<IDockable> Leaves, IDockable? Active)> FloatingWindows()
    {
        // The window list is copied, so windows may open or close while this lazy sequence is
        // being enumerated.
        foreach (var window in Root.Windows?.ToList() ?? new List<IDockWindow>())
        {
            if (window.Layout is not IRootDock layout)
            {
                continue;
            }

            // Save is called before X, Y, Width and Height are read, so the snapshot matches the
            // open window.
            window.Save();
            var state = new FloatingWindowState { X = window.X, Y = window.Y, Width = window.Width, Height = window.Height };
            // Leaves is lazy, so copying it fixes the list at the moment of the scan.
            yield return (state, new List<IDockable>(Leaves(layout)), ActiveLeaf(layout));
        }
    }

    /// <summary>
    /// Re-opens floating dock windows captured by <see cref="CaptureState"/>, with their frames
    /// and item order.
    /// </summary>
    public void RestoreFloatingToolWindows(IEnumerable<FloatingWindowState> windows)
    {
        foreach (var window in windows)
        {
            var dockables = window.Items
                .Select(id => _tools.GetValueOrDefault(id)?.Tool)
                .OfType<Tool>()
                .Where(t => IsAttached(t) && Root.HiddenDockables?.Contains(t) != true && !Factory.IsDockablePinned(t, Root))
                .ToList();
            // When the saved active id matches none of the tools, Float activates the first one.
            Float(dockables, window, dockables.FirstOrDefault(t => t.Id == window.Active));
        }
    }

    /// <summary>
    /// Moves the tool windows into a window at the saved frame and makes one of them the active
    /// tab.
    /// </summary>
    public void Float(IReadOnlyList<IDockable> dockables, FloatingWindowState bounds, IDockable? active)
    {
        // SplitToWindow moves the first tool out of its current owner, so that tool must have a
        // dock owner.
        if (dockables.Count == 0 || dockables[0].Owner is not IDock owner)
        {
            return;
        }

        var dockable = dockables[0];
        Factory.SplitToWindow(owner, dockable, bounds.X, bounds.Y, bounds.Width, bounds.Height);
        // After the split, the first tool's owner is the new window's tab dock, and the remaining
        // tools are added to it.
        if (dockable.Owner is not IDock tabs)
        {
            return;
        }

        // Once the host window extends its client area, apply the saved frame again.
        if (FindRoot(dockable)?.Window?.Host is Window host && !host.ExtendClientAreaToDecorationsHint)
        {
            // Place removes itself the first time the hint turns true, so the frame is applied
            // once. No handler is added when the hint is already set.
            void Place(object? sender, AvaloniaPropertyChangedEventArgs e)
            {
                if (e.Property != Window.ExtendClientAreaToDecorationsHintProperty || e.NewValue is not true)
                {
                    return;
                }

                host.PropertyChanged -= Place;
                host.Width = bounds.Width;
                host.Height = bounds.Height;
                // Coordinates are truncated to whole pixels, e.g. 120.7 becomes 120.
                host.Position = new PixelPoint((int)bounds.X, (int)bounds.Y);
            }

            host.PropertyChanged += Place;
        }

        foreach (var rest in dockables.Skip(1))
        {
            // Each further tool leaves its current owner through the factory only while it is
            // still listed there.
            if (rest.Owner is IDock previousOwner && previousOwner.VisibleDockables?.Contains(rest) == true)
            {
                Factory.RemoveDockable(rest, true);
            }

            Factory.AddDockable(tabs, rest);
        }

        Activate(active ?? dockable);
    }

    /// <summary>
    /// Closes every open document window whose id satisfies the predicate.
    /// </summary>
    public void CloseDocuments(Func<string, bool> match)
    {
        var containers = new List<IDockable> { Root };
        // Floating window layouts are searched as well as the main root.
        containers.AddRange((Root.Windows ?? new List<IDockWindow>()).Select(w => w.Layout).OfType<IDockable>());
        // Matches are collected into a list first, because closing documents changes the trees
        // being walked.
        foreach (var document in containers.SelectMany(Leaves).OfType<Document>()
            .Where(d => d.Id is not null && match(d.Id)).ToList())
        {
            Factory.CloseDockable(document);
        }
    }

    /// <summary>
    /// Leaf dockables under a dock or window layout (the container itself when it is a leaf).
    /// </summary>
    private static IEnumerable<IDockable> Leaves(IDockable dockable)
    {
        return dockable is IDock dock
            ? (dock.VisibleDockables ?? new System.Collections.Generic.List<IDockable>()).SelectMany(Leaves)
            : dockable is Tool or Document ? new[] { dockable } : Array.Empty<IDockable>();
    }

    /// <summary>
    /// Active tool window container in a dock or window layout, at the deepest level.
    /// </summary>
    private static IDockable? ActiveLeaf(IDockable dockable)
    {
        while (dockable is IDock dock && dock.ActiveDockable is { } active)
        {
            dockable = active;
        }

        // This is null when the chain ends at a dock that has no active child.
        return dockable is IDock ? null : dockable;
    }

    /// <summary>
    /// Reopens every tool window in its default dock, unpinned and docked.
    /// </summary>
    public void ResetToolWindows()
    {
        // Overflow state is cleared before any tool is moved.
        Overflow.Forget();
        foreach (var entry in _tools.Values.OrderBy(e => e.Definition.Order))
        {
            var tool = entry.Tool;
            var root = FindRoot(tool) ?? Root;
            // Each tool is restored, then unpinned, before it is placed in its default side dock.
            if (root.HiddenDockables?.Contains(tool) == true)
            {
                Factory.RestoreDockable(tool);
            }

            if (Factory.IsDockablePinned(tool, root))
            {
                Factory.UnpinDockable(tool);
            }

            var target = EnsureAttached(entry.Definition.Location);
            if (tool.Owner is IDock previousOwner && previousOwner.VisibleDockables?.Contains(tool) == true)
            {
                // A tool already in the target is removed from that list directly and reinserted
                // at the computed index below. From any other owner it leaves through the factory.
                if (previousOwner == target)
                {
                    previousOwner.VisibleDockables.Remove(tool);
                }
                else
                {
                    Factory.RemoveDockable(tool, true);
                }
            }

            // Registration order among the tools already in the dock.
            var index = target.VisibleDockables.Count(d => _tools.TryGetValue(d.Id!, out var other) && other.Definition.Order <= entry.Definition.Order);
            Factory.InsertDockable(target, tool, index);
        }

        // Defaults are applied in a second pass, once every tool sits in its side dock.
        foreach (var entry in _tools.Values.OrderBy(e => e.Definition.Order))
        {
            ApplyDefault(entry);
        }

        foreach (var (location, dock) in _toolDocks)
        {
            dock.Proportion = DefaultProportion(location);
            if (dock.VisibleDockables?.Count > 0)
            {
                dock.ActiveDockable = dock.VisibleDockables[0];
            }
        }

        // This reopens document windows the user closed, while keeping the previously active
        // document active.
        ShowDocumentWindows();
    }

    /// <inheritdoc />
    public void ShowDocument(string id, string title, Control content)
    {
        // Only the main document dock is searched. An existing document with the id gets the new
        // title and content.
        var document = Documents.VisibleDockables?.OfType<Document>().FirstOrDefault(d => d.Id == id);
        if (document is null)
        {
            document = new Document { Id = id, Title = title, Content = content, CanPin = false };
            Factory.AddDockable(Documents, document);
        }
        else
        {
            document.Title = title;
            document.Content = content;
        }

        Activate(document);
    }

    /// <inheritdoc />
    public void ShowStartPage()
    {
        var startPage = Documents.VisibleDockables?.FirstOrDefault(d => d.Id == StartPageId);
        // Before Attach there is no factory for the start page, so the call only activates a start
        // page that already exists.
        if (startPage is null && _createStartPage is not null)
        {
            startPage = new Document { Id = StartPageId, Title = "Start Page", Content = _createStartPage(), CanPin = false };
            Factory.AddDockable(Documents, startPage);
        }

        if (startPage is not null)
        {
            Activate(startPage);
        }
    }

    /// <summary>
    /// Makes a dockable active in its owner and the window it belongs to.
    /// </summary>
    public void Activate(IDockable dockable)
    {
        Factory.SetActiveDockable(dockable);
        // Focus is set only when the dockable has a dock owner.
        if (dockable.Owner is IDock owner)
        {
            Factory.SetFocusedDockable(owner, dockable);
        }
    }

    /// <summary>
    /// True when the dockable is reachable from a root dock, either through visible dockables or
    /// through the root's hidden and pinned lists.
    /// </summary>
    public static bool IsAttached(IDockable dockable)
    {
        var child = dockable;
        while (child.Owner is { } owner)
        {
            if (owner is IDock ownerDock && ownerDock.VisibleDockables?.Contains(child) == true)
            {
                child = owner;
                continue;
            }

            // A hidden or pinned tool is not in its owner's visible list. It still counts as
            // attached when the root above that owner holds it in its hidden or pinned lists.
            return FindRoot(owner) is { } ownerRoot && IsInRootLists(ownerRoot, child);
        }

        // A dock with no owner counts as attached only when it is itself a root.
        return child is IRootDock;
    }

    /// <summary>
    /// Titles a floating window after its active tool or document.
    /// </summary>
    private static void UpdateFloatingTitle(IDockWindow dockWindow)
    {
        IDockable? active = dockWindow.Layout;
        while (active is IDock dock && dock.ActiveDockable is { } next)
        {
            active = next;
        }

        // An empty title, or a chain that ends at a dock, leaves the window title unchanged.
        if (dockWindow.Host is Window window && active is { Title: { Length: > 0 } title } and not IDock)
        {
            window.Title = $"{title} - {Product.Current.Name}";
        }
    }

    /// <summary>
    /// The root dock above a dockable, found by walking its owners.
    /// </summary>
    public static IRootDock? FindRoot(IDockable dockable)
    {
        for (IDockable? current = dockable; current is not null; current = current.Owner)
        {
            if (current is IRootDock root)
            {
                return root;
            }
        }

        return null;
    }

    private static bool IsInRootLists(IRootDock root, IDockable dockable)
    {
        return root.HiddenDockables?.Contains(dockable) == true
            || root.LeftPinnedDockables?.Contains(dockable) == true
            || root.RightPinnedDockables?.Contains(dockable) == true
            || root.TopPinnedDockables?.Contains(dockable) == true
            || root.BottomPinnedDockables?.Contains(dockable) == true;
    }

    /// <summary>
    /// Side tool dock containing a dockable, or null.
    /// </summary>
    private IToolDock? FindToolDock(IDockable? dockable)
    {
        for (IDockable? current = dockable; current is not null; current = current.Owner)
        {
            // Only the four side docks match, so any other tool dock, e.g. one inside a floating
            // window, is passed over.
            if (current is IToolDock tools && _toolDocks.ContainsValue(tools))
            {
                return tools;
            }
        }

        return null;
    }

    /// <summary>
    /// The side's tool dock, inserted into the structure first when it is not attached.
    /// </summary>
    private IToolDock EnsureAttached(ToolWindowLocation location)
    {
        var dock = _toolDocks[location];
        if (!IsAttached(dock))
        {
            dock.VisibleDockables ??= Factory.CreateList<IDockable>(Array.Empty<IDockable>());
            // A NaN proportion is replaced by the side default before the dock enters the
            // structure.
            if (double.IsNaN(dock.Proportion))
            {
                dock.Proportion = DefaultProportion(location);
            }

            Insert(location, initialized: true);
        }

        return dock;
    }

    /// <summary>
    /// Adds the side dock and a splitter to its proportional dock: Left at the start of Main,
    /// Right at the end of Main, Bottom at the end of Center.
    /// </summary>
    private void Insert(ToolWindowLocation location, bool initialized = false)
    {
        var dock = _toolDocks[location];
        // The flag named atEnd actually selects index 0. Left produces Main = [dock, splitter,
        // Center], and Right produces Main = [..., Center, splitter, dock]. Bottom produces Center
        // = [Documents, splitter, dock].
        var (panel, atEnd) = location switch
        {
            ToolWindowLocation.Left => (_main, true),
            ToolWindowLocation.Right => (_main, false),
            _ => (_center, false),
        };

        var splitter = Factory.CreateProportionalDockSplitter();
        // From Attach, before the layout reaches the control, the child lists are edited directly.
        // Once the layout is live, insertion goes through the factory instead.
        if (!initialized)
        {
            var children = panel.VisibleDockables!;
            if (atEnd)
            {
                // The splitter goes in first and the dock is then put at the same index, so the
                // dock ends up in front of its splitter.
                children.Insert(0, splitter);
                children.Insert(0, dock);
            }
            else
            {
                children.Add(splitter);
                children.Add(dock);
            }

            return;
        }

        if (atEnd)
        {
            Factory.InsertDockable(panel, splitter, 0);
            Factory.InsertDockable(panel, dock, 0);
        }
        else
        {
            Factory.AddDockable(panel, splitter);
            Factory.AddDockable(panel, dock);
        }
    }

    private static ToolWindowLocation? ParseLocation(string? text)
    {
        return Enum.TryParse<ToolWindowLocation>(text, true, out var location) ? location : null;
    }

    private sealed record ToolEntry(ToolWindowDefinition Definition, Tool Tool);

    /// <summary>
    /// A document-area tool window: registered and shown in the document dock, not a panel tool.
    /// </summary>
    private sealed class DocumentWindow
    {
        public DocumentWindow(ToolWindowDefinition definition, Control content)
        {
            Definition = definition;
            Content = content;
        }

        public ToolWindowDefinition Definition { get; }

        public Control Content { get; }

        public Document? Document { get; set; }
    }

    /// <summary>
    /// Factory that gives floating windows the close-time guard.
    /// </summary>
    internal sealed class TordaTiaDockFactory : Factory
    {
        public TordaTiaDockFactory(DockHost host)
        {
            Host = host;
        }

        public DockHost Host { get; }

        public override IDockWindow CreateDockWindow()
        {
            return new GuardedDockWindow(Host);
        }
    }

    /// <summary>
    /// A floating dock window that asks the host before letting itself close.
    /// </summary>
    private sealed class GuardedDockWindow : Dock.Model.Avalonia.Core.DockWindow
    {
        private readonly DockHost _host;

        public GuardedDockWindow(DockHost host)
        {
            _host = host;
        }

        public override bool OnClose()
        {
            // The guard runs first, and base.OnClose runs only when the guard allows closing. A
            // missing guard allows it.
            return (_host.FloatingWindowCloseGuard?.Invoke(this) ?? true) && base.OnClose();
        }
    }

    /// <summary>
    /// Icon template for tool tabs and inactive tool chrome headers.
    /// </summary>
    private static readonly FuncDataTemplate<IDockable?> ToolIconTemplate = IconTemplate(null);

    /// <summary>
    /// White icon template for the header of the active tool chrome.
    /// </summary>
    private static readonly FuncDataTemplate<IDockable?> ActiveToolIconTemplate = IconTemplate(Brushes.White);

    /// <summary>
    /// Icon path per tool window container.
    /// </summary>
    private static readonly ConditionalWeakTable<IDockable, string> ToolIcons = new();

    /// <summary>
    /// Renders the path registered for a tool window container.
    /// </summary>
    internal static Control? CreateToolIcon(IDockable? dockable, IBrush? ink)
    {
        return dockable is not null && ToolIcons.TryGetValue(dockable, out var path)
            && MenuIcons.Create(path, ink) is { } icon
            ? IconContainer(icon)
            : null;
    }

    /// <summary>
    /// Spaces an icon from the caption and centers it vertically.
    /// </summary>
    private static Control IconContainer(Control icon)
    {
        icon.Margin = new Thickness(0, 0, 5, 0);
        icon.VerticalAlignment = VerticalAlignment.Center;
        return icon;
    }

    private static FuncDataTemplate<IDockable?> IconTemplate(IBrush? ink)
    {
        // Without recycling, each dockable builds its own icon control.
        return new FuncDataTemplate<IDockable?>((dockable, _) => CreateToolIcon(dockable, ink), supportsRecycling: false);
    }

    /// <summary>
    /// Shows tool icons on tool tabs, in tool chrome headers and on pinned tool items.
    /// </summary>
    public static void ShowToolIcons(Avalonia.Application application)
    {
        application.Styles.Add(new Style(x => x.OfType<ToolTabStrip>())
        {
            Setters = { new Setter(ToolTabStrip.IconTemplateProperty, ToolIconTemplate) },
        });

        // Put the icon in front of the title in each tool chrome header.
        ToolChromeControl.TemplateAppliedEvent.AddClassHandler<ToolChromeControl>((chrome, e) =>
        {
            // A template whose title is not inside a Panel is left unchanged.
            if (e.NameScope.Find<TextBlock>("PART_Title") is not { Parent: Panel row } title)
            {
                return;
            }

            var index = row.Children.IndexOf(title);
            row.Children.RemoveAt(index);
            // The icon binds to the chrome's ActiveDockable, so it follows the selected tab.
            var header = WithIcon(title, "ActiveDockable");
            // The active chrome shows the white icon; follow its class changes.
            var icon = (ContentControl)header.Children[0];
            void AlignInactive()
            {
                // The :active pseudo-class selects the white icon.
                icon.ContentTemplate = chrome.Classes.Contains(":active") ? ActiveToolIconTemplate : ToolIconTemplate;
            }

            AlignInactive();
            // Every class change re-runs the choice.
            chrome.Classes.CollectionChanged += (_, _) => AlignInactive();
            row.Children.Insert(index, header);
        });

        // Put the icon in front of the caption of each pinned tool item.
        ToolPinItemControl.TemplateAppliedEvent.AddClassHandler<ToolPinItemControl>((_, e) =>
        {
            if (e.NameScope.Find<LayoutTransformControl>("PART_LayoutTransformControl")?.Child is not Border { Child: Button button }
                || button.Content is not TextBlock title)
            {
                return;
            }

            // The caption is detached from the button before it goes into the new header, because
            // a control can have only one parent.
            button.Content = null;
            // The "." path binds the icon to the pin item's own data context.
            button.Content = WithIcon(title, ".");
        });
    }

    /// <summary>
    /// Puts an icon in front of the caption; the caption keeps its default look and any classes.
    /// </summary>
    internal static DockPanel WithIcon(TextBlock title, string path)
    {
        var icon = new ContentControl { ContentTemplate = ToolIconTemplate, VerticalAlignment = VerticalAlignment.Center };
        icon[!ContentControl.ContentProperty] = new Binding(path);
        // The icon is docked left, and LastChildFill gives the remaining width to the title.
        DockPanel.SetDock(icon, Avalonia.Controls.Dock.Left);
        var header = new DockPanel { LastChildFill = true };
        header.Children.Add(icon);
        header.Children.Add(title);
        return header;
    }
}
