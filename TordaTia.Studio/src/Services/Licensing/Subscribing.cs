using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using TordaTia.Core.Registration;
using TordaTia.Studio.Views;

namespace TordaTia.Studio.Services.Licensing;

// Buying a subscription. Opens the checkout in the browser, then waits for it — polling the
// check-in endpoint — and tells whether THIS installation ended up subscribed.
internal static class Subscribing
{
    public static readonly TimeSpan PurchaseWait = TimeSpan.FromMinutes(15);
    private const string Title = "Subscription";    // same caption for every step
    private static readonly TimeSpan PurchaseCheck = TimeSpan.FromSeconds(15);

    // True when the purchase landed (or already had), with the state already applied to the
    // license service; false when they cancelled the wait or the checkout itself failed —
    // either way the caller should just go back to what it was doing.
    public static async Task<bool> SubscribeAsync(Window owner, LicenseService license)
    {
        // An unregistered user must finish registration first. Cancelling it, or failing it, ends
        // the purchase with false.
        if (!license.IsRegistered && !await RegistrationWindow.ShowAsync(owner, license,
                "To subscribe, register your email address; we'll email you a code to confirm it's yours.", "Cancel"))
            return false;
        // A repeat buy never requests a checkout link.
        if (license.Decision.State is LicenseState.Active)    // already subscribed (a repeat buy)
        {
            await Dialogs.ShowMessageAsync(owner, Title, "Your subscription (" + license.Email + ") is already active. Thank you!");
            return true;
        }
        string url;
        try
        {
            // The server looks the account up by its email + device token and sends back a
            // checkout link.
            url = await license.CheckoutAsync(CancellationToken.None);
        }
        catch (RegistrationException e)
        {
            await Dialogs.ShowMessageAsync(owner, Title, e.Message);
            return false;
        }
        // A link that doesn't parse or isn't https is not opened, but the wait below still runs.
        if (Uri.TryCreate(url, UriKind.Absolute, out Uri? link) && link.Scheme == Uri.UriSchemeHttps)
            await owner.Launcher.LaunchUriAsync(link);   // only ever an https link
        if (!await WaitForPurchaseAsync(owner, license))
            return false;
        await Dialogs.ShowMessageAsync(owner, Title, "Thank you! Your MelvoDex subscription is active.");
        return true;
    }

    // Polls the check-in until it reports an active subscription (true), or gives up (false):
    // PurchaseWait elapsed, the window's Cancel button, or its close button. A check-in that
    // fails (offline at that moment, say) is simply tried again at the next poll, and the one
    // that lands applies the subscription to this license service (CheckInAsync).
    private static async Task<bool> WaitForPurchaseAsync(Window owner, LicenseService license)
    {
        bool subscribed = false;
        Button cancel = new() { Content = "Cancel", MinWidth = 80, IsCancel = true, HorizontalAlignment = HorizontalAlignment.Right };
        StackPanel content = new()
        {
            Margin = new(24, 20), Spacing = 16, MaxWidth = 440,
            Children =
            {
                new TextBlock { Text = "Complete your purchase in the browser. This window closes by itself once it's done.", TextWrapping = TextWrapping.Wrap },
                new ProgressBar { IsIndeterminate = true },
                cancel
            }
        };
        Window window = new()
        {
            Title = "Subscribe to MelvoDex", SizeToContent = SizeToContent.WidthAndHeight,
            CanResize = false, ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = content
        };
        cancel.Click += (_, _) => window.Close();

        using CancellationTokenSource stop = new(PurchaseWait);
        // The token fires when the window closes or after PurchaseWait. With 15-second polls over
        // 15 minutes, that is at most about 60 check-ins.
        window.Closed += (_, _) => stop.Cancel();
        window.Opened += async (_, _) =>
        {
            try
            {
                while (!stop.IsCancellationRequested)
                {
                    // The delay comes first, so the first check-in happens 15 seconds after the
                    // window opens.
                    await Task.Delay(PurchaseCheck, stop.Token);
                    // CheckInAsync returns true for any signed answer, so the state must also be
                    // Active. A lapsed or trial answer keeps polling.
                    if (await license.CheckInAsync(stop.Token) && license.Decision.State is LicenseState.Active)
                    {
                        subscribed = true;
                        // Closing raises Closed, which cancels the token and ends the loop.
                        window.Close();
                    }
                }
            }
            catch (OperationCanceledException) { }      // Cancel / close button / PurchaseWait elapsed
            // Reached when PurchaseWait elapsed with the window still open, so it is closed here
            // to release ShowDialog.
            if (!subscribed) window.Close();            // the wait gave up without a purchase
        };

        await window.ShowDialog(owner);
        return subscribed;
    }
}
