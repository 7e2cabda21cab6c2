using System.Collections.Generic;

namespace TordaTia.Sdk;

/// <summary>
///     What a run request hands a provider (RR.0002 §15.4): the build's output to run (RR.0002 §15.3)
///     — the <c>(name, value)</c> settings the §15.8 option-page mechanism produced (RR.0002 §15.3, §15.8, §19
///     item 19) — the settings the platform host consumes — Android's <c>AndroidSdkSettingsPane</c> fields (package name,
///     build profile, ABI, entry activity) and iOS's <c>IosMultiplatformSettingsPane</c> fields (configuration, team, bundle
///     id, device family, architecture), both of whose providers key off field <i>names</i> — so each host spells the
///     same pair its own settings pane does (RR.0002 §15.3) — whether to launch it under the C# debugger, and where its output
///     goes.
/// </summary>
/// <param name="ProgramPath">The build's main output entry point — see "Consuming the build" in RR.0002 §15.3 (RR.0002 §15.3).</param>
public sealed record DeviceRunRequest(string ProgramPath)
{
    /// <summary>
    ///     The settings the platform host consumes, as a string dictionary of setting names to values — what
    ///     <c>PluginSettingsLoader</c> reads from <c>.ixsavia/settings.json</c> and overlays with a live edit (RR.0002 §15.8).
    /// </summary>
    public IReadOnlyDictionary<string, string> Settings { get; init; }
        = new Dictionary<string, string>();

    /// <summary>
    ///     Whether to launch the run under the C# debugger — attach it hosted and connect, rather than just start the program
    ///     (RR.0002 §4.1, §15.10) — so the IDE's Break/Continue and Stop can drive it; a host that has no C# debugger wired up
    ///     treats the option as off, and a run started via the toolbar's run button passes <see langword="false" />.
    /// </summary>
    public bool Debug { get; init; }

    /// <summary>
    ///     Where the running program's stdout and stderr go — the host's standard outputs pane (RR.0002 §11) — or
    ///     <see langword="null" /> to discard it.
    /// </summary>
    public IOutputPane? Output { get; init; }
}
