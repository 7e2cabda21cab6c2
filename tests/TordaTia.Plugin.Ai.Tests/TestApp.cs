/*
 * Registers TestApp as the headless Avalonia application that the AvaloniaFact tests run under.
 */
using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(TordaTia.Plugin.Ai.Tests.TestApp))]

namespace TordaTia.Plugin.Ai.Tests;

public sealed class TestApp : Application
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<TestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
