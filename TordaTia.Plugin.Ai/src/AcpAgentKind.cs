using System.Diagnostics;
using Avalonia.Controls;
using StreamJsonRpc;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Ai;

/// <summary>
/// A kind of agent that is a program of its own, spoken to over the Agent Client Protocol (ACP): JSON-RPC, one
/// message a line, over the program's standard input and output. The program is found on PATH (or chosen), started
/// in the project's folder, and given Agent Explorer's tools; its sign-in is its own.
/// </summary>
internal abstract class AcpAgentKind : IBuiltInAgentKind
{
    public abstract string Id { get; }

    public abstract string Name { get; }

    public abstract string DefaultName { get; }

    public abstract string Description { get; }

    /// <summary>The names its program goes by on PATH, the usual one first.</summary>
    public abstract IReadOnlyList<string> ProgramNames { get; }

    /// <summary>What its program is started with to speak ACP.</summary>
    public abstract IReadOnlyList<string> Arguments { get; }

    /// <summary>How to install its program, for when it isn't found.</summary>
    public abstract string InstallHint { get; }

    /// <summary>The environment variable an optional key is handed over in; null for a kind that takes none.</summary>
    public virtual string? KeyVariable => null;

    /// <summary>Whether it is left no tools of its own, only Agent Explorer's.</summary>
    public abstract bool KeepsToOurTools { get; }

    /// <summary>Whether Agent Explorer's tools are given with each session (<c>session/new</c>'s mcpServers) rather
    /// than in the program's own settings.</summary>
    public virtual bool GivesToolsInSession => true;

    /// <summary>The arguments that make its program sign in, in a terminal, when the agent offers no way of its own.</summary>
    public virtual IReadOnlyList<string>? SignInArguments => null;

    public bool NeedsApiKey => false;

    public bool TakesOptionalKey => KeyVariable is not null;

    public virtual string OptionalKeyTip => "Optional: used instead of a sign-in when given";

    public bool HasEffort => false;

    public virtual string? Caveat => null;

    public Control? CreateSetup(AgentSetup setup) => new AcpSetupPanel(this, setup);

    public IChatSession StartSession(RegisteredAgent agent, string? apiKey, WorkspaceTools tools)
        => new AcpChatSession(this, agent, apiKey ?? "", tools);

    /// <summary>Variables set (or, with a null value, removed) for its program only.</summary>
    public virtual IReadOnlyDictionary<string, string?>? ProgramEnvironment(AcpLaunch launch) => null;

    /// <summary>What goes in <c>session/new</c>'s <c>_meta</c>; null for nothing.</summary>
    public virtual object? SessionMeta(AcpLaunch launch) => null;

    /// <summary>The folder an agent works in when no project is open, and where a kind keeps its launch files.</summary>
    public static string Scratch
    {
        get
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TordaTia", "agent-scratch");
            Directory.CreateDirectory(folder);
            return folder;
        }
    }

    /// <summary>The program to start: the one chosen, while it's there, else the first of <see cref="ProgramNames"/>
    /// on PATH; null when there's none.</summary>
    public string? FindProgram(string? chosen)
    {
        if (!string.IsNullOrEmpty(chosen))
            return File.Exists(chosen) ? chosen : null;

        string[] extensions = OperatingSystem.IsWindows() ? [".cmd", ".exe", ".bat", ""] : [""];
        var folders = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries);
        return ProgramNames
            .SelectMany(name => folders.SelectMany(folder => extensions.Select(extension => Path.Combine(folder, name + extension))))
            .FirstOrDefault(File.Exists);
    }

    /// <summary>Starts the program in the launch's folder, with the key in <see cref="KeyVariable"/> and the kind's own
    /// environment, and connects <paramref name="client"/> to it.</summary>
    public AcpConnection Connect(string executable, string? key, AcpClient client, AcpLaunch launch)
    {
        var info = new ProcessStartInfo(executable)
        {
            WorkingDirectory = launch.Folder is { Length: > 0 } folder ? folder : Scratch,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var argument in Arguments) info.ArgumentList.Add(argument);
        if (KeyVariable is { } variable && !string.IsNullOrEmpty(key)) info.Environment[variable] = key;
        foreach (var (name, value) in ProgramEnvironment(launch) ?? new Dictionary<string, string?>())
        {
            if (value is null) info.Environment.Remove(name);
            else info.Environment[name] = value;
        }

        return new AcpConnection(Process.Start(info) ?? throw new AcpException($"{Name}'s program didn't start."), client);
    }

    /// <summary>Starts the program to ask it who it is and whether it's signed in. An agent that doesn't say is asked
    /// for a session: one it starts shows it's signed in; one it refuses with -32000 shows it isn't.</summary>
    public async Task<AcpStatus> CheckAsync(string program, string? key, CancellationToken cancellationToken)
    {
        await using var connection = Connect(program, key, new AcpClient(new WorkspaceTools(() => null)), new AcpLaunch(Scratch, null));
        var status = await connection.InitializeAsync(helperTools: false, answerInput: false, cancellationToken);
        if (status.SignedIn)
            return status;

        try
        {
            await connection.RequestAsync("session/new", new { cwd = Scratch, mcpServers = Array.Empty<object>() }, cancellationToken);
            return status with { SignedIn = true };
        }
        catch (RemoteInvocationException e) when (e.ErrorCode == -32000)
        {
            return status;
        }
    }

    /// <summary>Signs in with one of the agent's own methods, run by the agent itself.</summary>
    public async Task AuthenticateAsync(string program, string? key, string methodId, CancellationToken cancellationToken)
    {
        await using var connection = Connect(program, key, new AcpClient(new WorkspaceTools(() => null)), new AcpLaunch(Scratch, null));
        await connection.InitializeAsync(helperTools: false, answerInput: false, cancellationToken);
        await connection.RequestAsync("authenticate", new { methodId }, cancellationToken);
    }
}
