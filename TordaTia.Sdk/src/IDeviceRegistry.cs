namespace TordaTia.Sdk;

public interface IDeviceRegistry
{
    void Register(IDeviceProvider provider);

    IReadOnlyList<IDeviceProvider> Providers { get; }

    /// The device the user most recently selected, across every platform. A provider asks for
    /// TargetFor when it can only act on one platform.
    DeviceTarget? Target { get; }

    event EventHandler? TargetChanged;

    /// Provider targeting asks for one platform, while Target is persisted with its provider.
    DeviceTarget? TargetFor(string platform)
    {
        // Target is read once so the platform check and the returned value come from the same
        // snapshot, even if the selection changes between them.
        var target = Target;
        return target is not null &&
               string.Equals(target.Device.Platform, platform, StringComparison.OrdinalIgnoreCase)
            ? target
            : null;
    }
}
