/*
 * Configures the headless Avalonia application that this assembly's AvaloniaFact tests run on,
 * without a real window system.
 */
using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(TordaTia.Plugin.Cache.Tests.TestApp))]

namespace TordaTia.Plugin.Cache.Tests;

public sealed class TestApp : Application
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<TestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
