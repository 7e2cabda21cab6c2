using System;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace TordaTia.Studio.Views;

/// <summary>The whole-window busy state: while it is shown, every key is swallowed and the pointer
/// gets a wait cursor over a transparent layer that takes all clicks, or, where the window has no
/// overlay layer, over content that no longer takes the pointer. Hide undoes it.</summary>
internal static class BusyOverlay
{
    // What Show changed, per window, so Hide can undo it: either a layer on the overlay host, or the
    // window's cursor and its content's hit testing; plus the key handler in both cases.
    private sealed record Shown(Border? Layer, OverlayLayer? Host, Control? Content, EventHandler<KeyEventArgs> Keys, EventHandler<SizeChangedEventArgs>? Resized);

    // Per window, so a second window keeps working while one is waiting. A ConditionalWeakTable, so
    // the state never keeps a closed window alive.
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Window, Shown> Busy = new();

    /// <summary>True while the window is being held busy.</summary>
    public static bool IsBusy(Window window) => Busy.TryGetValue(window, out _);

    public static void Show(Window window)
    {
        // A second Show is a no-op. Repeating it would add the key handlers twice, and adding an
        // existing key to the table throws.
        if (IsBusy(window)) return;

        // Swallow every key on its way down, before any control sees it.
        EventHandler<KeyEventArgs> keys = delegate(object? _, KeyEventArgs e) { e.Handled = true; };
        // Tunnel routing runs this before any child's handlers.
        window.AddHandler(InputElement.KeyDownEvent, keys, RoutingStrategies.Tunnel);
        window.AddHandler(InputElement.KeyUpEvent, keys, RoutingStrategies.Tunnel);

        OverlayLayer? host = OverlayLayer.GetOverlayLayer(window);
        if (host is null)
        {
            // No overlay host: put the wait cursor on the window itself and stop its content taking the pointer.
            window.Cursor = new Cursor(StandardCursorType.Wait);
            // Only Control content can have hit testing turned off. Other content is recorded as
            // null and left as is.
            var original = window.Content as Control;
            if (original is not null) original.IsHitTestVisible = false;
            Busy.Add(window, new Shown(null, null, original, keys, null));
            return;
        }
        var layer = new Border
        {
            Background = Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.Wait),
            Width = host.Bounds.Width,
            Height = host.Bounds.Height
        };
        void resized(object? _, SizeChangedEventArgs e) { layer.Width = e.NewSize.Width; layer.Height = e.NewSize.Height; }
        host.Children.Add(layer);
        host.SizeChanged += resized;
        Busy.Add(window, new Shown(layer, host, null, keys, resized));
    }

    public static void Hide(Window window)
    {
        // Hide on a window that is not busy does nothing.
        if (!Busy.TryGetValue(window, out Shown? shown)) return;
        // A recorded host and layer mean Show took the overlay path; otherwise it changed the
        // window itself.
        if (shown.Host is { } host && shown.Layer is { } layer)
        {
            host.Children.Remove(layer);
            host.SizeChanged -= shown.Resized;
        }
        else
        {
            window.Cursor = null;                    // back to what the window's own controls ask for
            if (shown.Content is { } content) content.IsHitTestVisible = true;
        }
        window.RemoveHandler(InputElement.KeyDownEvent, shown.Keys);
        window.RemoveHandler(InputElement.KeyUpEvent, shown.Keys);
        // The entry is removed last, so IsBusy stays true until everything is undone.
        Busy.Remove(window);
    }
}
