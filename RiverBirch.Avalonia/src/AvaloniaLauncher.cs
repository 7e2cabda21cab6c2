using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;

namespace RiverBirch.Avalonia;

/// Opening things for the user
public sealed class AvaloniaLauncher : ILauncher
{
    /// <summary>
    /// Kept as the function, not its result, and called again on every open, so each call finds the
    /// window as it is at that moment rather than as it was at construction.
    /// </summary>
    private readonly Func<TopLevel> _window;

    /// Opens on whatever the given function returns. It's a function rather than a window
    /// because this is created while the window's own constructor is still running, and the
    /// platform launcher can't be had until the window's open. Asking then throws; only
    /// asking when the user opens something won't
    public AvaloniaLauncher(Func<TopLevel> window) => _window = window;

    /// Open a http(s) address, or one with another scheme a browser would open, in the
    /// user's browser. False if the user (or the platform) said no
    public Task<bool> OpenUriAsync(Uri uri) => AvaloniaUi.Require(_window).Launcher.LaunchUriAsync(uri);

    /// Open a file in whatever app the platform has for it. False if there's no app, or the
    /// user said no
    public Task<bool> OpenFileAsync(string path) => AvaloniaUi.Require(_window).Launcher.LaunchFileInfoAsync(new FileInfo(path));

    /// Open a folder in the file manager. False if it couldn't be, or the user said no
    public Task<bool> OpenFolderAsync(string path) => AvaloniaUi.Require(_window).Launcher.LaunchDirectoryInfoAsync(new DirectoryInfo(path));
}
