using TordaTia.Sdk;

namespace TordaTia.Plugin.Android;

/// <summary>
/// Android devices for the IDE: the emulator's virtual devices and the devices adb sees, and the
/// Tools › Android commands that install the SDK's packages, make emulators and run an .apk.
/// </summary>
public sealed class AndroidPlugin : IPlugin
{
    public void Activate(IPluginContext context)
    {
        // AndroidSdk reads these two keys.
        context.Settings.RegisterPage(new OptionsPage("Android",
            new StringOption("sdkPath", "Android SDK", "")
            {
                Browse = PathKind.Folder,
                Description = "Leave empty to use ANDROID_HOME, ANDROID_SDK_ROOT or Android Studio's SDK folder.",
            },
            new StringOption("javaPath", "Java", "")
            {
                Browse = PathKind.File,
                Description = "The java that runs the SDK's tools (Java 17 or newer). Leave empty to use JAVA_HOME, Android Studio's or the PATH's.",
            }));

        // One AndroidSdk, shared by both providers and the tools, reads the two settings
        // registered above.
        var sdk = new AndroidSdk(context.Settings);
        // This order is the order ChooseDeviceAsync lists devices among equally ready ones:
        // emulators first, then adb devices.
        IReadOnlyList<IDeviceProvider> providers =
        [
            new AndroidEmulatorProvider(sdk, context.Output),
            new AdbDeviceProvider(sdk, context.Output),
        ];
        foreach (var provider in providers)
            context.Devices.Register(provider);

        // AndroidTools gets the same provider instances that were registered, so Made's refresh
        // reaches the registered emulator provider.
        var tools = new AndroidTools(context, sdk, providers);
        context.Commands.Register(new CommandDefinition("android.newEmulator", "New _Android Emulator…", tools.NewEmulatorAsync)
        {
            Menu = "Targets",
            Group = "android",
            Order = 300,
            Icon = "device",
        });
        context.Commands.Register(new CommandDefinition("android.installPackages", "_Install Android SDK Packages", tools.InstallPackagesAsync)
        {
            Menu = "Tools/Android",
            Order = 0,
        });
        context.Commands.Register(new CommandDefinition("android.runApk", "_Run .apk on Android Device…", tools.RunApkAsync)
        {
            Menu = "Tools/Android",
            Order = 10,
        });
    }
}
