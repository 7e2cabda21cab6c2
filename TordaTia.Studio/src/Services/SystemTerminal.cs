using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace TordaTia.Studio.Services;

/// <summary>
/// Runs a command in the system's own terminal window, for a product without a terminal of its own:
/// the Debian alternative (x-terminal-emulator) or a known emulator on Linux, Terminal on macOS, a
/// console window on Windows.
/// </summary>
internal static class SystemTerminal
{
    /// <summary>Emulators that take "-e program arguments…", tried in this order on Linux.</summary>
    private static readonly string[] LinuxTerminals = ["x-terminal-emulator", "xterm", "konsole", "xfce4-terminal", "gnome-terminal"];

    /// <summary>Starts the command in a terminal window; false when no terminal could be started.</summary>
    public static bool Run(string title, string fileName, IReadOnlyList<string> arguments, string workingDirectory,
        IReadOnlyDictionary<string, string>? environment = null)
    {
        ProcessStartInfo? start = null;
        if (OperatingSystem.IsWindows())
        {
            start = new ProcessStartInfo("cmd.exe") { UseShellExecute = false, CreateNoWindow = false };
            start.ArgumentList.Add("/c");
            start.ArgumentList.Add("start");
            start.ArgumentList.Add(title);
            start.ArgumentList.Add("cmd.exe");
            start.ArgumentList.Add("/k");
            start.ArgumentList.Add(fileName);
            foreach (var argument in arguments) start.ArgumentList.Add(argument);
        }
        else if (OperatingSystem.IsMacOS())
        {
            // Terminal runs a script file: it starts in the folder and keeps the window open afterwards.
            var script = Path.Combine(Path.GetTempPath(), $"tordatia-{Guid.NewGuid():N}.command");
            File.WriteAllText(script, "#!/bin/sh\ncd " + Quote(workingDirectory) + "\n"
                + string.Concat((environment ?? new Dictionary<string, string>()).Select(e => $"export {e.Key}={Quote(e.Value)}\n"))
                + string.Join(' ', new[] { fileName }.Concat(arguments).Select(Quote)) + "\n");
            File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            start = new ProcessStartInfo("open") { UseShellExecute = false };
            start.ArgumentList.Add("-a");
            start.ArgumentList.Add("Terminal");
            start.ArgumentList.Add(script);
        }
        else if (LinuxTerminals.Select(Shells.Find).FirstOrDefault(p => p is not null) is { } terminal)
        {
            start = new ProcessStartInfo(terminal) { UseShellExecute = false };
            if (Path.GetFileName(terminal) is "x-terminal-emulator" or "xterm")
            {
                start.ArgumentList.Add("-T");
                start.ArgumentList.Add(title);
            }
            // What comes after it is the program and its arguments: gnome-terminal's "--", xfce4-terminal's "-x".
            start.ArgumentList.Add(Path.GetFileName(terminal) switch { "gnome-terminal" => "--", "xfce4-terminal" => "-x", _ => "-e" });
            start.ArgumentList.Add(fileName);
            foreach (var argument in arguments) start.ArgumentList.Add(argument);
        }
        if (start is null)
            return false;
        start.WorkingDirectory = workingDirectory;
        foreach (var (name, value) in environment ?? new Dictionary<string, string>())
            start.Environment[name] = value;
        try
        {
            using var process = Process.Start(start);
            return process is not null;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            Log.Write($"The terminal couldn't be started for {title}: {ex.Message}");
            return false;
        }
    }

    private static string Quote(string text) => "'" + text.Replace("'", "'\\''") + "'";
}
