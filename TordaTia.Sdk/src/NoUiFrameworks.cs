using System.Collections.Generic;

namespace TordaTia.Sdk;

/// <summary>
///     The empty <see cref="IUiFramework" /> registry of a host that ships no UI designer — the headless agent host
///     (RR.0002 §6.5.9): its <c>ProjectManager</c> takes it for the <c>frameworkId</c> through which a project opened over
///     the wire exposes its UI supplements, without pulling in Avalonia (RR.0002 §15.1, §19 items 23, 27).
/// </summary>
public sealed class NoUiFrameworks : IUiFrameworkRegistry
{
    /// <summary>Discards the framework — this registry holds none (RR.0002 §15.1).</summary>
    /// <param name="framework">Ignored — this registry has no extension point frameworks plug into (RR.0002 §15.1).</param>
    public void Register(IUiFramework framework) { }

    /// <summary>The registered frameworks — always empty, since <see cref="Register" /> discards (RR.0002 §15.1).</summary>
    public IReadOnlyList<IUiFramework> Frameworks => [];

    /// <summary>The shared instance the headless host hands its <c>ProjectManager</c> (RR.0002 §6.5.9, §15.1).</summary>
    public static NoUiFrameworks Instance { get; } = new();
}
