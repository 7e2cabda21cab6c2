using System;
using System.Threading.Tasks;

namespace TordaTia.Sdk;

/// <summary>
///     One command a per-device context menu item offers (RR.0002 §15.3, §19 item 2).
/// </summary>
/// <remarks>
///     Registered for the device who the provider listed through the host-service with an established <c>when-targets-device</c> handler kind (RR.0002 §15.3), so the menu's
///     <c>targetId</c> names that device exactly. The action runs against that device alone — never the remembered target
///     (RR.0002 §15.3, §19 item 2) — and <see cref="Title" /> labels the menu item alongside Select.
/// </remarks>
/// <param name="Title">The menu item text.</param>
/// <param name="RunAsync">What the menu item runs.</param>
/// <param name="Icon">The menu item's icon, or <see langword="null" /> for none.</param>
public sealed record DeviceAction(string Title, Func<Task> RunAsync, string? Icon = null);
