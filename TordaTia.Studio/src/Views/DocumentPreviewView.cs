using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Svg.Skia;
using Avalonia.Threading;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Xml;
using TordaTia.Studio.Services;
using TheArtOfDev.HtmlRenderer.Avalonia;
using TheArtOfDev.HtmlRenderer.Core.Entities;
using Svg;
using Svg.Skia;
using SkiaSharp;

namespace TordaTia.Studio.Views;

/// <summary>
/// A live picture of one open document: the Markdown, HTML or SVG it holds right now. The document itself,
/// not a file the editor last saved, is what gets drawn, so a blockquote that hasn't been written down yet
/// is already one.
/// </summary>
internal sealed class DocumentPreviewView : Border
{
    /// <summary>
    /// How long to wait after the last keystroke. Everything behind it costs something, an SVG is laid out
    /// and rasterised and a document is converted to HTML, and a keystroke is too late a moment to pay for it.
    /// </summary>
    private static readonly TimeSpan RefreshDelay = TimeSpan.FromMilliseconds(300);

    private readonly EditorDocument _document;
    private readonly PreviewKind _kind;
    /// <summary>Asks the shell to open a file, for a link out of the document.</summary>
    private readonly Func<string, Task> _openFile;
    private readonly DispatcherTimer _refresh;

    /// <summary>The page or the picture, depending on the kind. The scroller stays pointed at the page.</summary>
    private readonly ScrollViewer _scroller;
    private readonly HtmlLabel? _page;
    private readonly Avalonia.Svg.Skia.Svg? _picture;
    private readonly TextBlock _problem;

    static DocumentPreviewView()
    {
        // A picture may point at another picture or a stylesheet; only local ones are followed.
        SvgDocument.ResolveExternalImages = ExternalType.Local;
        // These are static, so they hold for every SVG loaded anywhere in the process; the static
        // constructor sets them once, before the first preview is built.
        SvgDocument.ResolveExternalElements = ExternalType.Local;
    }

    public DocumentPreviewView(EditorDocument document, PreviewKind kind, Func<string, Task> openFile)
    {
        _document = document;
        _kind = kind;
        _openFile = openFile;

        _refresh = new DispatcherTimer { Interval = RefreshDelay };
        _refresh.Tick += (_, _) =>
        {
            // Stopped at once, so one burst of typing gives one refresh, not one every 300 ms.
            _refresh.Stop();
            Refresh();
        };

        // With horizontal scrolling disabled the page gets the pane's width and wraps to it.
        _scroller = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        _problem = new TextBlock { Margin = new Thickness(16), TextWrapping = TextWrapping.Wrap, IsVisible = false };

        var content = new Panel();
        if (kind == PreviewKind.Svg)
        {
            // The folder it was written in (for a linked image, a stylesheet or a link back to the shell), which
            // need not be the folder Studio is running from.
            _picture = new Avalonia.Svg.Skia.Svg(new Uri((Path.GetDirectoryName(document.FilePath) ?? "") + Path.DirectorySeparatorChar, UriKind.Absolute))
            {
                // Shrinks a large picture to fit but never enlarges a small one.
                Stretch = Avalonia.Media.Stretch.Uniform,
                StretchDirection = StretchDirection.DownOnly,
                Margin = new Thickness(16),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            content.Children.Add(_picture);
        }
        else
        {
            _page = new HtmlLabel { AutoSizeHeightOnly = true };
            _page.IsContextMenuEnabled = false;
            _page.IsSelectionEnabled = true;
            // Marked handled, so the renderer does nothing with the link itself.
            _page.LinkClicked += (_, e) => { e.Event.Handled = true; _ = FollowAsync(e.Event.Link); };
            _page.ImageLoad += (_, e) => LoadImage(e.Event);
            _page.StylesheetLoad += (_, e) =>
            {
                // A stylesheet the page links to is read from beside the document; anything else is left out.
                e.Event.SetStyleSheet = DocumentPreview.LocalPath(e.Event.Src, BaseDirectory) is { } stylesheet && File.Exists(stylesheet)
                    ? ReadOrEmpty(stylesheet) + "\n/* */"
                    : "/* not loaded */";
            };
            _scroller.Content = _page;
            content.Children.Add(_scroller);
        }

        // Added last, so the message draws over the page or picture in the Panel.
        content.Children.Add(_problem);
        Child = content;
    }

    /// <summary>The document this preview draws.</summary>
    public EditorDocument Document => _document;

    /// <summary>Where a relative image or stylesheet resolves from: the folder the document was opened in.</summary>
    private string BaseDirectory => Path.GetDirectoryName(_document.FilePath) ?? Environment.CurrentDirectory;

    /// <summary>Whether the editor around this preview is in its dark theme, which the page should match.</summary>
    private static bool Dark => Avalonia.Application.Current?.ActualThemeVariant == ThemeVariant.Dark;

    // ------------------------------------------------------------------ attaching

    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);

        _document.Editor.Document.TextChanged += OnTextChanged;
        if (Avalonia.Application.Current is { } app)
            app.ActualThemeVariantChanged += OnThemeChanged;

        // Redrawn on every attach, which also takes in edits made while detached.
        Refresh();
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);

        // A pending tick would otherwise draw into a preview that is no longer shown.
        _refresh.Stop();
        // Paired with the subscriptions in OnAttachedToVisualTree, so a detached preview holds no
        // handlers on the document or the application.
        _document.Editor.Document.TextChanged -= OnTextChanged;
        if (Avalonia.Application.Current is { } app)
            app.ActualThemeVariantChanged -= OnThemeChanged;
    }

    // ------------------------------------------------------------------ drawing

    private void OnTextChanged(object? sender, EventArgs e)
    {
        // Restarting the countdown on every change means the refresh lands 300 ms after the last
        // keystroke, not the first.
        _refresh.Stop();
        _refresh.Start();
    }

    private void OnThemeChanged(object? sender, EventArgs e) => Refresh();

    /// <summary>Draws the document as it stands.</summary>
    private void Refresh()
    {
        var text = _document.Editor.Document.Text;
        // A picture keeps its own background, and transparency is the usual one rather than a mistake.
        Background = _kind == PreviewKind.Html ? Brushes.White : null;

        try
        {
            if (_picture is not null)
            {
                _picture.SvgSource = SvgSource.LoadFromSvg(text);
                ShowProblem(null);
            }
            else if (_page is not null)
            {
                // Re-rendering the page goes back to its top, which isn't what someone reading it expects of
                // a build that lands every few hundred milliseconds while they type.
                var offset = _scroller.Offset;
                _page.Text = DocumentPreview.Page(_kind, text, Dark);
                Dispatcher.UIThread.Post(() => _scroller.Offset = offset, DispatcherPriority.Loaded);
                ShowProblem(null);
            }
        }
        catch (Exception ex) when (ex is XmlException or InvalidOperationException or ArgumentException or FormatException)
        {
            // Half-written markup is the state being watched, not a fault: say what's wrong and keep going.
            ShowProblem($"This {(_kind == PreviewKind.Svg ? "SVG" : "page")} can't be shown: {ex.Message}");
        }
    }

    private void ShowProblem(string? message)
    {
        _problem.Text = message ?? "";
        _problem.IsVisible = message is not null;
        if (_picture is not null) _picture.IsVisible = message is null;
    }

    // ------------------------------------------------------------------ links

    /// <summary>A link out of the document: another page or image is opened in the editor, a web page in the browser.</summary>
    private async Task FollowAsync(string link)
    {
        // "#intro" looks up the element with id "intro"; an id that isn't there leaves the scroll
        // position alone.
        if (link.StartsWith('#'))
        {
            // On the page itself rather than across it, which is what a link to a heading means.
            if (_page?.GetElementRectangle(link[1..]) is { } at)
                _scroller.Offset = new Vector(0, at.Y);
            return;
        }

        // Checked before the web schemes, so a local link never reaches the browser, and a missing
        // file does nothing.
        if (DocumentPreview.LocalPath(link, BaseDirectory) is { } file)
        {
            if (File.Exists(file))
                await _openFile(file);
            return;
        }

        // Only http, https and mailto are handed out; other schemes, or a preview with no
        // TopLevel, are ignored.
        if (Uri.TryCreate(link, UriKind.Absolute, out var uri) &&
            uri.Scheme is "http" or "https" or "mailto" &&
            TopLevel.GetTopLevel(this)?.Launcher is { } launcher)
        {
            await launcher.LaunchUriAsync(uri);
        }
    }

    // ------------------------------------------------------------------ pictures

    private void LoadImage(HtmlImageLoadEventArgs image)
    {
        // Left unhandled, so the renderer decodes inline data itself.
        if (image.Src.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            return;

        // From here every path calls Callback exactly once, with nothing when there is no image.
        image.Handled = true;

        var file = DocumentPreview.LocalPath(image.Src, BaseDirectory);
        if (file is null || !File.Exists(file))
        {
            // Nothing to show: the page leaves the image out.
            image.Callback();
            return;
        }

        try
        {
            image.Callback(file.EndsWith(".svg", StringComparison.OrdinalIgnoreCase)
                ? SvgBitmap(file)
                : new Bitmap(file));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException or XmlException)
        {
            image.Callback();
        }
    }

    /// <summary>A vector picture on the page, drawn to a bitmap at its own size.</summary>
    private static Bitmap SvgBitmap(string path)
    {
        using var svg = new SKSvg();
        // A null result becomes an exception that LoadImage catches, so the image is left out.
        var picture = svg.Load(path) ?? throw new InvalidOperationException("The SVG has nothing to draw.");

        // No side past 4096 pixels, and never none at all.
        var bounds = picture.CullRect;
        // Largest side capped at 4096: an 8192×2048 picture gets scale 0.5 and becomes 4096×1024,
        // while a 100×50 one stays at 1 and is never enlarged. The inner Max(1f, …) keeps an empty
        // picture from dividing by zero.
        var scale = Math.Min(1f, 4096f / Math.Max(1f, Math.Max(bounds.Width, bounds.Height)));

        var width = Math.Max(1, (int)Math.Ceiling(bounds.Width * scale));
        var height = Math.Max(1, (int)Math.Ceiling(bounds.Height * scale));

        using var bitmap = new SKBitmap(width, height);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.Transparent);
            // Scale first, then translate, so the shift is in picture units: a CullRect starting
            // at Left 10 moves left by 10 before scaling, putting its corner at the bitmap's
            // origin.
            canvas.Scale(scale);
            canvas.Translate(-bounds.Left, -bounds.Top);
            canvas.DrawPicture(picture);
        }

        // The PNG keeps the transparent background, and the encoded copy is what outlives the
        // SKBitmap that is disposed on return.
        using var encoded = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        using var stream = new MemoryStream(encoded.ToArray());
        return new Bitmap(stream);
    }

    /// <summary>The file's text, or nothing when it can't be read.</summary>
    private static string ReadOrEmpty(string path)
    {
        try
        {
            return File.ReadAllText(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Leaves the loaded sheet as just its trailing comment.
            return "";
        }
    }
}
