using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Platform;
using Avalonia.Media;
using TordaTia.Core;
using TordaTia.Core.Registration;
using TordaTia.Studio.Services.Licensing;

namespace TordaTia.Studio.Views;

/// <summary>
/// Shown at startup when the trial has ended or when there's no subscription.
/// The only ways out are to subscribe — which, when it succeeds, brings the
/// editor up in the same process — or to quit.
///
/// Because Studio's window is created only after this passes, at startup it
/// has no owner to center on; shown without one, it becomes Studio's first
/// window in the app's own lifetime, and the subscription return stands up
/// the editor behind it. When opened from a running editor (License ▸
/// Subscription) it is shown modally over that editor's window instead.
/// </summary>
internal static class ExpiredWindow
{
    /// <summary>true = Studio may start (subscribed); false = quit.</summary>
    public static async Task<bool> ShowAsync(Window? owner, LicenseService license)
    {
        // Becomes true only when subscribing succeeds. Quit or the title-bar close leaves it
        // false.
        var subscribed = false;
        // Without an owner this is the app's only window, so it centers on the screen and takes a
        // taskbar entry.
        var window = new Window
        {
            Title = Product.Current.Name,
            Width = 480,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            ShowInTaskbar = owner is null,
        };
        if (owner is null)
            window.Icon = new WindowIcon(AssetLoader.Open(new Uri(Product.Current.Icon)));

        var subscribe = new Button { Content = new AccessText { Text = "_Subscribe…" }, MinWidth = 100, IsDefault = true, HorizontalContentAlignment = HorizontalAlignment.Center };
        var quit = new Button { Content = new AccessText { Text = "_Quit" }, MinWidth = 100, IsCancel = true, HorizontalContentAlignment = HorizontalAlignment.Center };

        subscribe.Click += async (_, _) =>
        {
            // Both buttons stay disabled while subscribing, so a second attempt or a quit can't
            // start mid-flow.
            subscribe.IsEnabled = quit.IsEnabled = false;
            try
            {
                // This window owns the subscription flow, including at startup when no editor
                // exists.
                if (await Studio.Services.Licensing.Subscribing.SubscribeAsync(window, license))
                {
                    subscribed = true;
                    window.Close();
                }
            }
            finally
            {
                // Runs even when subscribing fails or throws, so the dialog stays usable.
                subscribe.IsEnabled = quit.IsEnabled = true;
            }
        };
        quit.Click += (_, _) => window.Close();

        window.Content = new StackPanel
        {
            Margin = new Thickness(24, 20),
            Spacing = 16,
            Children =
            {
                new TextBlock { Text = Explain(license.Decision.Reason), FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap },
                new TextBlock
                {
                    Text = $"Subscribe to keep using {Product.Current.Name}. Without a subscription it quits.",
                    TextWrapping = TextWrapping.Wrap
                },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Children = { subscribe, quit }
                }
            }
        };

        // The first window in the app's lifetime: showing modally would need
        // an owner that doesn't exist yet. When subscribing finishes, Studio's
        // window opens in this process and the editor appears behind this one.
        Dialogs.FocusWhenShown(window, subscribe);
        if (owner is not null)
        {
            await window.ShowDialog(owner);
        }
        else
        {
            // Non-modal at startup, so the method waits here until the window closes. TrySetResult
            // tolerates Closed being raised more than once.
            var closed = new TaskCompletionSource();
            window.Closed += (_, _) => closed.TrySetResult();
            window.Show();
            await closed.Task;
        }
        return subscribed;
    }

    /// <summary>
    /// Any reason other than Lapsed is reported as an ended trial.
    /// </summary>
    private static string Explain(ExpiredReason reason) => reason switch
    {
        ExpiredReason.Lapsed => "Your MelvoDex subscription has ended.",
        _ => "Your free trial of MelvoDex has ended.",
    };
}
