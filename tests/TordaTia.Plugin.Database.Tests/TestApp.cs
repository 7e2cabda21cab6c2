/*
 * Registers a headless Avalonia application for the whole test assembly, so tests can create
 * Avalonia controls without a display.
 */
using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(TordaTia.Plugin.Database.Tests.TestApp))]

namespace TordaTia.Plugin.Database.Tests;

public sealed class TestApp : Application
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<TestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
