// Stand-in for TheArtOfDev.HtmlRenderer.Avalonia's HtmlLabel: an HTML page drawn as plain blocks of text,
// with its headings, emphasis, code, lists, table rows, images and clickable links; stylesheets are
// asked for through StylesheetLoad but not applied; the text takes the colour of a <style> element's body rule, else black,
// and the page that rule's background colour, else none.
using System.Net;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using TheArtOfDev.HtmlRenderer.Core.Entities;

namespace TheArtOfDev.HtmlRenderer.Avalonia;

public partial class HtmlLabel : Border
{
    private static readonly FontFamily Mono = new("Cascadia Mono, Consolas, Menlo, DejaVu Sans Mono, monospace");
    private readonly StackPanel _blocks = new() { Margin = new Thickness(8) };
    private readonly Dictionary<string, Control> _ids = new(StringComparer.Ordinal);
    private string? _text;
    private IBrush _foreground = Brushes.Black;

    public HtmlLabel() => Child = _blocks;

    /// <summary>The page grows in height to its content, at the width it is given.</summary>
    public bool AutoSizeHeightOnly { get; set; }

    /// <summary>
    /// Only stored; this stub shows no context menu. HtmlRenderer's label offers one (for copying
    /// text and links, for instance) when this is true.
    /// </summary>
    public bool IsContextMenuEnabled { get; set; } = true;

    public bool IsSelectionEnabled { get; set; } = true;

    public event EventHandler<HtmlRendererRoutedEventArgs<HtmlLinkClickedEventArgs>>? LinkClicked;
    public event EventHandler<HtmlRendererRoutedEventArgs<HtmlImageLoadEventArgs>>? ImageLoad;
    public event EventHandler<HtmlRendererRoutedEventArgs<HtmlStylesheetLoadEventArgs>>? StylesheetLoad;

    /// <summary>The HTML shown.</summary>
    public string? Text
    {
        get => _text;
        set
        {
            _text = value;
            Render(value ?? "");
        }
    }

    /// <summary>Where the element with the id lies, relative to this control; null when there is none.</summary>
    public Rect? GetElementRectangle(string elementId) =>
        _ids.TryGetValue(elementId, out var element) && element.TranslatePoint(default, this) is { } at
            ? new Rect(at, element.Bounds.Size)
            : null;

    // ---------------------------------------------------------------- building

    /// <summary>A block being filled: its inlines, its look and the ids that point at it.</summary>
    private sealed class Block
    {
        public List<Inline> Inlines { get; } = [];
        public double Size { get; set; }
        public bool Bold { get; set; }
        public bool Pre { get; set; }
        public double Indent { get; set; }
        public List<string> Ids { get; } = [];
        public bool Empty => Inlines.Count == 0;
    }

    private void Render(string html)
    {
        _blocks.Children.Clear();
        _ids.Clear();
        // The text takes the colour of the page's body rule, else black, as an unstyled page is drawn.
        _foreground = BodyBrush(BodyColor(), html) ?? Brushes.Black;
        Background = BodyBrush(BodyBackground(), html);

        var block = new Block();
        int bold = 0, italic = 0, code = 0, pre = 0, skip = 0, quote = 0;
        string? link = null;
        var lists = new Stack<int>(); // -1 bulleted, else the next number
        var firstCell = true;

        void Flush(double size = 0, bool isBold = false)
        {
            if (!block.Empty || block.Ids.Count > 0) AddBlock(block);
            block = new Block { Size = size, Bold = isBold, Pre = pre > 0, Indent = 20 * (lists.Count + quote) };
        }

        foreach (Match token in Tokens().Matches(html))
        {
            if (token.Groups["comment"].Success) continue;
            if (token.Groups["name"].Success)
            {
                var name = token.Groups["name"].Value.ToLowerInvariant();
                var end = token.Groups["end"].Length > 0;
                var attributes = token.Groups["attributes"].Value;
                if (!end && Attribute(attributes, "id") is { } id) block.Ids.Add(id);
                switch (name)
                {
                    case "script" or "style" or "title":
                        skip += end ? -1 : 1;
                        break;
                    case "link" when !end && Attribute(attributes, "rel") is { } rel &&
                                     rel.Equals("stylesheet", StringComparison.OrdinalIgnoreCase):
                        StylesheetLoad?.Invoke(this, new(new HtmlStylesheetLoadEventArgs(Attribute(attributes, "href") ?? "")));
                        break;
                    case "b" or "strong": bold += end ? -1 : 1; break;
                    case "td" or "th":
                        if (!end && !firstCell) block.Inlines.Add(new Run("   |   "));
                        if (!end) firstCell = false;
                        if (name == "th") bold += end ? -1 : 1;
                        break;
                    case "i" or "em": italic += end ? -1 : 1; break;
                    case "code" or "kbd" or "samp": code += end ? -1 : 1; break;
                    case "a":
                        link = end ? null : Attribute(attributes, "href");
                        break;
                    case "br":
                        block.Inlines.Add(new LineBreak());
                        break;
                    case "img" when !end:
                        block.Inlines.Add(Image(Attribute(attributes, "src") ?? ""));
                        break;
                    case "hr" when !end:
                        Flush();
                        _blocks.Children.Add(new Border { Height = 1, Margin = new Thickness(0, 8), Background = Brushes.Gray });
                        break;
                    case "ul" or "ol":
                        if (end) { if (lists.Count > 0) lists.Pop(); }
                        else lists.Push(name == "ol" ? 1 : -1);
                        Flush();
                        break;
                    case "li" when !end:
                        Flush();
                        var number = lists.Count > 0 ? lists.Pop() : -1;
                        block.Inlines.Add(new Run(number < 0 ? "•  " : $"{number}.  "));
                        lists.Push(number < 0 ? -1 : number + 1);
                        break;
                    case "blockquote":
                        quote += end ? -1 : 1;
                        Flush();
                        break;
                    case "pre":
                        pre += end ? -1 : 1;
                        Flush();
                        break;
                    case "tr":
                        firstCell = true;
                        Flush();
                        break;
                    case "h1" or "h2" or "h3" or "h4" or "h5" or "h6":
                        Flush(end ? 0 : 22 - 2 * (name[1] - '0'), !end);
                        break;
                    case "p" or "div" or "li" or "table" or "section" or "article" or "header" or "footer" or "dl" or "dt" or "dd":
                        Flush();
                        break;
                }
                continue;
            }

            if (skip > 0) continue;
            var text = WebUtility.HtmlDecode(token.Value);
            if (pre == 0)
            {
                text = Whitespace().Replace(text, " ");
                if (block.Empty) text = text.TrimStart();
                if (text.Length == 0) continue;
            }
            else if (block.Empty && text.StartsWith('\n'))
            {
                text = text[1..];
            }

            if (link is { } href)
            {
                block.Inlines.Add(Link(text, href));
                continue;
            }

            var run = new Run(text);
            if (bold > 0 || block.Bold) run.FontWeight = FontWeight.Bold;
            if (italic > 0) run.FontStyle = FontStyle.Italic;
            if (code > 0 || pre > 0) run.FontFamily = Mono;
            block.Inlines.Add(run);
        }
        Flush();
    }

    private void AddBlock(Block block)
    {
        TextBlock text = IsSelectionEnabled ? new SelectableTextBlock() : new TextBlock();
        text.TextWrapping = block.Pre ? TextWrapping.NoWrap : TextWrapping.Wrap;
        text.Foreground = _foreground;
        text.Margin = new Thickness(block.Indent, block.Size > 0 ? 8 : 0, 0, 6);
        if (block.Size > 0) text.FontSize = block.Size;
        if (block.Pre) text.FontFamily = Mono;
        text.Inlines!.AddRange(block.Inlines);
        _blocks.Children.Add(text);
        foreach (var id in block.Ids) _ids.TryAdd(id, text);
    }

    private Inline Link(string text, string href)
    {
        var label = new TextBlock
        {
            Text = text,
            Foreground = Brushes.RoyalBlue,
            TextDecorations = TextDecorations.Underline,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        label.PointerReleased += (_, e) =>
        {
            e.Handled = true;
            // Nothing happens here when no handler sets Handled, whereas HtmlRenderer then follows
            // the link itself, scrolling to an anchor or opening the address.
            LinkClicked?.Invoke(this, new(new HtmlLinkClickedEventArgs(href)));
        };
        return new InlineUIContainer(label) { BaselineAlignment = BaselineAlignment.TextBottom };
    }

    private Inline Image(string src)
    {
        var image = new Image { Stretch = Stretch.None, IsVisible = false };
        void Show(Bitmap? bitmap)
        {
            void Set()
            {
                image.Source = bitmap;
                image.IsVisible = bitmap is not null;
            }
            if (Dispatcher.UIThread.CheckAccess()) Set();
            else Dispatcher.UIThread.Post(Set);
        }

        var args = new HtmlImageLoadEventArgs(src, Show);
        ImageLoad?.Invoke(this, new(args));
        // An unhandled image is shown only when it is a base64 data: image. HtmlRenderer, when the
        // image is unhandled, also loads it itself from a file path or a web address.
        if (!args.Handled) Show(Inline(src));
        return new InlineUIContainer(image);
    }

    /// <summary>A <c>data:</c> image written into the page, or null for anything else.</summary>
    private static Bitmap? Inline(string src)
    {
        var comma = src.IndexOf(',');
        if (!src.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase) || comma < 0 ||
            !src[..comma].EndsWith(";base64", StringComparison.OrdinalIgnoreCase))
            return null;
        try
        {
            return new Bitmap(new MemoryStream(Convert.FromBase64String(src[(comma + 1)..])));
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException or InvalidOperationException or NotSupportedException)
        {
            return null;
        }
    }

    private static string? Attribute(string attributes, string name)
    {
        foreach (Match match in Attributes().Matches(attributes))
        {
            if (match.Groups["key"].Value.Equals(name, StringComparison.OrdinalIgnoreCase))
                return WebUtility.HtmlDecode(match.Groups["value"].Value);
        }
        return null;
    }

    [GeneratedRegex(@"(?<comment><!--.*?-->|<![^>]*>)|<(?<end>/?)(?<name>[a-zA-Z][a-zA-Z0-9]*)(?<attributes>[^>]*)>|[^<]+|<", RegexOptions.Singleline)]
    private static partial Regex Tokens();

    [GeneratedRegex(@"(?<key>[a-zA-Z_:][-a-zA-Z0-9_:.]*)\s*=\s*(?:""(?<value>[^""]*)""|'(?<value>[^']*)'|(?<value>[^\s>]+))")]
    private static partial Regex Attributes();

    /// <summary>The colour a body rule's property gives, found by <paramref name="property"/>; null without one.</summary>
    private static IBrush? BodyBrush(Regex property, string html) =>
        property.Match(html) is { Success: true } rule && Color.TryParse(rule.Groups["color"].Value.Trim(), out var color)
            ? new SolidColorBrush(color)
            : null;

    [GeneratedRegex(@"<style[^>]*>[^<]*?\bbody\s*\{[^}]*?(?<![-\w])color\s*:\s*(?<color>[^;}]+)", RegexOptions.IgnoreCase)]
    private static partial Regex BodyColor();

    [GeneratedRegex(@"<style[^>]*>[^<]*?\bbody\s*\{[^}]*?(?<![-\w])background(?:-color)?\s*:\s*(?<color>[^;}]+)", RegexOptions.IgnoreCase)]
    private static partial Regex BodyBackground();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Whitespace();
}
