using System;
using System.Threading.Tasks;

namespace TordaTia.Sdk;

/// <summary>
///     A running app process: a completion task and a stop hook (RR.0002 §15.3).
/// </summary>
/// <remarks>
///     Deliberately small — the surface ships exactly what the shipped agent uses and nothing more (RR.0002 §21), and the host
///     wires <see cref="Completion" /> to the task manager and <see cref="StopAsync" /> to the task's stop action: an app
///     launched by one of the task's providers is an ad-hoc task session as far as the manager is concerned (RR.0002 §15.3).
///     <see cref="DebugPort" /> is the one extra a provider may fill in: the loopback port the program listens on for a C#
///     debugger's soft-mode connection when it was launched with the debug option — the host's <c>csharp</c> debug provider
///     reads it to connect, and a provider that runs no C# app (the Android host) leaves it <see langword="null" />
///     (RR.0002 §4.1, §15.10).
/// </remarks>
public sealed record DeviceRun
{
    /// <summary>Completes when the app's process ends, normally or otherwise (RR.0002 §4.1).</summary>
    public required Task Completion { get; init; }

    /// <summary>Asks the app to stop (RR.0002 §15.3).</summary>
    public required Func<Task> StopAsync { get; init; }

    /// <summary>
    ///     The loopback port a C# debugger connects to for this run, or <see langword="null" /> when the run didn't ask for
    ///     the debugger (RR.0002 §4.1, §15.4, §15.10).
    /// </summary>
    public int? DebugPort { get; init; }

    /// <summary>
    ///     Where the build output the run executed came from, or <see langword="null" /> when the provider can't say (RR.0002
    ///     §15.1, §4.1) — a human pointer (a remote listing's <c>kind</c>:<c>location</c>, or a local path) the host names in
    ///     its run-failure banner only; nothing decorates or routes on it.
    /// </summary>
    public string? Location { get; init; }
}
