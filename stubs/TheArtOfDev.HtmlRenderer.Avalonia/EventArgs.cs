// Stand-in for TheArtOfDev.HtmlRenderer's event arguments: a link clicked, an image or a stylesheet the page asks for.
using Avalonia.Media.Imaging;

namespace TheArtOfDev.HtmlRenderer.Core.Entities;

/// <summary>A link on the page was clicked; a handler that sets Handled follows it itself.</summary>
public sealed class HtmlLinkClickedEventArgs(string link) : EventArgs
{
    public string Link { get; } = link;
    public bool Handled { get; set; }
}

/// <summary>
/// The page shows an image. A handler that sets Handled supplies it through one call of Callback;
/// left unhandled, the label decodes inline <c>data:</c> images itself and leaves others out.
/// </summary>
public sealed class HtmlImageLoadEventArgs(string src, Action<Bitmap?> callback) : EventArgs
{
    public string Src { get; } = src;
    public bool Handled { get; set; }

    /// <summary>No image: the page leaves it out.</summary>
    public void Callback() => callback(null);

    public void Callback(Bitmap image) => callback(image);
}

/// <summary>The page links a stylesheet; a handler may give its text in SetStyleSheet.</summary>
public sealed class HtmlStylesheetLoadEventArgs(string src) : EventArgs
{
    public string Src { get; } = src;
    public string? SetStyleSheet { get; set; }
}
