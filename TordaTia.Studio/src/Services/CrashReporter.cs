using System.Diagnostics;
using System.Text;
using System.Text.Json;
using TordaTia.Core;

namespace TordaTia.Studio.Services;

/// <summary>A session that never reached a clean shutdown: when it started, and its crash report if one was written.</summary>
internal sealed class UncleanExit
{
    public DateTimeOffset StartedAt { get; init; }
    public string? ReportPath { get; init; }
}

/// <summary>
/// Crash reports in the logs folder, and the session marker that tells the next start whether this one
/// ended cleanly. Each running instance has a marker of its own, named after its process id.
/// </summary>
internal sealed class CrashReporter
{
    private readonly int _processId;
    private readonly object _gate = new();
    private SessionMarker? _session;

    public CrashReporter(string logsDirectory, int processId)
    {
        Directory = logsDirectory;
        _processId = processId;
    }

    /// <summary>The logs folder, where the reports and the session markers are written.</summary>
    public string Directory { get; }

    /// <summary>What the program is doing, added to each report; set once the IDE exists.</summary>
    public Func<string>? DescribeState { get; set; }

    private string MarkerPath(int processId) => Path.Combine(Directory, $"session-{processId}.json");

    /// <summary>Catches what escapes every other handler, so it gets a report.</summary>
    public void Install()
    {
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception exception)
                Write(exception, "Unhandled exception");
        };
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Log.Write($"Unobserved task exception: {e.Exception}");
            e.SetObserved();
        };
    }

    /// <summary>
    /// Starts this session's marker. A marker left by an instance that is no longer running is the last
    /// session that didn't shut down: it's returned (the most recent one), and the markers are cleared.
    /// </summary>
    public UncleanExit? BeginSession()
    {
        UncleanExit? unclean = null;
        try
        {
            System.IO.Directory.CreateDirectory(Directory);
            foreach (var file in System.IO.Directory.EnumerateFiles(Directory, "session-*.json"))
            {
                var name = Path.GetFileNameWithoutExtension(file);
                if (!int.TryParse(name["session-".Length..], out var pid) || pid == _processId || IsRunning(pid))
                    continue;
                var marker = Read(file);
                File.Delete(file);
                if (marker is not null && (unclean is null || marker.StartedAt > unclean.StartedAt))
                    unclean = new UncleanExit { StartedAt = marker.StartedAt, ReportPath = marker.ReportPath };
            }
            _session = new SessionMarker { StartedAt = DateTimeOffset.Now };
            Save();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Write("The session marker couldn't be written: " + ex.Message);
        }
        return unclean;
    }

    /// <summary>A clean shutdown: the marker goes, so the next start finds nothing to report.</summary>
    public void EndSession()
    {
        lock (_gate)
        {
            _session = null;
            try { File.Delete(MarkerPath(_processId)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>Writes a crash report and returns its path (null when it couldn't be written).</summary>
    public string? Write(Exception exception, string text)
    {
        Log.Write($"{text}: {exception}");
        var report = new StringBuilder()
            .AppendLine($"{Product.Current.Name} crash report, {DateTimeOffset.Now:o}")
            .AppendLine(text)
            .AppendLine($"Process {_processId}, .NET {Environment.Version}, {Environment.OSVersion}")
            .AppendLine();
        try
        {
            if (DescribeState is { } describe)
                report.AppendLine(describe()).AppendLine();
        }
        catch (Exception ex)
        {
            report.AppendLine("The state couldn't be described: " + ex.Message);
        }
        report.AppendLine(exception.ToString());
        try
        {
            System.IO.Directory.CreateDirectory(Directory);
            var path = Path.Combine(Directory, $"crash-{DateTime.Now:yyyyMMdd-HHmmss-fff}-{_processId}.txt");
            File.WriteAllText(path, report.ToString());
            lock (_gate)
            {
                if (_session is not null)
                {
                    _session.ReportPath = path;
                    Save();
                }
            }
            return path;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Write("The crash report couldn't be written: " + ex.Message);
            return null;
        }
    }

    private void Save() => File.WriteAllText(MarkerPath(_processId), JsonSerializer.Serialize(_session));

    private static SessionMarker? Read(string file)
    {
        try { return JsonSerializer.Deserialize<SessionMarker>(File.ReadAllText(file)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    private static bool IsRunning(int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            return !process.HasExited;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            return false;
        }
    }

    private sealed class SessionMarker
    {
        public DateTimeOffset StartedAt { get; set; }
        public string? ReportPath { get; set; }
    }
}
