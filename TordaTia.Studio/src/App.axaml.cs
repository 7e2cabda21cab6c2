using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using TordaTia.Core;
using TordaTia.Sdk;
using TordaTia.Studio.Services;
using TordaTia.Studio.Services.Licensing;
using TordaTia.Studio.Views;

namespace TordaTia.Studio;

/// <summary>
/// Bootstraps the application, the shell window, and the IDE layer on top of it.
/// </summary>
public class App : Avalonia.Application
{
    private Ide? _ide;

    /// <summary>
    /// Crash reports for the running session.
    /// </summary>
    internal static CrashReporter Crashes { get; private set; } = null!;

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
        Name = Product.Current.Name;
        // The macOS app menu; the IDE's commands are looked up only once the IDE exists.
        MacAppMenu.Install(this, () => _ide?.Commands);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Settings first: everything below uses their data directory.
            SettingsStore settings = new();
            settings.Load();

            // The log before anything else, so the restore below has somewhere to write.
            Log.Initialize(settings.DataDirectory);

            IReadOnlyList<string> grants = FileBookmarks.Restore(settings.DataDirectory);
            if (grants.Count > 0)
            {
                Log.Write($"The sandbox's bookmarks gave access to {grants.Count} file(s) and folder(s) again.");
            }

            Crashes = new CrashReporter(System.IO.Path.Combine(settings.DataDirectory, "logs"), Environment.ProcessId);

            // After the sinks exist and before the first line that could throw —
            // a handler registered any later can be where the crash happens.
            Crashes.Install();

            // Last run's crash first, before any lines are added to its log.
            UncleanExit uncleanExit = Crashes.BeginSession();

            RequestedThemeVariant = ShellCommands.Variant(settings.Current.Theme);

            DockHost.ShowToolIcons(this);
            DockMenuIcons.Attach(this);

            ToolTabOverflow.Watch();

            // The window is never shown before the licence and terms checks end.
            LicenseService license = LicenseService.FromBuild(
                settings.Current.Registration,
                settings.Save);

            // An expired licence blocks the direct start only when the build enforces it.
            if (!TermsNeeded(settings) && !(license.Enforced && license.IsExpired))
            {
                // The desktop lifetime shows its MainWindow itself once it starts, so on this path
                // the window is only assigned, never shown here.
                StartIde(desktop, settings, uncleanExit, show: false);
            }
            else
            {
                // Runs on past this method's return, so the lifetime starts with no main window
                // and only the check dialogs open.
                _ = CheckThenStartAsync(desktop, settings, license, uncleanExit);
            }
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// The startup sequence: the legal terms, the licence, then the IDE —
    /// each failing to a dialog shown before the IDE window ever appears.
    /// </summary>
    private async Task CheckThenStartAsync(
        IClassicDesktopStyleApplicationLifetime desktop,
        SettingsStore settings,
        LicenseService license, UncleanExit uncleanExit)
    {
        // Until the IDE's own window is showing, the checks' own windows are the
        // whole app — closing one must not end the application for it.
        desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        // macOS's ⌘Q and the Dock's Quit close whatever check windows are open.
        MacQuit.Install(() =>
        {
            // A copy, because each Close removes its window from desktop.Windows while the loop
            // runs.
            foreach (Window open in desktop.Windows.ToList())
            {
                open.Close();
            }
        }, () => false);

        if (TermsNeeded(settings))
        {
            bool agreed = await TermsWindow.ShowAsync(null, LegalTerms.Current);
            if (!agreed)
            {
                Quit(desktop);
                return;
            }

            // Saved straight away, so a quit in the licence step below does not lose the
            // acceptance.
            settings.Current.Terms = new TermsAcceptance
            {
                Version = LegalTerms.Current.Version,
                Accepted = DateTimeOffset.Now,
            };
            settings.Save();
        }

        if (!await LicenseFlow.StartupCheckAsync(license))
        {
            Quit(desktop);
            return;
        }

        // From here on, closing the main window ends the application.
        desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
        // By now the lifetime has already started and will not show a MainWindow set this late, so
        // it has to be shown here.
        StartIde(desktop, settings, uncleanExit, show: true);
    }

    private static bool TermsNeeded(SettingsStore settings) =>
        !LegalTerms.Current.IsAcceptedBy(settings.Current.Terms);

    private static void Quit(IClassicDesktopStyleApplicationLifetime desktop)
    {
        // A clean finish, not a crash.
        Crashes?.EndSession();
        // A check's window can be the application's whole self at the moment ⌘Q
        // or the Dock's Quit lands — say so, or that request would wait on an
        // answer this shutdown never sends.
        TordaTia.Studio.Services.MacQuit.Answer(true);
        // Needed, since with OnExplicitShutdown closing the last window does not end the
        // application.
        desktop.Shutdown();
    }

    private void StartIde(IClassicDesktopStyleApplicationLifetime desktop, SettingsStore settings,
        UncleanExit uncleanExit, bool show)
    {
        MainWindow window = new();
        desktop.MainWindow = window;

        Ide ide = new(window, settings, Crashes);
        _ide = ide;

        // The last floor, registered before ide.Start so that anything the
        // start itself sets off is caught as well.
        Avalonia.Threading.Dispatcher.UIThread.UnhandledException += (_, e) =>
        {
            ide.ReportError(e.Exception);
            // Marked handled so the error is reported and the application keeps running rather
            // than ending.
            e.Handled = true;
        };

        // Args can be null, so the IDE always gets an empty list instead.
        ide.Start(desktop.Args ?? Array.Empty<string>(), uncleanExit);
        if (show)
        {
            window.Show();
        }
    }
}
