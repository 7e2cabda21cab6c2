using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input.Platform;

namespace RiverBirch.Avalonia;

/// The system clipboard's text, over the window's clipboard
public sealed class AvaloniaClipboard : IClipboard
{
    private readonly Func<TopLevel> _window;

    public AvaloniaClipboard(Func<TopLevel> window) => _window = window;

    public Task SetTextAsync(string text) => Clipboard().SetTextAsync(text);

    public Task<string?> GetTextAsync() => Clipboard().TryGetTextAsync();

    /// <summary>
    /// Looked up on every call, so this is the clipboard of the window open at that moment; a
    /// window without one throws.
    /// </summary>
    private global::Avalonia.Input.Platform.IClipboard Clipboard() =>
        AvaloniaUi.Require(_window).Clipboard ?? throw new InvalidOperationException("This window has no clipboard.");
}
