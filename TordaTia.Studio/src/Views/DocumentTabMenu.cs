using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Dock.Avalonia.Controls;
using Dock.Model.Core;

namespace TordaTia.Studio.Views;

/// <summary>
/// Asks whether — and to where — a document tab's context menu offers the rendering it holds.
/// </summary>
internal static class DocumentTabMenu
{
    // The theme's resource key for the menu every document tab shares.
    private const string MenuKey = "DocumentTabStripItemContextMenu";

    /// <param name="previewablePath">Which open document's file, when the preview will draw it.</param>
    /// <param name="preview">Takes the file and whether to open beside the editor rather than as a tab of it.</param>
    public static void Attach(Application? app, Func<IDockable, string?> previewablePath, Action<string, bool> preview)
    {
        // Looked up under the current theme variant; with no such ContextMenu, nothing is added.
        if (app is null || !app.TryGetResource(MenuKey, app.ActualThemeVariant, out var resource) ||
            resource is not ContextMenu menu)
            return;

        Attach(menu, previewablePath, preview);
    }

    /// <summary>The menu every document tab is given, shared by all of them, which is what makes this the one place to add to it.</summary>
    internal static void Attach(ContextMenu menu, Func<IDockable, string?> previewablePath, Action<string, bool> preview)
    {
        // What the open item previews, which is whichever document the menu was opened on rather than the one
        // that happens to be active: a tab can be right-clicked without being selected.
        string? path = null;

        // All items share the one captured path, which is set each time the menu is requested.
        MenuItem Item(string header, bool toSide, string icon)
        {
            var item = new MenuItem { Header = header, Icon = MenuIcons.For(icon), IsVisible = false };
            item.Click += (_, _) =>
            {
                if (path is { } file)
                    preview(file, toSide);
            };
            return item;
        }

        var open = Item("Open Pre_view", false, "preview");
        var toSide = Item("Open Preview to the _Side", true, "split-horizontal");
        var separator = new Separator { IsVisible = false };

        // Put at the top in this order, the separator below the two items.
        menu.Items.Insert(0, open);
        menu.Items.Insert(1, toSide);
        menu.Items.Insert(2, separator);

        // Before the menu opens, note which tab it was opened on, and show the items only when that tab's
        // file can be previewed.
        InputElement.ContextRequestedEvent.AddClassHandler<DocumentTabStripItem>((tab, _) =>
        {
            // The handler fires for every DocumentTabStripItem, so tabs given a different menu are
            // left alone.
            if (tab.DocumentContextMenu != menu)
                return;

            // A tab whose DataContext isn't an IDockable, or whose file can't be previewed, hides
            // all three.
            path = (tab.DataContext as IDockable) is { } dockable ? previewablePath(dockable) : null;
            open.IsVisible = toSide.IsVisible = separator.IsVisible = path is not null;
        },
        Avalonia.Interactivity.RoutingStrategies.Tunnel,
        handledEventsToo: true);
    }
}
