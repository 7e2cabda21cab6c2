/*
 * A device's state, with Starting and Stopping named apart from Stopped and Ready.
 */
namespace TordaTia.Sdk;

public enum DeviceState
{
    Stopped,
    Starting,
    Ready,
    Stopping,
    Offline
}
