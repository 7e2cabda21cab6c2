/*
 * Runs a real /bin/sh command in TerminalView inside a headless window and polls the terminal
 * control's screen text and liveness to see its output and exit code. It also checks shell
 * detection and how the shell setting picks among the detected shells.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Iciclecreek.Terminal;
using TordaTia.Core;
using TordaTia.Studio.Services;
using TordaTia.Studio.Views;
using Xunit;

namespace TordaTia.Studio.Tests;

public sealed class TerminalTests
{
    [AvaloniaFact]
    public async Task CommandRunsInTheTerminalAndItsOutputIsShown()
    {
        var settings = new SettingsStore(Directory.CreateTempSubdirectory("studio-terminal").FullName);
        var view = new TerminalView(settings, () => null);
        // The view is shown in a sized window so the terminal has a screen to draw its text on.
        new Window { Content = view, Width = 800, Height = 400 }.Show();

        // The script prints TERM_PROGRAM as the terminal sets it for the child, then exits with
        // code 3, which the view's label is expected to report.
        view.RunCommand("Greeting", "/bin/sh", ["-c", "echo \"hello from $TERM_PROGRAM\"; exit 3"], Path.GetTempPath(), new Dictionary<string, string>());
        var terminal = view.GetLogicalDescendants().OfType<TerminalControl>().Single();
        // Polls up to 100 times at 50 ms, about 5 s, pumping the UI thread so output reaches the
        // screen.
        for (var i = 0; i < 100 && !terminal.ScreenText.Contains("hello"); i++)
        {
            await Task.Delay(50, TestContext.Current.CancellationToken);
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        }

        Assert.Contains("hello from MelvoDex", terminal.ScreenText);
        for (var i = 0; i < 100 && terminal.IsLive; i++) await Task.Delay(50, TestContext.Current.CancellationToken);
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Assert.False(terminal.IsLive);
        Assert.Contains(view.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == "Greeting (exited 3)");
    }

    [Fact]
    public void ShellsAreFoundAndTheSettingChoosesOne()
    {
        var shells = Shells.Detect();
        var sh = Assert.Single(shells, s => s.Name == "sh");
        Assert.True(File.Exists(sh.Path));

        // An empty setting picks the first shell detected.
        Assert.Equal(shells[0], Shells.Default(shells, ""));
        // A name matches after trimming and without regard to case.
        Assert.Equal(sh, Shells.Default(shells, " SH "));
        Assert.Equal(sh, Shells.Default(shells, sh.Path));
        // A path that isn't among the detected shells falls back to the first one.
        Assert.Equal(shells[0], Shells.Default(shells, "/no/such/shell"));
    }
}
