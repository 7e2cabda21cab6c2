using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using TordaTia.Core;

namespace TordaTia.Studio.Services;

/// <summary>
/// The macOS application menu, where About and Settings live.
/// </summary>
static class MacAppMenu
{
    /// <summary>
    /// Sets the application menu on macOS; does nothing elsewhere.
    /// </summary>
    public static void Install(Application application, Func<CommandRegistry?> commands)
    {
        if (!OperatingSystem.IsMacOS())
        {
            return;
        }

        // The menu is attached to the application rather than to a window.
        NativeMenu.SetMenu(application, Create(commands));
    }

    // Each item looks up the command registry when it is clicked.
    internal static NativeMenu Create(Func<CommandRegistry?> commands)
    {
        // About comes first, then a separator, then Settings.
        var menu = new NativeMenu { Items = { Item($"About {Product.Current.Name}", "help.about") } };

        menu.Add(new NativeMenuItemSeparator());

        // Meta is the Command key on macOS, so this is Cmd+comma.
        menu.Add(Item("Settings…", "tools.options",
            new KeyGesture(Key.OemComma, KeyModifiers.Meta)));

        return menu;

        NativeMenuItem Item(string header, string command, KeyGesture? gesture = null)
        {
            var item = new NativeMenuItem(header) { Gesture = gesture };
            // The registry is looked up at click time, so one created after Install is used. When
            // it is null, the click does nothing.
            item.Click += async (_, _) =>
            {
                if (commands() is { } registry)
                {
                    await registry.ExecuteAsync(command);
                }
            };

            return item;
        }
    }
}
