/*
 * Runs agent shell commands or programs once permission allows it, and asks the user first when
 * that is required. Run and Start both check through Refusal, and Begin then starts the process
 * with secret-looking environment variables removed. Both output streams feed an Output buffer,
 * which also echoes each line to the host. AgentCommand owns a background task that polls every
 * 100 ms for exit, cancellation, withdrawn permission or timeout, and kills the process tree when
 * it finds a reason. Run blocks until that task ends, while Start hands the running command back
 * to its caller.
 */
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Ai;

internal sealed partial class AgentCommands
{
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromMinutes(2);
    public static readonly TimeSpan MaxTimeout = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan CheckInterval = TimeSpan.FromMilliseconds(100);
    public const int MaxOutputCharacters = 30000;
    public const string Declined = "The user chose not to run it. Don't run it another way; say what it would do instead.";
    private const string Locked = "Changes aren't allowed now: the user hasn't unlocked them in Agent Explorer, or the time they allowed is up. Don't try another way; show the change instead and say where it goes.";
    private const string Withdrawn = "Stopped: running commands isn't allowed any more (the user locked it, or the time they allowed is up).";
    private readonly AgentPermissions _permissions;
    private readonly ICommandHost? _host;

    public AgentCommands(AgentPermissions permissions, ICommandHost host) { _permissions = permissions; _host = host; }

    public (string Output, bool Failed) Run(string command, string folder, int? timeoutSeconds, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(command)) throw new InvalidOperationException("run_command needs a command.");
        // A null or non-positive timeout gives two minutes, and larger values are capped at 600
        // seconds, so 900 becomes ten minutes.
        var timeout = timeoutSeconds is > 0 ? TimeSpan.FromSeconds(Math.Min(timeoutSeconds.Value, MaxTimeout.TotalSeconds)) : DefaultTimeout;
        // A refusal comes back as failed output rather than an exception, so the agent reads the
        // message.
        if (Refusal(command, folder, false) is { } refusal) return (refusal, true);
        // Run keeps the start of the output, so long output ends with a note saying where it was
        // cut.
        using var run = Begin(Shell(command, folder), command, folder, timeout, MaxOutputCharacters, false, cancellationToken);
        run.WaitForExit();
        var text = run.Text;
        // The result counts as failed after any stop reason or a nonzero exit code, and the Ending
        // line always comes first.
        return (run.Ending + "\n" + (text.Length == 0 ? "(no output)" : text), run.Stopped is not null || run.ExitCode != 0);
    }

    /// <summary>
    /// Start allows the maximum timeout and keeps the tail of the output instead of the head.
    /// </summary>
    public AgentCommand Start(string program, IReadOnlyList<string> arguments, string folder, IEnumerable<KeyValuePair<string, string>> environment, int? outputLimit, bool askedAlready, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(program)) throw new InvalidOperationException("A terminal needs a command.");
        var line = CommandLine(program, arguments);
        // Unlike Run, Start throws the refusal message.
        if (Refusal(line, folder, askedAlready) is { } refusal) throw new InvalidOperationException(refusal);
        // With no arguments the program text goes through the shell, so pipes and redirections
        // work; with arguments it runs directly, and each argument is passed verbatim.
        var info = arguments.Count == 0 ? Shell(program, folder) : Direct(program, arguments, folder);
        // Caller-supplied variables with secret-looking names are skipped, matching the inherited
        // ones that Prepared removes.
        foreach (var (name, value) in environment) if (!IsSecret(name)) info.Environment[name] = value;
        // A null limit means 30000, and any other value is clamped to 0..30000.
        var limit = Math.Clamp(outputLimit ?? MaxOutputCharacters, 0, MaxOutputCharacters);
        return Begin(info, line, folder, MaxTimeout, limit, true, cancellationToken);
    }

    private string? Refusal(string command, string folder, bool askedAlready)
    {
        if (!_permissions.Allows(AgentAbilities.Run)) return Locked;
        // When asking is required and there is no host, Confirm yields null, which is not true, so
        // the command is declined.
        if (!askedAlready && _permissions.AsksBeforeCommands && _host?.Confirm(command, folder) != true) return Declined;
        // Permission is checked again because it may be locked or expire while the confirmation is
        // pending.
        if (!_permissions.Allows(AgentAbilities.Run)) return Locked;
        return null;
    }

    private AgentCommand Begin(ProcessStartInfo info, string command, string folder, TimeSpan timeout, int outputLimit, bool keepEnd, CancellationToken cancellationToken)
    {
        _host?.Output($"> {command}    (in {folder})");
        var process = new Process { StartInfo = info };
        var output = new Output(_host, outputLimit, keepEnd);
        process.OutputDataReceived += (_, e) => output.Add(e.Data);
        process.ErrorDataReceived += (_, e) => output.Add(e.Data);
        try { process.Start(); }
        catch { process.Dispose(); throw; }
        // Closing stdin gives the child end-of-file at once, so a command that reads input cannot
        // wait forever.
        process.StandardInput.Close();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return new AgentCommand(process, output, MustStop, timeout, _host);
        // AgentCommand polls this; a cancellation reason wins over withdrawn permission.
        string? MustStop()
        {
            if (cancellationToken.IsCancellationRequested) return "Stopped: the user stopped the answer.";
            return _permissions.Allows(AgentAbilities.Run) ? null : Withdrawn;
        }
    }

    /// <summary>
    /// The result serves only for display and confirmation. For example, git with commit, -m and a
    /// "b" gives: git commit -m "a \"b\"". An empty argument becomes "".
    /// </summary>
    internal static string CommandLine(string program, IReadOnlyList<string> arguments)
        => string.Join(' ', new[] { program }.Concat(arguments.Select(a => a.Length > 0 && !a.Any(char.IsWhiteSpace) && !a.Contains('"') ? a : "\"" + a.Replace("\"", "\\\"") + "\"")));

    internal static ProcessStartInfo Shell(string command, string folder)
    {
        // cmd's /s /c strips the added outer quotes and runs the rest unchanged; sh -c receives
        // the command as one argument.
        var info = OperatingSystem.IsWindows()
            ? new ProcessStartInfo("cmd.exe") { Arguments = "/d /s /c \"" + command + "\"" }
            : new ProcessStartInfo("/bin/sh") { ArgumentList = { "-c", command } };
        return Prepared(info, folder);
    }

    private static ProcessStartInfo Direct(string program, IReadOnlyList<string> arguments, string folder)
    {
        var info = new ProcessStartInfo(program);
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        return Prepared(info, folder);
    }

    private static ProcessStartInfo Prepared(ProcessStartInfo info, string folder)
    {
        info.WorkingDirectory = folder;
        info.UseShellExecute = false;
        info.CreateNoWindow = true;
        info.RedirectStandardInput = true;
        info.RedirectStandardOutput = true;
        info.RedirectStandardError = true;
        info.StandardOutputEncoding = Encoding.UTF8;
        info.StandardErrorEncoding = Encoding.UTF8;
        // The keys are copied to a list first because the dictionary cannot change while it is
        // being enumerated.
        foreach (var name in info.Environment.Keys.Where(IsSecret).ToList()) info.Environment.Remove(name);
        return info;
    }

    internal static bool IsSecret(string name)
        => SecretVariable().IsMatch(name);

    /// <summary>
    /// Matches are case-insensitive substrings. A bare KEY counts only as a whole
    /// underscore-delimited segment, so MY_KEY matches but MONKEY does not.
    /// </summary>
    [GeneratedRegex("API_?KEY|ACCESS_?KEY|PRIVATE_?KEY|ACCOUNT_?KEY|SECRET|TOKEN|PASSWORD|PASSWD|CREDENTIAL|CONNECTION_?STRING|(?:^|_)KEY(?:_|$)", RegexOptions.IgnoreCase)]
    private static partial Regex SecretVariable();

    /// <summary>
    /// Output and error events arrive on different threads, so every change goes through the lock.
    /// </summary>
    internal sealed class Output(ICommandHost? host, int limit, bool keepEnd)
    {
        private readonly StringBuilder _text = new();
        private readonly LinkedList<string> _lines = new();
        private readonly Lock _gate = new();
        private int _length;
        private bool _cut;

        public void Add(string? line)
        {
            if (line is null) return;
            // Every line reaches the host before any limiting happens.
            host?.Output(line);
            lock (_gate)
            {
                // Each line costs its length plus one for the newline. With a limit of 10, the
                // lines abcd and efgh total 10, and adding ij makes 13, so abcd is dropped. A
                // single line longer than the limit empties the list.
                if (keepEnd)
                {
                    _lines.AddLast(line);
                    _length += line.Length + 1;
                    while (_length > limit && _lines.First is { } first) { _length -= first.Value.Length + 1; _lines.RemoveFirst(); _cut = true; }
                    return;
                }
                if (_cut) return;
                // The cut note itself may exceed the limit, and every later line is ignored.
                if (_text.Length + line.Length + 1 > limit) { _text.AppendLine($"(output cut at {limit:N0} characters)"); _cut = true; return; }
                _text.AppendLine(line);
            }
        }

        public bool Cut { get { lock (_gate) return _cut; } }
        public string Text { get { lock (_gate) return keepEnd ? string.Join('\n', _lines) : _text.ToString().TrimEnd(); } }
    }
}

internal sealed class AgentCommand : IDisposable
{
    private static readonly TimeSpan CheckInterval = TimeSpan.FromMilliseconds(100);
    private readonly Process _process;
    private readonly AgentCommands.Output _output;
    private readonly Task _watching;
    /// <summary>
    /// Both the watcher and Kill write this from different threads.
    /// </summary>
    private volatile string? _stopped;
    private int? _exitCode;

    internal AgentCommand(Process process, AgentCommands.Output output, Func<string?> mustStop, TimeSpan timeout, ICommandHost? host)
    {
        _process = process; _output = output;
        _watching = Task.Factory.StartNew(() =>
        {
            var stopwatch = Stopwatch.StartNew();
            // The precedence is an explicit Kill reason, then mustStop, then the timeout measured
            // from construction.
            string? StopReason() => _stopped ?? mustStop() ?? (stopwatch.Elapsed >= timeout ? $"Stopped after {timeout.TotalSeconds:0} seconds, its timeout." : null);
            while (!process.WaitForExit(CheckInterval))
            {
                var reason = StopReason();
                if (reason is null) continue;
                // After the kill, the code waits without a limit for the process itself to exit.
                _stopped = reason; KillTree(); process.WaitForExit();
                break;
            }
            // Waiting for exit also waits for redirected output to drain, so Text is complete
            // before Ending is reported. Output held open by a background child is not waited for
            // past the timeout, a cancellation, lost permission or a Kill.
            var drained = process.WaitForExitAsync();
            while (!drained.Wait(CheckInterval))
            {
                var reason = StopReason();
                if (reason is null) continue;
                // Cancelling the reads lets the task finish, and Text keeps whatever had arrived.
                _stopped = reason; process.CancelOutputRead(); process.CancelErrorRead();
                break;
            }
            // This is set before the task completes, and ExitCode reads it only after completion.
            _exitCode = process.ExitCode;
            host?.Output(Ending);
        }, TaskCreationOptions.LongRunning);
    }

    public string? Stopped => _stopped;
    public bool HasExited => _watching.IsCompleted;
    /// <summary>
    /// ExitCode stays null while the watcher is still running.
    /// </summary>
    public int? ExitCode => _watching.IsCompleted ? _exitCode : null;
    public string Ending => _stopped ?? $"Exit code {_exitCode}.";
    public string Text => _output.Text;
    public bool Truncated => _output.Cut;

    public void WaitForExit() => _watching.Wait();
    public Task WaitForExitAsync(CancellationToken cancellationToken) => _watching.WaitAsync(cancellationToken);

    /// <summary>
    /// Kill does nothing once the watcher has finished, and the first reason given is kept.
    /// </summary>
    public void Kill(string reason)
    {
        if (_watching.IsCompleted) return;
        _stopped ??= reason;
        KillTree();
    }

    private void KillTree()
    {
        // An InvalidOperationException from Kill is ignored.
        try { _process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
    }

    /// <summary>
    /// Dispose waits at most five seconds for the watcher before disposing the process.
    /// </summary>
    public void Dispose() { Kill("Stopped: it was released."); _watching.Wait(TimeSpan.FromSeconds(5)); _process.Dispose(); }
}
