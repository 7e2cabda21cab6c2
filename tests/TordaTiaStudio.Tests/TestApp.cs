using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(TordaTia.Studio.Tests.TestApp))]

namespace TordaTia.Studio.Tests;

/// <summary>The application the UI-thread tests run in: Avalonia's headless platform.</summary>
public sealed class TestApp : Application
{
    // The theme the studio runs with, so controls get their templates.
    public override void Initialize() => Styles.Add(new Avalonia.Themes.Fluent.FluentTheme());

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<TestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
