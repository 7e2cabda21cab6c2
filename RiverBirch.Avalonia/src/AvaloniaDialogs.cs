using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;

namespace RiverBirch.Avalonia;

/// The app's modal dialogs, shown over the window: MessageDialog and Dialogs.PromptAsync, on the
/// UI thread whichever thread asks
public sealed class AvaloniaDialogs : IDialogs
{
    private readonly Func<TopLevel> _window;

    public AvaloniaDialogs(Func<TopLevel> window) => _window = window;

    public Task<string?> ShowMessageAsync(string title, string message, params string[] buttons) =>
        OnUiThread(() => MessageDialog.ShowAsync(Owner(), title, message, buttons));

    public Task<string?> PromptAsync(string title, string message, string initial = "", string okLabel = "OK", bool exact = false) =>
        OnUiThread(() => Dialogs.PromptAsync(Owner(), title, message, initial, okLabel, exact));

    /// A window can only be made on the UI thread, so a dialog asked for from another is shown there.
    private static Task<T> OnUiThread<T>(Func<Task<T>> show) =>
        Dispatcher.UIThread.CheckAccess() ? show() : Dispatcher.UIThread.InvokeAsync(show);

    /// <summary>
    /// The dialogs are owned windows, so only a window can show them.
    /// </summary>
    private Window Owner() =>
        AvaloniaUi.Require(_window) as Window ?? throw new InvalidOperationException("Dialogs need a window to show over.");
}
