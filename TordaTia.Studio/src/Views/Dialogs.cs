namespace TordaTia.Studio.Views;

using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using TordaTia.Core;
using RedCedar;
using RiverBirch.Avalonia;
using AboutDialog = RiverBirch.Avalonia.AboutDialog;
using MessageDialog = RiverBirch.Avalonia.MessageDialog;

/// <summary>
/// The Studio's own dialogs, on the shared dialogs (RiverBirch.Avalonia, styled in RedCedar): the message box every yes/no question and
/// alert goes through, the prompt for a single line of text, and the About box with its license and third-party credits.
/// </summary>
internal static class Dialogs
{
    /// <summary>
    /// A titled message box with the given buttons, passed on to the shared message dialog.
    /// <para>Resolves to what the shared dialog answers for the pressed button.</para>
    /// </summary>
    public static Task<string?> ShowMessageAsync(Window owner, string title, string message, params string[] buttons) =>
        MessageDialog.ShowAsync(owner, title, message, buttons);

    /// <summary>The About box, on the studio's own metadata (name, tagline, logo) and the caller's details and contacts.</summary>
    public static Task ShowAboutAsync(Window owner, IReadOnlyList<string> details, IReadOnlyList<string> contacts) =>
        AboutDialog.ShowAsync(owner, new AboutInfo(
            ProductHeader.Name,
            ProductHeader.Tagline,
            Product.Current.Logo)
        {
            Details = details,
            Contacts = contacts,
        }, null, AppMode.IsDevelopment);

    /// <summary>
    /// A one-line text prompt, on the shared prompt dialog.
    /// </summary>
    public static Task<string?> PromptAsync(Window owner, string title, string label, string initialValue) =>
        RiverBirch.Avalonia.Dialogs.PromptAsync(owner, title, label, initialValue);

    /// <summary>
    /// Puts the keyboard focus on the given control once the window is on screen.
    /// <para>Posted rather than focused when opened, since the window's own controls are not inside the visual tree yet when the event is raised.</para>
    /// </summary>
    public static void FocusWhenShown(Window window, IInputElement control)
    {
        // The handler is never removed: each call adds one more, and each runs whenever the window
        // raises Opened.
        window.Opened += (_, __) => Dispatcher.UIThread.Post(() => control.Focus(), DispatcherPriority.Input);
    }
}
