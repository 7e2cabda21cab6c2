/*
 * Describes how to reach a debug adapter: a launched process, a socket at a host and port, or a
 * launched server. The private constructor and private init setters leave the three factory
 * methods as the way to fill in these shapes, while the two output flags stay settable by callers.
 */
namespace TordaTia.Sdk;

public sealed record DebugAdapter
{
    private DebugAdapter()
    {
    }

    public string? FileName { get; private init; }
    public IReadOnlyList<string> Arguments { get; private init; } = [];
    public string? WorkingDirectory { get; private init; }
    public IReadOnlyDictionary<string, string>? Environment { get; private init; }
    public string? Host { get; private init; }
    public int Port { get; private init; }
    public bool IsServer { get; private init; }
    /// <summary>
    /// A Server result also has a file name, so IsServer is checked to keep it from counting as a
    /// process; Socket results have no file name and are never processes.
    /// </summary>
    public bool IsProcess => FileName is not null && !IsServer;
    public bool StandardErrorIsOutput { get; init; }
    public bool StandardOutputIsOutput { get; init; }

    public static DebugAdapter Process(
        string fileName,
        IReadOnlyList<string>? arguments = null,
        string? workingDirectory = null,
        IReadOnlyDictionary<string, string>? environment = null) =>
        new()
        {
            FileName = fileName,
            Arguments = arguments ?? [],
            WorkingDirectory = workingDirectory,
            Environment = environment
        };

    public static DebugAdapter Socket(string host, int port) =>
        new()
        {
            Host = host,
            Port = port
        };

    public static DebugAdapter Server(
        string fileName,
        IReadOnlyList<string> arguments,
        string? workingDirectory = null,
        IReadOnlyDictionary<string, string>? environment = null) =>
        new()
        {
            FileName = fileName,
            Arguments = arguments,
            WorkingDirectory = workingDirectory,
            Environment = environment,
            IsServer = true
        };
}
