/*
 * Shows a modal registration dialog over an owner window: the user enters an email, asks the
 * license service to send a code, then submits that code to register. Both service calls go
 * through one local helper that disables the clicked button and shows RegistrationException
 * messages in a message line. Closing the dialog by any route cancels the token passed to both
 * calls. Once the modal closes, the method returns a flag that is set only after RegisterAsync
 * completes without throwing.
 */
namespace TordaTia.Studio.Views;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using TordaTia.Core;
using TordaTia.Studio.Services.Licensing;

internal static class RegistrationWindow
{
    /// <summary>Shows the dialog; true once the install is registered.</summary>
    public static async Task<bool> ShowAsync(Window owner, LicenseService license, string reason, string dismiss = "Not now")
    {
        // Stays false when the user dismisses the dialog or closes the window, and also when
        // registration throws.
        var registered = false;
        var dialog = new Window
        {
            Title = "Register " + Product.Current.Name,
            SizeToContent = SizeToContent.Height,
            Width = 480,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        var email = new TextBox { PlaceholderText = "you@example.com", Text = license.Email ?? "" };
        var send = new Button { Content = "Send code", MinWidth = 100, IsDefault = true, HorizontalContentAlignment = HorizontalAlignment.Center };
        var code = new TextBox { PlaceholderText = "6-digit code", MaxLength = 6, IsEnabled = false, Width = 140, HorizontalAlignment = HorizontalAlignment.Left };
        var register = new Button { Content = "Register", MinWidth = 100, IsEnabled = false, HorizontalContentAlignment = HorizontalAlignment.Center };
        var dismissButton = new Button { Content = dismiss, MinWidth = 100, IsCancel = true, HorizontalContentAlignment = HorizontalAlignment.Center };
        var message = new TextBlock { TextWrapping = TextWrapping.Wrap, IsVisible = false };
        // Disposed when ShowAsync returns, which happens after the modal has closed and the
        // Closing handler has already cancelled it.
        using var cancel = new CancellationTokenSource();
        // A null text hides the message line. A problem note paints it red; any other note clears
        // the local foreground so it goes back to the inherited colour.
        void Note(string? text, bool problem = false)
        {
            message.Text = text ?? "";
            message.IsVisible = text != null;
            if (problem) message.Foreground = Brushes.IndianRed;
            else message.ClearValue(TextBlock.ForegroundProperty);
        }

        // The finally block re-enables the button whether the action succeeds or throws, so the
        // user can retry a failed send or register.
        async Task Busy(Button button, Func<Task> action)
        {
            button.IsEnabled = false;
            try { await action(); }
            catch (RegistrationException error) { Note(error.Message, true); }
            finally { button.IsEnabled = true; }
        }

        // Click handlers return void, so the task from Busy is discarded with the underscore.
        send.Click += (_, _) => _ = Busy(send, async () =>
        {
            Note("Sending…");
            await license.SendCodeAsync(email.Text ?? "", cancel.Token);
            Note("We've emailed a code to " + email.Text?.Trim() + ". Enter it below; it works for 15 minutes.");
            // The code box and Register stay disabled until a send succeeds. Moving IsDefault from
            // Send to Register makes Enter submit the code from then on.
            code.IsEnabled = register.IsEnabled = true;
            send.Content = "Send again";
            send.IsDefault = false;
            register.IsDefault = true;
            code.Focus();
        });
        register.Click += (_, _) => _ = Busy(register, async () =>
        {
            Note("Registering…");
            await license.RegisterAsync(email.Text ?? "", code.Text ?? "", cancel.Token);
            // Set before Close so the flag is already true when the awaited ShowDialog resumes.
            registered = true;
            dialog.Close();
        });
        dismissButton.Click += (_, _) => dialog.Close();
        // Closing fires for a successful register, the dismiss button and the window's own close
        // alike.
        dialog.Closing += (_, _) => cancel.Cancel();

        dialog.Content = new StackPanel
        {
            Margin = new Thickness(24, 20),
            Spacing = 12,
            Children =
            {
                new TextBlock { Text = reason, TextWrapping = TextWrapping.Wrap },
                new TextBlock { Text = "Email address", FontWeight = FontWeight.SemiBold },
                new DockPanel
                {
                    Children = { WithDock(send, Dock.Right), new Border { Margin = new Thickness(0, 0, 8, 0), Child = email } }
                },
                new TextBlock { Text = "Code from the email", FontWeight = FontWeight.SemiBold },
                code,
                message,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 8,
                    Margin = new Thickness(0, 8, 0, 0),
                    Children = { register, dismissButton }
                }
            }
        };
        Dialogs.FocusWhenShown(dialog, email);
        // Does not resume until the dialog has closed.
        await dialog.ShowDialog(owner);
        return registered;
    }

    /// <summary>
    /// Sets the attached Dock property and returns the same control so it can be placed inline in a
    /// Children initializer. Here Send docks right and the email box, added last, takes the
    /// remaining width.
    /// </summary>
    private static Control WithDock(Control control, Dock dock)
    {
        DockPanel.SetDock(control, dock);
        return control;
    }
}
