using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using TordaTia.Core;
using TordaTia.Core.Registration;

namespace TordaTia.Studio.Services.Licensing;

/// <summary>Runs the license checks at launch and once a day, and the license dialogs.</summary>
internal sealed partial class LicenseFlow
{
    private readonly Ide _ide;
    private readonly LicenseService _license;
    private DispatcherTimer? _timer;
    /// <summary>
    /// Guards ExpiredAsync, since Apply can run again on a Changed event while the expiry screen is
    /// still open.
    /// </summary>
    private bool _expiring;

    public LicenseFlow(Ide ide, LicenseService license)
    {
        _ide = ide;
        _license = license;
    }

    public LicenseService License => _license;

    public static readonly TimeSpan CheckInInterval = TimeSpan.FromDays(1);

    // How long a launch waits for the check-in to answer before the app opens without it. A
    // registration-only product never waits at all.
    private static readonly TimeSpan StartupCheckIn = TimeSpan.FromSeconds(10);

    /// <summary>True when the launch may go ahead; false once an expiry screen has run its course. Must run
    /// before the first window exists.</summary>
    /// <remarks>
    /// Only an enforced subscription product checks here. When its trial has run out, the launch waits
    /// for one check-in, then shows the expiry screen if it's still expired.
    /// </remarks>
    public static async Task<bool> StartupCheckAsync(LicenseService license)
    {
        // Any other product, or a build that doesn't enforce, launches with no check at all.
        if (license.Enforced && license.IsStudio)
        {
            license.StartTrial();
            if (license.IsExpired)
            {
                using CancellationTokenSource timeout = new(StartupCheckIn);
                try
                {
                    await license.CheckInAsync(timeout.Token);
                }
                catch (OperationCanceledException)
                {
                    // Timed out: go on with what's known.
                }

                // Read again, because a check-in that answered in time may have ended the expiry.
                if (license.IsExpired)
                {
                    // There's no main window yet, so the screen has no owner. The launch goes on
                    // only if the screen reports a good license.
                    return await Views.ExpiredWindow.ShowAsync(null, license);
                }

                return true;
            }
        }

        return true;
    }

    public async Task StartAsync()
    {
        if (!_license.Enforced || !_license.IsStudio)
        {
            return;
        }

        _license.StartTrial();
        // Post runs Apply on the UI thread, whichever thread raises Changed.
        _license.Changed += () => Dispatcher.UIThread.Post(Apply);
        // Run once now, so the status bar is right before the first check-in answers.
        Apply();

        // The first check-in is awaited before the timer starts, so the timer's first tick comes
        // one interval after it.
        await _license.CheckInAsync(CancellationToken.None);
        _timer = new DispatcherTimer { Interval = CheckInInterval };
        _timer.Tick += async (_, _) =>
        {
            await _license.CheckInAsync(CancellationToken.None);
            _license.Refresh();
        };
        _timer.Start();
        await StartupPromptAsync();
    }

    private void Apply()
    {
        // Read once, so the text, tooltip and expiry handling all come from the same decision.
        LicenseDecision decision = _license.Decision;

        // Only the trial has something to show.
        string? text = decision.State switch
        {
            LicenseState.Trial => "Trial: " + Days(decision.TrialDaysLeft) + " left",
            _ => null,
        };

        string? tooltip = decision.State switch
        {
            LicenseState.Trial => "MelvoDex is free for 30 days, then by subscription. " +
                                  "Click to subscribe.",
            _ => null,
        };

        _ide.SetStatusItem("license", text, tooltip, "help.subscription");
        if (decision.State == LicenseState.Expired)
        {
            // Not awaited. Repeat calls while the screen is open return at once because of
            // _expiring.
            _ = ExpiredAsync();
        }
    }

    /// <summary>Shows the expiry screen until the license is good again or the app shuts down.</summary>
    /// <remarks>
    /// When <see cref="Views.ExpiredWindow"/> reports a good check this returns; otherwise the app quits.
    /// </remarks>
    private async Task ExpiredAsync()
    {
        if (_expiring)
        {
            return;
        }

        _expiring = true;
        try
        {
            // If QuitAsync returns with the app not shutting down, the screen is shown again.
            while (_license.IsExpired && !_ide.IsShuttingDown)
            {
                if (await Views.ExpiredWindow.ShowAsync(_ide.MainWindow, _license))
                {
                    return;
                }

                await _ide.QuitAsync();
            }
        }
        finally
        {
            // Cleared, so a later expiry can open the screen again.
            _expiring = false;
        }
    }

    public async Task ShowAsync()
    {
        if (!_license.Enforced)
        {
            // Not "always OK" — "never asked": this build can't enforce it and doesn't pretend to.
            await _ide.ShowMessageAsync(Title,
                "This build of the app doesn't check registrations or subscriptions, so everything in it works.");
            return;
        }

        LicenseDecision decision = _license.Decision;
        switch (decision.State)
        {
            case LicenseState.Registered:
                await _ide.ShowMessageAsync(Title,
                    $"{Product.Current.Name} is registered to {_license.Email}. It's free, and works offline.");
                break;

            case LicenseState.Unregistered:
                await RegisterCommandAsync();
                break;

            case LicenseState.Active:
                // With no paid-through date, the sentence is left out; the date is in the current
                // culture's short form.
                string paidThrough = _license.Status?.PaidThrough is { } paid
                    ? $" It's paid until {paid.LocalDateTime:d}."
                    : "";
                await _ide.ShowMessageAsync(Title,
                    $"Your MelvoDex subscription ({_license.Email}) is active.{paidThrough} " +
                    "Manage or cancel it from the links in Paddle's emails.");
                break;

            case LicenseState.Trial:
                string subscribe = await _ide.ShowMessageAsync(Title,
                    $"You're on the free trial: {Days(decision.TrialDaysLeft)} left. " +
                    $"After it, MelvoDex needs a subscription.",
                    "_Subscribe…",
                    "_Close");
                // The answer comes back without the leading underscore that marks the access key.
                if (subscribe == "Subscribe…")
                {
                    await SubscribeAsync();
                }

                break;

            case LicenseState.Expired:
                // Returns at once if the expiry screen is already open.
                await ExpiredAsync();
                break;
        }
    }

    /// <summary>"Subscription" for a paid product, "Registration" for a free one.</summary>
    private static string Title => ProductIds.IsFree(Product.Current.Id) ? "Registration" : "Subscription";

    /// <summary>Runs the Register window, or says why there's nothing to register.</summary>
    public async Task RegisterCommandAsync()
    {
        if (!_license.Enforced)
        {
            await _ide.ShowMessageAsync("Register",
                "This build of the app doesn't check registrations or subscriptions, so everything in it works.");
            return;
        }

        if (_license.IsRegistered)
        {
            await _ide.ShowMessageAsync("Register",
                $"{Product.Current.Name} is registered to {_license.Email}. Help › Delete Registration… deletes it.");
            return;
        }

        // Registration is optional; say so before anyone walks through email and code.
        string extra = _license.IsStudio ? " Registering keeps your trial's start across computers, and subscribing needs it." : "";
        await RegisterAsync($"Registering is optional: {Product.Current.Name} works the same without it.{extra} " +
                            "Enter your email address and we'll email you a code to confirm it's yours.");
        // Registering may have changed which commands can run.
        _ide.Commands.InvalidateCanExecute();
    }

    /// <summary>Deletes the registration after asking (<see cref="LicenseService.DeleteRegistrationAsync"/>).
    /// A <see cref="RegistrationException"/> is shown to the user.</summary>
    public async Task DeleteRegistrationAsync()
    {
        if (!_license.IsRegistered)
        {
            await _ide.ShowMessageAsync("Delete Registration",
                $"{Product.Current.Name} isn't registered on this computer, so there's nothing to delete.");
            return;
        }

        // IsRegistered was checked above, so Email is taken as set.
        string email = _license.Email!;
        string answer = await _ide.ShowMessageAsync("Delete Registration",
            $"Delete the registration for {email}? It's deleted at ixsavia.dev for every Ixsavia product, on every " +
            "computer, and can't be undone. You can register again later.",
            "_Delete Registration",
            "_Cancel");
        // Any answer but the delete button leaves the registration alone.
        if (answer != "Delete Registration")
        {
            return;
        }

        try
        {
            await _license.DeleteRegistrationAsync(CancellationToken.None);
        }
        catch (RegistrationException ex)
        {
            await _ide.ShowMessageAsync("Delete Registration", ex.Message);
            // Nothing changed, so command states are left as they are.
            return;
        }

        _ide.Commands.InvalidateCanExecute();
        await _ide.ShowMessageAsync("Delete Registration",
            $"The registration for {email} has been deleted.");
    }

    /// <summary>Runs the Register window with <paramref name="reason"/> as its text.</summary>
    private async Task<bool> RegisterAsync(string reason)
    {
        return await Views.RegistrationWindow.ShowAsync(_ide.MainWindow, _license, reason, "Not now");
    }

    /// <summary>Asks for a subscription.</summary>
    public Task SubscribeAsync()
    {
        return Subscribing.SubscribeAsync(_ide.MainWindow, _license);
    }

    /// <summary>
    /// 1 gives "1 day"; 0 gives "0 days".
    /// </summary>
    private static string Days(int days) => days == 1 ? "1 day" : $"{days} days";
}
