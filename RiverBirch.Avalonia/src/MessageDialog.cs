using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using AvaloniaWindow = Avalonia.Controls.Window;

namespace RiverBirch.Avalonia;

/// A modal confirmation with the app's own buttons, returning the one taken
public static class MessageDialog
{
    /// Shows the dialog over the owner, waits for a button, and returns its text. The underscore
    /// (Avalonia's access-key marker, an AccessText on every button) comes off the returned text
    /// so callers compare against plain words. Null when closed without a button. The first
    /// button is the default; "Cancel", or a lone button, is the cancel
    public static async Task<string?> ShowAsync(AvaloniaWindow owner, string title, string message,
        params string[] buttons)
    {
        // With no buttons there would be nothing but the frame to close with. A lone OK is
        // supplied instead and becomes both default and cancel.
        if (buttons.Length == 0)
        {
            buttons = new[] { "OK" };
        }

        // Set only by a button click, so closing from the frame returns null.
        string? chosen = null;
        var dialog = new AvaloniaWindow
        {
            Title = title,
            SizeToContent = SizeToContent.WidthAndHeight,
            MinWidth = 360,
            MaxWidth = 520,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Icon = owner.Icon
        };
        DialogFit.Apply(dialog, owner);
        // A WrapPanel, so in a narrow dialog the buttons move to a new line rather than spilling
        // past MaxWidth.
        var actions = new WrapPanel { ItemSpacing = 8, LineSpacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        global::Avalonia.Controls.Button? first = null;
        foreach (var label in buttons)
        {
            // The underscore stays in the label for AccessText's access key, and comes off only in
            // what is compared and returned: "_Delete" returns "Delete", and "_Cancel" counts as
            // Cancel.
            var text = label.Replace("_", "");
            var button = new global::Avalonia.Controls.Button
            {
                Content = new AccessText { Text = label }, MinWidth = 80,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                IsDefault = first is null, IsCancel = text == "Cancel" || buttons.Length == 1
            };
            // first is still null only on the first pass, so exactly one button is default and
            // accent.
            if (first is null)
            {
                button.Classes.Add("accent");
            }

            // Each handler captures its own text, since foreach gives a fresh variable on every
            // pass.
            button.Click += (_, _) => { chosen = text; dialog.Close(); };
            first ??= button;
            actions.Children.Add(button);
        }

        dialog.Content = new StackPanel
        {
            Margin = new Thickness(24, 20, 24, 18),
            Spacing = 18,
            Children =
            {
                new TextBlock { Text = title, FontSize = 20, FontWeight = FontWeight.SemiBold },
                new SelectableTextBlock { Text = message, LineHeight = 20, TextWrapping = global::Avalonia.Media.TextWrapping.Wrap },
                actions
            }
        };
        // Posted at Input priority so the default button takes focus after opening has finished.
        dialog.Opened += (_, _) => Dispatcher.UIThread.Post(() => first?.Focus(), DispatcherPriority.Input);
        await dialog.ShowDialog(owner);
        return chosen;
    }
}
