// Stand-in for the GitHub Copilot SDK's session settings (SessionConfig, SystemMessageConfig, MessageOptions).
using Microsoft.Extensions.AI;

namespace GitHub.Copilot;

public enum SystemMessageMode
{
    Append,
    Replace,
}

public sealed class SystemMessageConfig
{
    public SystemMessageMode Mode { get; set; }
    public string? Content { get; set; }
}

public sealed class MessageOptions
{
    public string Prompt { get; set; } = "";
}

/// <summary>What the runtime asks before one of its own tools runs.</summary>
public sealed class PermissionRequest
{
    public string Kind { get; init; } = "";
}

public sealed class SessionConfig
{
    public string? ClientName { get; set; }
    public string? WorkingDirectory { get; set; }
    public IList<string>? AvailableTools { get; set; }
    public bool SkipCustomInstructions { get; set; }
    public bool EnableConfigDiscovery { get; set; }
    public bool EnableSkills { get; set; }
    public bool EnableFileHooks { get; set; }
    public bool EnableHostGitOperations { get; set; }
    public bool EnableFileChangeTracking { get; set; }
    public bool EnableSessionStore { get; set; }
    public bool SkipEmbeddingRetrieval { get; set; }
    public Func<PermissionRequest, CancellationToken, Task<Rpc.PermissionDecision>>? OnPermissionRequest { get; set; }
    public string? Model { get; set; }
    public bool Streaming { get; set; }
    public SystemMessageConfig? SystemMessage { get; set; }
    public IList<AIFunctionDeclaration>? Tools { get; set; }
    public string? SessionId { get; set; }
}
