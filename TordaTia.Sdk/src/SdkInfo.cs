namespace TordaTia.Sdk;

/// <summary>
/// The version of this Sdk, which a plug-in's minSdkVersion is compared against.
/// </summary>
public static class SdkInfo
{
    public static Version Version { get; } = typeof(SdkInfo).Assembly.GetName().Version ?? new Version(1, 0);
}
