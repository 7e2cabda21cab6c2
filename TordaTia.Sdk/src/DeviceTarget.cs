namespace TordaTia.Sdk;

/// A device resolved from a provider's catalog: enough for that provider to launch or connect
/// without knowing how the target was chosen. Resolution is the selector's job; consumers only receive an answer.
public sealed record DeviceTarget(IDeviceProvider Provider, DeviceInfo Device);
