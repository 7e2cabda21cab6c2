// Stand-in for the GitHub Copilot SDK's GitHub.Copilot.Rpc: permission decisions and the account sign-in flow.
// The sign-in flow never reaches GitHub: it ends at once with an error step saying so.
namespace GitHub.Copilot.Rpc;

public sealed class PermissionDecision
{
    PermissionDecision(bool allowed, string? reason) { Allowed = allowed; Reason = reason; }

    public bool Allowed { get; }
    public string? Reason { get; }

    public static PermissionDecision Reject(string reason) => new(false, reason);
}

public enum LoginProviderKind
{
    GitHubDotCom,
}

public abstract record AuthLoginStep;

public sealed record AuthLoginStepOpenUrl(string Url) : AuthLoginStep;

public sealed record AuthLoginStepInputRequired(string? Prompt = null) : AuthLoginStep;

public sealed record AuthLoginStepCompleted : AuthLoginStep;

public sealed record AuthLoginStepError(string Message) : AuthLoginStep;

public sealed record LoginBegun(string FlowId, AuthLoginStep Step);

public sealed class LoginRpc
{
    public Task<LoginBegun> BeginAsync(LoginProviderKind provider, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(new LoginBegun(Guid.NewGuid().ToString("N"), new AuthLoginStepError("It can't sign in: " + CopilotClient.NoSignIn + ".")));
    }

    public Task<AuthLoginStep> AdvanceAsync(string flowId, string? input, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult<AuthLoginStep>(new AuthLoginStepError("It can't sign in: " + CopilotClient.NoSignIn + "."));
    }

    public Task CancelAsync(string flowId, CancellationToken cancellationToken = default) => Task.CompletedTask;
}

public sealed class AccountsRpc
{
    public LoginRpc Login { get; } = new();
}

public sealed class SessionRpc
{
    public AccountsRpc Accounts { get; } = new();
}
