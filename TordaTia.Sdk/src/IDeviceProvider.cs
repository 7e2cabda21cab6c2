using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace TordaTia.Sdk;

/// <summary>
///     A SET of runtimes the developer can pick from, and how to run an app on one.
/// </summary>
/// <remarks>
///     Provided and consumed only by platform hosts (Android, iOS — RR.0002 §15.1): a provider is installed alongside its host
///     and declared in its <c>listedDevices[]</c>/<c>runDeviceId</c> manifest keys (RR.0002 §15.3), so a Windows-only install
///     shows none. <see cref="DeviceInfo.Id" /> is identity and never shown; <see cref="DeviceInfo.Name" />,
///     <see cref="DeviceInfo.Kind" /> and <see cref="DeviceInfo.Platform" /> (plus the optional
///     <see cref="DeviceInfo.Architecture" />) are what a picker
///     shows — so what it lists may be a device or an emulator, and their roster may differ (RR.0002 §15.3, §15.4, §19 item 19).
///     Two voices use it: the manifest's <c>listedDevices[]</c>/<c>runDeviceId</c> (and the run surface's banner) via the
///     device-provider host service's <c>when-targets</c> kind (RR.0002 §15.3), and the run surface directly (RR.0002
///     §15.4).
/// </remarks>
public interface IDeviceProvider
{
    /// <summary>
    ///     The device-identity component the <c>devices</c> capability's handler kind matches exactly — a short identifier
    ///     such as <c>"avd"</c>, <c>"ideviceinstaller"</c>, or <c>"simctl"</c> (RR.0002 §15.1, §15.3). This is what a
    ///     manifest's <c>runDeviceId</c>/<c>listedDevices[]</c> entries name in their handler.id match rules, and what
    ///     the host matches first when it resolves the run target or the devices to list.
    /// </summary>
    string Id { get; }

    /// <summary>The human-readable name a picker shows.</summary>
    string Name { get; }

    /// <summary>
    ///     Lists candidate runtimes the developer can pick from.
    /// </summary>
    /// <remarks>
    ///     Called on demand from the host's list-devices entry point (RR.0002 §15.3), and the host memoises the result for a
    ///     retention window of two seconds — a second list call within it reads the memoised list and never reaches
    ///     <see cref="FindDevicesAsync" /> — dropping the cache on a B2 <c>register-target</c> newer than the entry, and on
    ///     <see cref="DevicesChanged" />. Listing prefers "already running". Should not throw for "no SDK tooling installed" —
    ///     return empty; it may throw for a broken install.
    /// </remarks>
    /// <param name="cancellationToken">
    ///     Cancels the provider's process invocations and any polling it does; on cancellation it returns whatever it had.
    /// </param>
    Task<IReadOnlyList<DeviceInfo>> FindDevicesAsync(CancellationToken cancellationToken);

    /// <summary>
    ///     Raised on the main thread when the provider's device set probably changed — the host re-marks dirty targets off it
    ///     and, over a mirroring connection, sends a <c>targets-changed</c> notice (RR.0002 §15.3).
    /// </summary>
    /// <remarks>
    ///     The Android provider raises it when one of its managed emulators reaches the runtime state (the AVD set and boot
    ///     states may have moved), and re-raises it once a second for ten seconds after a device-set change it notices itself
    ///     (a <c>-wipe-data</c> restart, a fresh <c>--start</c>) — an emulator's device can keep answering "connected" for a
    ///     beat around a change, and the eventual runtime transition has no marker of its own (RR.0002 §15.3, §19 item 19).
    /// </remarks>
    event EventHandler DevicesChanged;

    /// <summary>Installs <paramref name="request" />'s build output onto <paramref name="device" /> and launches it there.</summary>
    /// <param name="device">
    ///     A device the currently-chosen <see cref="FindDevicesAsync" /> entry identifies — on whatever host this provider was
    ///     called from; folder-context machine redirection is unimplemented, so this is always that host (RR.0002 §15.3, §15.4).
    /// </param>
    /// <param name="request">
    ///     The build output and the desired settings — see "Apply it in RunAsync" in RR.0002 §15.3 — and where the program's
    ///     stdout/stderr should go.
    /// </param>
    /// <param name="cancellationToken">
    ///     Cancels setup — not an app already running: it returns without stopping the app, whose
    ///     <see cref="DeviceRun.Completion" /> keeps running exactly as it does when the surface's provider list is cancelled.
    /// </param>
    /// <returns>The launched app's completion task and stop hook (RR.0002 §15.3).</returns>
    Task<DeviceRun> RunAsync(DeviceInfo device, DeviceRunRequest request, CancellationToken cancellationToken);

    /// <summary>Starts <paramref name="device" /> when it names an emulator or simulator that isn't running (RR.0002 §15.3).</summary>
    /// <remarks>
    ///     <paramref name="device" /> is a <see cref="DeviceInfo" /> with <see cref="DeviceInfo.State" />
    ///     <see cref="DeviceState.Stopped" />, as <see cref="FindDevicesAsync" /> reports a managed emulator the platform
    ///     knows but that isn't running; an already-running device is a no-op a host need not even route here over (RR.0002
    ///     §15.3). Returns once the start has been initiated — the run surface reruns its device listing then, whose
    ///     <see cref="DeviceInfo.State" /> shift the surface observes (RR.0002 §15.4). The default refuses — a provider only
    ///     overrides it where it manages runtimes it may start, with its default flags (no snapshots, cleared window state) —
    ///     and the Android provider overrides it that way (RR.0002 §15.3, §15.4, §19 item 36).
    /// </remarks>
    /// <exception cref="NotSupportedException">
    ///     This provider doesn't implement starting runtimes — a supports question the surface guards on (RR.0002 §15.4).
    /// </exception>
    Task StartAsync(DeviceInfo device, CancellationToken cancellationToken = default)
        => throw new NotSupportedException(Name + " can't start " + device.Name + ".");

    /// <summary>Stops a device or emulator the app was launched on (RR.0002 §15.3).</summary>
    /// <remarks>
    ///     Called by the host's device-target stop action — <c>com.ixsavia.dev.device</c>'s registration (RR.0002 §15.3),
    ///     renamed from <c>com.ixsavia.dev.emulator</c> per §3.10 — after it stops the task's recorded <see cref="DeviceRun" />;
    ///     the default refuses — a provider that overrides <see cref="FindDevicesAsync" /> and <see cref="RunAsync" /> fully
    ///     labels its own listed device entries and implements this override for the device states those entries may reach
    ///     (RR.0002 §15.1, §15.3, §19 item 15) — so a <see cref="DeviceInfo" /> with
    ///     <see cref="DeviceInfo.State" /> <see cref="DeviceState.Stopped" /> is an offer the host lists, not a runtime it
    ///     names: a provider overriding it resolves <paramref name="device" />'s <see cref="DeviceInfo.Id" />, which for a
    ///     listed emulator is its AVD name (RR.0002 §15.3, §19 item 36).
    /// </remarks>
    /// <exception cref="NotSupportedException">
    ///     This provider doesn't implement stopping emulators.
    /// </exception>
    Task StopAsync(DeviceInfo device, CancellationToken cancellationToken = default)
        => throw new NotSupportedException(Name + " can't stop " + device.Name + ".");

    /// <summary>
    ///     The per-device actions a right click on a device target in the targets list offers (RR.0002 §15.3, §19 item 2).
    /// </summary>
    /// <remarks>
    ///     <paramref name="device" /> is a device this provider already listed (RR.0002 §15.3). The host merges the returned
    ///     actions with a reserved "Select" — the same primary left click the binding exposes (RR.0002 §3.9) — and gives the
    ///     set to <c>com.ixsavia.dev.device</c>'s registration (RR.0002 §15.3) as the <c>Actions</c> constant its per-device
    ///     sentinel re-leases under <c>targets.listedActions[]</c> (RR.0002 §3.10, §6.5). The default returns nothing — a
    ///     provider overrides this, and <c>StartAsync</c>/<c>StopAsync</c>, only where it actually manages runtimes
    ///     (RR.0002 §19 item 15).
    /// </remarks>
    IReadOnlyList<DeviceAction> GetActions(DeviceInfo device) => [];
}
