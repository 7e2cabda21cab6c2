using System.Runtime.InteropServices;

namespace TordaTia.Sdk;

/// <summary>
///     A candidate runtime a provider reported — a physical device or emulator/simulator (RR.0002 §15.3, §19 item 19).
/// </summary>
/// <remarks>
///     Shaped as it is — a stable id, a display name, a kind, a platform (and, when the provider knows it, an architecture) —
///     so that, unlike the earlier shape, nothing pretends a device has a CPU architecture it may not: the Android host reports
///     a platform ("Android") with no architecture, because one adb standing in for a device carries no single target
///     architecture (RR.0002 §15.3, §19 item 19).
/// </remarks>
/// <param name="Id">
///     An identifier stable within the provider's own listing — a serial for a physical device, an AVD name for an emulator —
///     which the run surface lets the developer pick by (RR.0002 §15.3, §19 item 19).
/// </param>
/// <param name="Name">
///     The human label for the device, shown in the run surface's device dropdown and the run banner (RR.0002 §15.3). For a
///     stopped emulator entry, the AVD's name — the provider's <see cref="IDeviceProvider.FindDevicesAsync" /> lists AVDs as
///     <see cref="DeviceState.Stopped" /> entries whose <see cref="Id" /> is the AVD name, which <see cref="IDeviceProvider.StartAsync" /> can then bring up (RR.0002 §15.3, §19 item 36).
/// </param>
/// <param name="Kind">Whether it's a physical device or an emulator/simulator (RR.0002 §15.3).</param>
/// <param name="Platform">What the device runs — "Android" or "iOS" (RR.0002 §15.3).</param>
public sealed record DeviceInfo(string Id, string Name, DeviceKind Kind, string Platform)
{
    /// <summary>
    ///     Whether the device — or, for a listed emulator AVD, the emulator behind it — is up and reachable just now: its
    ///     <see cref="DeviceState" />, which keeps the enum's default value when the provider doesn't set it
    ///     (RR.0002 §15.3, §19 item 36).
    /// </summary>
    public DeviceState State { get; init; }

    /// <summary>
    ///     What the provider noticed about the device worth hinting at — an iOS simulator spun up under a concurrent
    ///     Mac-to-Mac session, say — or <see langword="null" /> when there's nothing to say (RR.0002 §15.3, §19 item 36).
    /// </summary>
    public string? Detail { get; init; }

    /// <summary>The device's CPU architecture, when the provider can name it (RR.0002 §15.3, §19 item 19).</summary>
    public Architecture? Architecture { get; init; }
}
