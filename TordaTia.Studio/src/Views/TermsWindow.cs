using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using TheArtOfDev.HtmlRenderer.Avalonia;
using TordaTia.Sdk;
using TordaTia.Core;
using TordaTia.Studio.Services;

namespace TordaTia.Studio.Views;

/// <summary>A small window showing the legal terms (the first-launch consent or the About page) as HTML, with links to
/// the terms and the privacy statement online. Returns whether they were accepted, for the dialog form.</summary>
internal static class TermsWindow
{
    /// <summary>Shows the terms as a dialog above <paramref name="owner"/>, or on their own as the main window when there
    /// is none. <paramref name="readOnly"/> is the About page's view: no consent, a Close button instead of Accept/Decline.</summary>
    public static async Task<bool> ShowAsync(Window? owner, LegalTerms terms, bool readOnly = false)
    {
        // Only Accept sets this, so every other way of closing returns false.
        var accepted = false;
        var window = new Window
        {
            Title = readOnly ? terms.Title : "Welcome to " + Product.Current.Name,
            Width = 720,
            Height = 680,
            MinWidth = 520,
            MinHeight = 480,
            WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            ShowInTaskbar = owner == null,
        };
        // Only the standalone window gets an icon; then it is the app's own window and shows in
        // the taskbar.
        if (owner == null) window.Icon = new WindowIcon(global::Avalonia.Platform.AssetLoader.Open(new Uri(Product.Current.Icon)));

        var html = new HtmlLabel { AutoSizeHeightOnly = true };
        html.IsContextMenuEnabled = false;
        html.IsSelectionEnabled = true;
        html.Text = Page(terms);
        // Marking the event handled stops the HTML control opening the link itself, so every link
        // goes through OpenAsync's scheme check. The launch is not awaited.
        html.LinkClicked += (_, e) => { e.Event.Handled = true; _ = OpenAsync(window, e.Event.Link); };

        var body = new Border
        {
            BorderThickness = new Thickness(1),
            BorderBrush = new global::Avalonia.Media.SolidColorBrush(global::Avalonia.Media.Color.FromArgb(64, 128, 128, 128)),
            CornerRadius = new global::Avalonia.CornerRadius(4),
            Child = new ScrollViewer { HorizontalScrollBarVisibility = global::Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled, Content = html },
        };

        var buttons = new StackPanel { Orientation = global::Avalonia.Layout.Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        Button focus;
        if (readOnly)
        {
            // As both default and cancel button, Close answers Enter and Escape alike.
            var close = new Button { Content = "Close", MinWidth = 80, IsDefault = true, IsCancel = true, HorizontalContentAlignment = HorizontalAlignment.Center };
            close.Click += (_, _) => window.Close();
            buttons.Children.Add(focus = close);
        }
        else
        {
            // The underscores make Alt+A and Alt+D access keys.
            var accept = new Button { Content = new global::Avalonia.Controls.Primitives.AccessText { Text = "_Accept" }, MinWidth = 100, IsDefault = true, HorizontalContentAlignment = HorizontalAlignment.Center };
            var decline = new Button { Content = new global::Avalonia.Controls.Primitives.AccessText { Text = "_Decline" }, MinWidth = 100, IsCancel = true, HorizontalContentAlignment = HorizontalAlignment.Center };
            accept.Click += (_, _) => { accepted = true; window.Close(); };
            // Declining, Escape or the window's X all leave the terms unaccepted.
            decline.Click += (_, _) => window.Close();
            buttons.Children.Add(focus = accept);
            buttons.Children.Add(decline);
        }

        var links = new StackPanel { Orientation = global::Avalonia.Layout.Orientation.Horizontal, Spacing = 16, Children = { Link(window, "Read them on ixsavia.dev", "https://www.ixsavia.dev/terms"), Link(window, "Privacy statement", "https://www.ixsavia.dev/privacy") } };
        var banner = new StackPanel { Spacing = 12, Margin = new Thickness(0, 0, 0, 12) };
        if (!readOnly) banner.Children.Add(ProductHeader.Create());
        if (!readOnly) banner.Children.Add(new TextBlock { Text = $"Before you start, please read the terms and conditions and the privacy statement for {Product.Current.Name}. Accept them to carry on; declining closes the app.", TextWrapping = global::Avalonia.Media.TextWrapping.Wrap });
        var footer = new StackPanel { Spacing = 12, Margin = new Thickness(0, 12, 0, 0), Children = { links, buttons } };
        var layout = new DockPanel { Margin = new Thickness(24, 20), LastChildFill = true };
        DockPanel.SetDock(banner, global::Avalonia.Controls.Dock.Top);
        DockPanel.SetDock(footer, global::Avalonia.Controls.Dock.Bottom);
        layout.Children.Add(banner);
        layout.Children.Add(footer);
        layout.Children.Add(body);
        window.Content = layout;

        Dialogs.FocusWhenShown(window, focus);
        if (owner != null) await window.ShowDialog(owner);
        else
        {
            // With no owner there is no ShowDialog to await, so this waits for the Closed event
            // instead. TrySetResult tolerates Closed being raised more than once.
            var closed = new TaskCompletionSource();
            window.Closed += (_, _) => closed.TrySetResult();
            window.Show();
            await closed.Task;
        }
        return accepted;
    }

    /// <summary>The document as HTML under its title: an H1 in the bundled file becomes an H2 (the title above is the page's only H1; the file
    /// names no title of its own), and any placeholder notice at the top stays.</summary>
    internal static string Page(LegalTerms terms)
    {
        // The theme is read once, when the page is built; the page does not follow later theme
        // changes.
        var dark = Avalonia.Application.Current?.ActualThemeVariant == Avalonia.Styling.ThemeVariant.Dark;
        // Only the generated title starts at position 0, with no newline before it, so it stays an
        // H1. The "\n" put before the Markdown lets its opening "# " line become "## ".
        var source = $"# {terms.Title}\n\nUpdated {terms.Updated} · version {terms.Version}\n\n" + (terms.Placeholder ? "> **Placeholder.** This isn't the final legal text: it will be replaced before the first release.\n\n" : "") + "\n" + terms.Markdown;
        return DocumentPreview.Page(PreviewKind.Markdown, source.Replace("\n# ", "\n## "), dark);
    }

    /// <summary>A link out to the site.</summary>
    private static Control Link(Window window, string text, string address)
    {
        var button = new global::Avalonia.Controls.HyperlinkButton { Content = text, Padding = new global::Avalonia.Thickness() };
        button.Click += (_, _) => _ = OpenAsync(window, address);
        return button;
    }

    /// <summary>Hands a link to the system; only web and mail links are ever opened.</summary>
    private static async Task OpenAsync(Window window, string link)
    {
        // Relative links and any other scheme are dropped without notice.
        if (Uri.TryCreate(link, UriKind.Absolute, out var uri) && uri.Scheme is "https" or "http" or "mailto")
            await window.Launcher.LaunchUriAsync(uri);
    }
}
