// Stand-in for the GitHub Copilot SDK's CopilotClient and its options: the client that starts Copilot's runtime and
// opens sessions with it. This one starts nothing and never signs in to GitHub, and its status says so.
namespace GitHub.Copilot;

public enum CopilotClientMode
{
    BundledCli,
}

/// <summary>How the client reaches the runtime: the program it talks to over stdio.</summary>
public sealed class RuntimeConnection
{
    RuntimeConnection(string executable) => Executable = executable;

    public string Executable { get; }

    public static RuntimeConnection ForStdio(string executable) => new(executable);
}

public sealed class CopilotClientOptions
{
    public CopilotClientMode Mode { get; set; }
    public string? BaseDirectory { get; set; }
    public RuntimeConnection? Connection { get; set; }
    public string? GitHubToken { get; set; }
}

/// <summary>Whether a GitHub account is signed in, and which.</summary>
public sealed class AuthStatus
{
    public bool IsAuthenticated { get; init; }
    public string StatusMessage { get; init; } = "";
    public string Login { get; init; } = "";
    public string AuthType { get; init; } = "";
}

public sealed class ModelInfo
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
}

public sealed class CopilotClient(CopilotClientOptions options) : IAsyncDisposable
{
    /// <summary>What every sign-in question gets from this stand-in.</summary>
    public const string NoSignIn = "this build has no GitHub Copilot SDK, so it can't sign in to GitHub";

    public CopilotClientOptions Options { get; } = options;

    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.CompletedTask;
    }

    public Task<AuthStatus> GetAuthStatusAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(new AuthStatus { IsAuthenticated = false, StatusMessage = NoSignIn });
    }

    /// <summary>No models without a sign-in.</summary>
    public Task<IList<ModelInfo>> ListModelsAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult<IList<ModelInfo>>(new List<ModelInfo>());
    }

    public Task<CopilotSession> CreateSessionAsync(SessionConfig config, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(new CopilotSession(config));
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
