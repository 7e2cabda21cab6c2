namespace TordaTia.Plugin.Android;

/// <summary>A device as `adb devices -l` lists it: its serial, its state ("device", "offline",
/// "unauthorized") and its model where adb names one.</summary>
internal sealed record AdbDevice(string Serial, string Description, string? Model)
{
    /// <summary>Emulators are listed by adb as emulator-&lt;console port&gt;.</summary>
    public bool IsEmulator => Serial.StartsWith("emulator-", StringComparison.Ordinal);

    /// <summary>Ready for an install: adb says "device".</summary>
    public bool IsOnline => Description == "device";
}
