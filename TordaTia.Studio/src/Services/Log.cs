using TordaTia.Core;

namespace TordaTia.Studio.Services;

/// <summary>
/// Where the IDE's own trouble gets recorded: one bounded text file, and Trace.
/// </summary>
/// <remarks>
/// Writes are appends under one lock; a logger that can't write must never be
/// the reason the IDE fails, so IO errors are ignored and the program continues.
/// </remarks>
static class Log
{
    /// <summary>
    /// Checked only in Initialize, so one session can grow the file past this size.
    /// </summary>
    private const long MaxBytes = 1024 * 1024;

    private static readonly object Gate = new();
    private static string? _path;

    /// <summary>The file being written, or null when it couldn't be opened.</summary>
    public static string? FilePath => _path;

    /// <summary>Creates the log directory and starts a new session's trail.</summary>
    public static void Initialize(string dataDirectory)
    {
        try
        {
            // CreateDirectory also succeeds when the folder already exists.
            var directory = Directory.CreateDirectory(Path.Combine(dataDirectory, "logs")).FullName;
            _path = Path.Combine(directory, "tordatia.log");

            // Past the size limit, the current file becomes the old one and a
            // new one is started.
            if (File.Exists(_path) && new FileInfo(_path).Length > MaxBytes)
            {
                // Only one old file is kept; the previous one is overwritten.
                File.Move(_path, Path.Combine(directory, "tordatia.old.log"), overwrite: true);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // With no path, Write still reaches Trace.
            _path = null;
        }

        // Written after the try block, so the startup line reaches Trace even when the file can't
        // be used.
        Write($"{Product.Current.Name} starting (pid {Environment.ProcessId}, " +
              $".NET {Environment.Version}, {Environment.OSVersion})");
    }

    /// <summary>One timestamped line, to Trace and to the file.</summary>
    public static void Write(string message)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}";
        // Trace comes before the path check, so every message reaches it.
        System.Diagnostics.Trace.WriteLine(line);

        if (_path is null)
        {
            return;
        }

        // Appends from different threads are serialised so that lines never interleave in the
        // file.
        lock (Gate)
        {
            try
            {
                File.AppendAllText(_path, line + Environment.NewLine);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // A logger that can't write must never be the reason the IDE fails.
            }
        }
    }
}
