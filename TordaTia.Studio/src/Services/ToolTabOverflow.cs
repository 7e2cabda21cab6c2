using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Dock.Avalonia.Controls;
using Dock.Model.Core;
using Dock.Model.Controls;

namespace TordaTia.Studio.Services;

/// <summary>
/// Tool tabs that don't fit: when a panel is too narrow for all its tabs, the last ones (never the
/// active one) are pinned to the panel's edge instead of being squeezed, and come back once there is
/// room for them again. Such a pin is the overflow's, not the user's, so the saved layout leaves it out.
/// </summary>
internal sealed class ToolTabOverflow
{
    private static readonly List<WeakReference<ToolTabOverflow>> Instances = [];

    private readonly DockHost _host;
    /// <summary>The tools the overflow pinned, with the width their tab took and their place among the panel's tabs.</summary>
    private readonly Dictionary<IDockable, (double Width, int Index)> _overflowed = [];

    public ToolTabOverflow(DockHost host)
    {
        _host = host;
        lock (Instances)
            Instances.Add(new WeakReference<ToolTabOverflow>(this));
    }

    public bool IsOverflowed(IDockable tool) => _overflowed.ContainsKey(tool);

    /// <summary>The panel's tabs as they stand without the overflow's pins: each back at the place it was taken from.</summary>
    public List<IDockable> Tabs(IDock dock)
    {
        var tabs = dock.VisibleDockables?.ToList() ?? [];
        foreach (var (tool, (_, index)) in Pins(dock).OrderBy(o => o.Value.Index))
            tabs.Insert(Math.Min(index, tabs.Count), tool);
        return tabs;
    }

    private List<KeyValuePair<IDockable, (double Width, int Index)>> Pins(IDock dock)
        => _overflowed.Where(o => o.Key.OriginalOwner == dock || o.Key.Owner == dock).ToList();

    /// <summary>Forgets the overflow's pins (the layout is being reset and unpins every tool).</summary>
    public void Forget() => _overflowed.Clear();

    /// <summary>Follows the size of every tool tab strip, once for the application.</summary>
    public static void Watch()
    {
        Visual.BoundsProperty.Changed.AddClassHandler<ToolTabStrip>((strip, _) =>
            Dispatcher.UIThread.Post(() => Check(strip), DispatcherPriority.Background));
    }

    private static void Check(ToolTabStrip strip)
    {
        if (strip.DataContext is not IToolDock dock)
            return;
        List<ToolTabOverflow> alive;
        lock (Instances)
        {
            Instances.RemoveAll(w => !w.TryGetTarget(out _));
            alive = Instances.Select(w => w.TryGetTarget(out var o) ? o : null).OfType<ToolTabOverflow>().ToList();
        }
        foreach (var overflow in alive)
            if (overflow.Owns(dock))
                overflow.Fit(strip, dock);
    }

    private bool Owns(IDockable dock)
        => DockHost.FindRoot(dock) is { } root
           && (root == _host.Root || _host.Root.Windows?.Any(w => w.Layout == root) == true);

    private void Fit(ToolTabStrip strip, IToolDock dock)
    {
        var available = strip.Bounds.Width;
        if (available <= 0)
            return;
        var tabs = strip.GetVisualDescendants().OfType<ToolTabStripItem>().ToList();
        var used = tabs.Sum(t => t.Bounds.Width);
        if (used > available + 1 && dock.VisibleDockables is { Count: > 1 } visible)
        {
            // The last tab that isn't the active one goes to the edge.
            var tab = tabs.LastOrDefault(t => t.DataContext is IDockable d && d != dock.ActiveDockable);
            if (tab?.DataContext is IDockable tool && visible.Contains(tool))
            {
                _overflowed[tool] = (tab.Bounds.Width, visible.IndexOf(tool));
                _host.Factory.PinDockable(tool);
            }
            return;
        }
        // Room again: the overflow's pins of this panel come back while they fit.
        foreach (var (tool, (width, _)) in Pins(dock))
        {
            if (used + width > available)
                break;
            _overflowed.Remove(tool);
            _host.Factory.UnpinDockable(tool);
            used += width;
        }
    }
}
