// Stand-in for RedCedar's AppIdentity: the name and id an application registers with RedCedar.
namespace RedCedar;

public sealed record AppIdentity(string Name, string Id)
{
    /// <summary>The prefix of the environment variables the application reads (PREFIX_DEV, ...).</summary>
    public string? EnvironmentPrefix { get; init; }
}
