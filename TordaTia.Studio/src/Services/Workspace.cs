/*
 * Holds the open folder as a full path and raises RootChanged on every Open call, even with null
 * or an unchanged path.
 */
using System;
using TordaTia.Sdk;

namespace TordaTia.Studio.Services;

internal sealed class Workspace : IWorkspace
{
    public string? RootPath { get; private set; }

    public event EventHandler? RootChanged;
    public event EventHandler? FilesChanged;

    public void Open(string? path)
    {
        // A relative path is resolved against the process's current directory here.
        RootPath = path is null ? null : System.IO.Path.GetFullPath(path);
        RootChanged?.Invoke(this, EventArgs.Empty);
    }

    public void NotifyFilesChanged() => FilesChanged?.Invoke(this, EventArgs.Empty);
}
