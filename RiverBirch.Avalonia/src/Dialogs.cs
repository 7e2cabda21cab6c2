using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace RiverBirch.Avalonia;

/// Small dialogs over a window
public static class Dialogs
{
    /// Asks for one line. Blank input keeps the dialog open on the field. What the button should
    /// say is the caller's call (Create, Rename, Save, Add). Null when cancelled.
    ///
    /// `exact` returns the field's contents as they are, for a use that needs the whitespace (a
    /// substitution can be a space). By default the answer is trimmed and a blank one asks
    /// again, which is what you want for a name or a number.
    public static async Task<string?> PromptAsync(Window owner, string title, string message,
        string initial, string okLabel = "OK", bool exact = false)
    {
        // Only Accept sets this, so Cancel, Escape or the frame's close button all give null.
        string? result = null;
        var dialog = NewDialog(owner, title);

        // The field has a minimum width of its own, fitted into a narrow window behind it
        var box = new TextBox { Text = initial, MinWidth = DialogFit.ContentWidth(owner, 340) };
        var ok = Button(okLabel, accent: true);
        var cancel = Button("Cancel");
        // Enter presses OK and Escape presses Cancel.
        ok.IsDefault = true;
        cancel.IsCancel = true;

        void Accept()
        {
            // Exact mode takes anything, blank included, and never trims.
            if (exact)
            {
                result = box.Text ?? "";
                dialog.Close();
                return;
            }

            // Blank or whitespace-only input keeps the dialog open and puts the cursor back in the
            // field.
            if (string.IsNullOrWhiteSpace(box.Text))
            {
                box.Focus();
                return;
            }

            result = box.Text.Trim();
            dialog.Close();
        }

        ok.Click += (_, _) => Accept();
        cancel.Click += (_, _) => dialog.Close();

        var body = new StackPanel { Spacing = 12 };
        // An empty message adds no text block, so no empty gap sits above the field.
        if (message.Length > 0)
        {
            body.Children.Add(new TextBlock { Text = message, TextWrapping = global::Avalonia.Media.TextWrapping.Wrap,
                MaxWidth = DialogFit.ContentWidth(owner, 420) });
        }

        body.Children.Add(box);
        dialog.Content = Layout(title, body, ok, cancel);

        // Posted at Input priority rather than done inside Opened, so the field gets focus once
        // opening has run its course, with the initial text selected to be typed over.
        dialog.Opened += (_, _) => Dispatcher.UIThread.Post(() => { box.Focus(); box.SelectAll(); }, DispatcherPriority.Input);
        await dialog.ShowDialog(owner);
        return result;
    }

    /// The window every one of these shows: sized to its content, not resizable, centered on
    /// its owner, and fitted to the owner when that's narrow
    public static Window NewDialog(Window owner, string title)
    {
        var dialog = new Window
        {
            Title = title,
            SizeToContent = SizeToContent.WidthAndHeight,
            MinWidth = 380,
            MaxWidth = 520,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Icon = owner.Icon
        };
        // Must come after the limits above: for a narrow owner Apply overrides MinWidth and
        // MaxWidth, and setting them after would undo it.
        DialogFit.Apply(dialog, owner);
        return dialog;
    }

    /// A dialog button; an accent one is the dialog's main action
    public static Button Button(string text, bool accent = false)
    {
        var button = new Button { Content = text, MinWidth = 80, HorizontalContentAlignment = HorizontalAlignment.Center };
        if (accent)
        {
            button.Classes.Add("accent");
        }

        return button;
    }

    /// The dialog's own layout: a title, the body, and the buttons at the right under it
    public static StackPanel Layout(string title, Control body, Button ok, Button cancel)
    {
        var result = new StackPanel();
        result.Margin = new Thickness(24, 20, 24, 18);
        result.Spacing = 16;
        result.Children.Add(new TextBlock { Text = title, FontSize = 20, FontWeight = FontWeight.SemiBold });
        result.Children.Add(body);
        result.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right, Children = { ok, cancel } });
        return result;
    }
}
