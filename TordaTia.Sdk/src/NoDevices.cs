/*
 * A device registry that holds nothing: it drops registrations, lists no providers, has no target,
 * and TargetChanged never fires.
 */
namespace TordaTia.Sdk;

public sealed class NoDevices : IDeviceRegistry
{
    public static NoDevices Instance { get; } = new();

    public void Register(IDeviceProvider provider)
    {
        // No catalog, no devices.
    }

    public IReadOnlyList<IDeviceProvider> Providers => [];

    public DeviceTarget? Target => null;

    public event EventHandler? TargetChanged { add { } remove { } }
}
