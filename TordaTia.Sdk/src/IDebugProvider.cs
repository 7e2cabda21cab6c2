namespace TordaTia.Sdk;

/// <summary>
/// Teaches the Debug tool window how to launch and step some kind of program from the open
/// project: .NET, Node, Python and C++ in TordaTia Studio. The window keeps running a program
/// until told otherwise, lets the developer pause it, step it, and stop it; the providers say how.
/// </summary>
public interface IDebugProvider
{
    /// <summary>
    /// A provider that doesn't fit returns 0 from GetAffinity. PrepareAsync must finish any build
    /// before returning, because the window takes over the process it's handed.
    /// </summary>
    string Id { get; }
    string DisplayName { get; }

    /// <summary>
    /// How well this provider fits the context, 0 for not at all. When nothing has been
    /// chosen, the open file decides, so a solution guessed from a .csproj doesn't also
    /// launch a Node or a C++ backend.
    /// </summary>
    int GetAffinity(BuildContext context);

    /// <summary>
    /// Prepares a launch. The window runs what's returned and owns the process from then on,
    /// so providers should build whatever the program needs before returning.
    /// </summary>
    Task<DebugLaunch> PrepareAsync(BuildContext context, IOutputPane output, CancellationToken cancellationToken);
}
