/*
 * Whether a device is an emulator, a physical device or a server.
 */
namespace TordaTia.Sdk;

public enum DeviceKind
{
    Emulator,
    Physical,
    Server
}
