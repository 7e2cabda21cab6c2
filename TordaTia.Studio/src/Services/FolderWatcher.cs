using System;
using System.IO;

namespace TordaTia.Studio.Services;

/// <summary>
/// Watches a folder and everything in it, reporting changes and starting
/// again after the watcher fails.
/// </summary>
sealed class FolderWatcher : IDisposable
{
    /// <summary>
    /// A larger internal buffer holds more events before an overflow is reported through Error.
    /// </summary>
    private const int BufferSize = 64 * 1024;

    private readonly string _path;
    private readonly NotifyFilters _filters;
    private readonly Action<FileSystemEventArgs> _changed;
    private readonly Action _missed;
    private FileSystemWatcher? _watcher;
    private bool _disposed;

    private FolderWatcher(string path, NotifyFilters filters,
        Action<FileSystemEventArgs> changed, Action missed)
    {
        _path = path;
        _filters = filters;
        _changed = changed;
        _missed = missed;
    }

    /// <summary>An active watcher, or null if the folder can't be watched.</summary>
    public static FolderWatcher? TryStart(string path, NotifyFilters filters,
        Action<FileSystemEventArgs> changed, Action missed)
    {
        var watcher = new FolderWatcher(path, filters, changed, missed);
        // When Start fails, no watcher is kept and the caller gets null.
        return watcher.Start() ? watcher : null;
    }

    private bool Start()
    {
        try
        {
            var watcher = new FileSystemWatcher(_path)
            {
                IncludeSubdirectories = true,
                NotifyFilter = _filters,
                InternalBufferSize = BufferSize,
            };
            watcher.Changed += OnChanged;
            watcher.Created += OnChanged;
            watcher.Deleted += OnChanged;
            watcher.Renamed += OnChanged;
            // Every watcher failure goes to OnError, which decides whether to only report it or to
            // start a new watcher.
            watcher.Error += (_, e) => OnError(e.GetException());
            watcher.EnableRaisingEvents = true;

            _watcher = watcher;
            return true;
        }
        catch (Exception e) when (e is IOException or ArgumentException
            or PlatformNotSupportedException or UnauthorizedAccessException)
        {
            Log.Write($"Can't watch {_path}: {e.Message}");
            return false;
        }
    }

    /// <summary>
    /// FileSystemWatcher raises its events on thread-pool threads, so _changed runs off the UI
    /// thread.
    /// </summary>
    private void OnChanged(object sender, FileSystemEventArgs e) => _changed(e);

    /// <summary>
    /// Reports that changes were missed; after anything but a buffer overflow
    /// the watcher is replaced by a new one.
    /// </summary>
    internal void OnError(Exception error)
    {
        // Errors that arrive after Dispose are dropped, so a disposed watcher is never started
        // again.
        if (_disposed)
        {
            return;
        }

        // Report the gap before anything else; the caller rescans what it holds.
        _missed();

        if (error is InternalBufferOverflowException)
        {
            // The watcher keeps running after an overflow; only the changes were lost.
            Log.Write($"Watching {_path} missed changes (too many at once); re-reading.");
            return;
        }

        Log.Write($"Watching {_path} failed ({error.Message}); starting again.");

        // The old watcher is disposed before Start so two watchers never report the same folder.
        // If Start fails, _watcher stays null and IsWatching reports false.
        _watcher?.Dispose();
        _watcher = null;
        Start();
    }

    /// <summary>False while nothing is being watched.</summary>
    internal bool IsWatching => _watcher is { EnableRaisingEvents: true };

    public void Dispose()
    {
        _disposed = true;
        _watcher?.Dispose();
        _watcher = null;
    }
}
