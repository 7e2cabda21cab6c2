using Avalonia;
using Avalonia.Controls;
using TordaTia.Studio.Services;
using TordaTia.Sdk;
using TheArtOfDev.HtmlRenderer.Avalonia;

namespace TordaTia.Studio.Views;

/// <summary>
/// Renders a markdown document — rendered, not a split view of source and preview — as
/// the HTML page the app's DocumentPreview builds for it, in the current light or dark theme.
/// </summary>
internal sealed class MarkdownView : IMarkdownView
{
    private readonly HtmlLabel _label;
    private string _markdown;

    public MarkdownView()
    {
        _label = new HtmlLabel
        {
            AutoSizeHeightOnly = true,
            IsContextMenuEnabled = false,
            IsSelectionEnabled = true,
            // Transparent so the app's own background shows through either theme variant.
            Background = null
        };
        _markdown = "";

        // Every link is handled here: web and mail links open in the system's launcher,
        // anything else is ignored.
        _label.LinkClicked += async (_, e) =>
        {
            // The event is always handled, so the renderer never follows a link itself.
            e.Event.Handled = true;
            // Relative links fail the absolute parse and do nothing.
            if (Uri.TryCreate(e.Event.Link, UriKind.Absolute, out var uri) &&
                uri.Scheme is "http" or "https" or "mailto")
            {
                // There is no launcher while the label is outside a visual tree.
                var launcher = TopLevel.GetTopLevel(_label)?.Launcher;
                if (launcher is not null) await launcher.LaunchUriAsync(uri);
            }
        };

        // External stylesheets and images are never fetched.
        _label.StylesheetLoad += (_, e) => e.Event.SetStyleSheet = "/* not loaded */";
        // The image is marked handled without being supplied, so nothing is fetched.
        _label.ImageLoad += (_, e) => e.Event.Handled = true;

        // Drawn whenever the control is shown, and again on theme changes while it's shown.
        _label.AttachedToVisualTree += (_, _) =>
        {
            // Subscribing on attach and unsubscribing on detach keeps the application's event from
            // holding a detached view and redrawing it.
            if (Application.Current is { } app) app.ActualThemeVariantChanged += OnThemeChanged;
            Draw();
        };
        _label.DetachedFromVisualTree += (_, _) =>
        {
            if (Application.Current is { } app) app.ActualThemeVariantChanged -= OnThemeChanged;
        };
    }

    public Control Control => _label;

    public string Markdown
    {
        get => _markdown;
        set
        {
            // Setting the same text does not trigger a redraw.
            if (value == _markdown) return;
            _markdown = value;
            Draw();
        }
    }

    private void OnThemeChanged(object? sender, EventArgs e) => Draw();

    /// <summary>
    /// Only the Dark variant gives a dark page; Light and Default both give a light one.
    /// </summary>
    private void Draw() => _label.Text = DocumentPreview.ViewPage(
        _markdown,
        Application.Current?.ActualThemeVariant == Avalonia.Styling.ThemeVariant.Dark);
}
