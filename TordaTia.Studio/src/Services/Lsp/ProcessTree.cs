using System.Diagnostics;

namespace TordaTia.Studio.Services.Lsp;

/// <summary>
/// The processes a process started, and theirs, found from the parent ids the
/// system lists under <c>/proc</c>.
/// </summary>
internal static class ProcessTree
{
    /// <summary>Every live descendant of <paramref name="root"/>, children before grandchildren.</summary>
    public static List<Process> Descendants(Process root)
    {
        var children = new Dictionary<int, List<int>>();
        foreach (var (pid, parent) in ParentIds())
        {
            if (!children.TryGetValue(parent, out var list)) children[parent] = list = [];
            list.Add(pid);
        }

        var found = new List<Process>();
        var queue = new Queue<int>();
        queue.Enqueue(root.Id);
        while (queue.TryDequeue(out var id))
        {
            if (!children.TryGetValue(id, out var list)) continue;
            foreach (var child in list)
            {
                try { found.Add(Process.GetProcessById(child)); }
                catch (ArgumentException) { continue; } // gone since the listing
                queue.Enqueue(child);
            }
        }
        return found;
    }

    /// <summary>Kills each process of <paramref name="processes"/> still running.</summary>
    public static void Stop(IEnumerable<Process> processes)
    {
        foreach (var process in processes)
        {
            try
            {
                if (!process.HasExited) process.Kill();
            }
            catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
            {
                // Exited, or not ours to stop.
            }
        }
    }

    /// <summary>(pid, parent pid) of every process in /proc; the fourth field of <c>stat</c>,
    /// read after the command name's closing parenthesis, which may itself hold spaces.</summary>
    private static IEnumerable<(int Pid, int Parent)> ParentIds()
    {
        if (!Directory.Exists("/proc")) yield break;
        foreach (var directory in Directory.EnumerateDirectories("/proc"))
        {
            if (!int.TryParse(Path.GetFileName(directory), out var pid)) continue;
            string stat;
            try { stat = File.ReadAllText(Path.Combine(directory, "stat")); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
            var fields = stat[(stat.LastIndexOf(')') + 1)..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (fields.Length > 1 && int.TryParse(fields[1], out var parent))
                yield return (pid, parent);
        }
    }
}

/// <summary>
/// Ties started servers to the studio's lifetime: whatever of them is still
/// running when the studio exits is stopped with the processes it started.
/// </summary>
internal static class ChildProcessJob
{
    private static readonly List<Process> Children = [];
    private static bool _hooked;

    public static void Add(Process process)
    {
        lock (Children)
        {
            Children.RemoveAll(HasExited);
            Children.Add(process);
            if (_hooked) return;
            _hooked = true;
            AppDomain.CurrentDomain.ProcessExit += (_, _) => StopAll();
        }
    }

    private static void StopAll()
    {
        lock (Children)
        {
            foreach (var process in Children.Where(p => !HasExited(p)))
            {
                try { process.Kill(entireProcessTree: true); }
                catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
            }
            Children.Clear();
        }
    }

    private static bool HasExited(Process process)
    {
        try { return process.HasExited; }
        catch (InvalidOperationException) { return true; }
    }
}
