using System.Diagnostics;
using System.Text;

namespace TordaTia.Sdk;

/// <summary>
/// Runs a tool to its end, writing each line it prints (stdout and stderr) to the output pane, and
/// hands back its exit code, or -1 when the tool can't be started. Cancelling kills the tool and its children.
/// </summary>
public static class ProcessRunner
{
    private static readonly TimeSpan DrainTime = TimeSpan.FromSeconds(2);

    public static Task<int> RunAsync(
        string file,
        IEnumerable<string> args,
        string? workingDirectory,
        IOutputPane? output,
        CancellationToken cancellationToken = default)
        => RunAsync(file, args, workingDirectory, null, output, cancellationToken);

    /// <summary>
    /// The environment, when given, is laid over the IDE's own: the tool sees both.
    /// </summary>
    public static async Task<int> RunAsync(
        string file,
        IEnumerable<string> args,
        string? workingDirectory = null,
        IReadOnlyDictionary<string, string>? environment = null,
        IOutputPane? output = null,
        CancellationToken cancellationToken = default)
    {
        var start = new ProcessStartInfo(file)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
            CreateNoWindow = true,
        };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        if (!string.IsNullOrEmpty(workingDirectory)) start.WorkingDirectory = workingDirectory;
        if (environment is not null)
            foreach (var (name, value) in environment) start.Environment[name] = value;

        cancellationToken.ThrowIfCancellationRequested();
        using var process = new Process { StartInfo = start };
        try
        {
            process.Start();
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return -1;
        }
        var reading = Task.WhenAll(Pump(process.StandardOutput, output), Pump(process.StandardError, output));
        try
        {
            await process.WaitForExitAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            throw;
        }
        // A child the tool leaves running (a build server, a daemon) may hold the pipes open:
        // the lines written before the exit are read, then the wait for the rest is cut short.
        await Task.WhenAny(reading, Task.Delay(DrainTime, CancellationToken.None));
        return process.ExitCode;
    }

    private static async Task Pump(StreamReader reader, IOutputPane? output)
    {
        while (await reader.ReadLineAsync() is { } line)
            output?.WriteLine(line);
    }
}
