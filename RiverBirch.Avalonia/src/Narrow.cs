using System.Linq;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.LogicalTree;

namespace RiverBirch.Avalonia;

/// Narrow layout for a window: below a given width it gets the "narrow" class, and the label
/// column of its form grids gives up its fixed width
public static class Narrow
{
    /// <summary>
    /// Weak keys, so watching a window doesn't keep it alive after it closes. The value is the last
    /// state applied, boxed as a bool.
    /// </summary>
    private static readonly ConditionalWeakTable<Window, object?> State = new();

    /// Keeps narrow at a window's state, from when it opens and then on every change of size -
    /// `arrange` is whatever the window costs extra when narrow (collapsing a sidebar column,
    /// say)
    public static void Watch(Window window, double below, System.Action<bool> arrange)
    {
        // Opened covers the opening size even when no resize follows.
        window.Opened += (_, _) => Apply(window, window.ClientSize.Width < below, arrange);
        window.SizeChanged += (_, _) => Apply(window, window.ClientSize.Width < below, arrange);
    }

    private static void Apply(Window window, bool narrow, System.Action<bool> arrange)
    {
        // A width of 0 comes before layout; taking it as narrow would collapse a window that isn't
        // sized yet.
        if (window.ClientSize.Width <= 0)
        {
            return;
        }

        var was = State.TryGetValue(window, out var previous) && (bool)previous!;
        // Runs on the first call, even when wide, and after that only on a change. SizeChanged
        // fires throughout a drag, and arrange would otherwise run every time.
        if (State.TryGetValue(window, out _) && was == narrow)
        {
            return;
        }

        State.AddOrUpdate(window, narrow);
        window.Classes.Set("narrow", narrow);
        arrange(narrow);

        // A form grid's label column is sized to its content while narrow, and gets its own
        // width back after
        foreach (var grid in window.GetLogicalDescendants().OfType<Grid>()
                     .Where(g => g.Classes.Contains("form")))
        {
            // A grid with fewer than two columns has no separate label column and is left alone.
            if (grid.ColumnDefinitions.Count < 2)
            {
                continue;
            }

            if (narrow)
            {
                // The ??= keeps the width stored at the first narrowing, where storing it again
                // would save Auto. A Tag already holding something else means no width is stored
                // and none is restored.
                grid.Tag ??= grid.ColumnDefinitions[0].Width;
                grid.ColumnDefinitions[0].Width = GridLength.Auto;
            }
            else if (grid.Tag is GridLength width)
            {
                grid.ColumnDefinitions[0].Width = width;
            }
        }
    }
}
