using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;

namespace RiverBirch.Avalonia;

/// The platform's file and folder pickers, over the window's storage provider
public sealed class AvaloniaFilePicker : IFilePicker
{
    /// <summary>
    /// Asked on every pick, so the window is the one open at that moment (see AvaloniaLauncher).
    /// </summary>
    private readonly Func<TopLevel> _window;

    public AvaloniaFilePicker(Func<TopLevel> window) => _window = window;

    public async Task<IReadOnlyList<PickedFile>> OpenFilesAsync(OpenFileOptions options)
    {
        var storage = AvaloniaUi.Require(_window).StorageProvider;
        // No kinds means no filter, so every file is offered; a start folder the provider can't
        // resolve leaves the picker at its own default.
        var picked = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = options.Title,
            AllowMultiple = options.AllowMultiple,
            FileTypeFilter = options.Kinds.Count == 0 ? null : options.Kinds.Select(ToFileType).ToList(),
            SuggestedStartLocation = options.StartFolder is null ? null : await storage.TryGetFolderFromPathAsync(options.StartFolder),
        });
        // A cancelled picker gives an empty list; a file with no local path is kept, with a null
        // LocalPath, not dropped.
        return picked.Select(file => new PickedFile(file.TryGetLocalPath())).ToList();
    }

    public async Task<PickedFile?> OpenFolderAsync(OpenFolderOptions options)
    {
        var picked = await AvaloniaUi.Require(_window).StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = options.Title });
        // Only the first folder is taken, and none picked (a cancelled picker) gives null.
        return picked.Count == 0 ? null : new PickedFile(picked[0].TryGetLocalPath());
    }

    public async Task<PickedFile?> SaveFileAsync(SaveFileOptions options)
    {
        var picked = await AvaloniaUi.Require(_window).StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = options.Title,
            SuggestedFileName = options.SuggestedName,
        });
        // Null when the save picker is cancelled.
        return picked is null ? null : new PickedFile(picked.TryGetLocalPath());
    }

    /// <summary>
    /// A kind's MIME and Apple type lists may be null and are passed on as they are.
    /// </summary>
    private static FilePickerFileType ToFileType(FileKind kind) => new(kind.Name)
    {
        Patterns = kind.Patterns,
        MimeTypes = kind.MimeTypes,
        AppleUniformTypeIdentifiers = kind.AppleTypes,
    };
}
