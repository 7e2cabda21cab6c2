/*
 * Two sealed records hold simulator and device data with value equality.
 */
namespace TordaTia.Plugin.Apple;

internal sealed record Simulator(string Udid, string Name, string Os, string State);

internal sealed record AppleDevice(string Id, string Name, string Detail, bool IsReady)
{
    /// <summary>
    /// Not a constructor parameter, so it stays null unless set in an initializer; it still counts
    /// in equality.
    /// </summary>
    public string Udid { get; init; }
}
