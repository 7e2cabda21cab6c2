using System;
using System.Threading.Tasks;
using Avalonia.Controls;

namespace RiverBirch.Avalonia;

/// The app's modal dialogs, shown over the window: MessageDialog and Dialogs.PromptAsync
public sealed class AvaloniaDialogs : IDialogs
{
    private readonly Func<TopLevel> _window;

    public AvaloniaDialogs(Func<TopLevel> window) => _window = window;

    public Task<string?> ShowMessageAsync(string title, string message, params string[] buttons) =>
        MessageDialog.ShowAsync(Owner(), title, message, buttons);

    public Task<string?> PromptAsync(string title, string message, string initial = "", string okLabel = "OK", bool exact = false) =>
        Dialogs.PromptAsync(Owner(), title, message, initial, okLabel, exact);

    /// <summary>
    /// The dialogs are owned windows, so only a window can show them.
    /// </summary>
    private Window Owner() =>
        AvaloniaUi.Require(_window) as Window ?? throw new InvalidOperationException("Dialogs need a window to show over.");
}
