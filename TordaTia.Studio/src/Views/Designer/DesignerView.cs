using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using TordaTia.Sdk;
using TordaTia.Studio.Services;

namespace TordaTia.Studio.Views.Designer;

/// <summary>
/// A design document's tab: the design parsed by its UI framework and shown on a <see cref="DesignSurface"/>,
/// parsed again whenever its text changes. The surface's edits go back through the framework into the design's
/// text (and the code file's, for frameworks that write code), so the editor's undo covers them; where the
/// framework can draw the design itself, the surface shows that drawing.
/// </summary>
internal sealed class DesignerView : DockPanel
{
    private readonly EditorDocument _design;
    private readonly TextBlock _problems = new() { Margin = new Thickness(8, 4), TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Firebrick, IsVisible = false };
    private int _version;
    /// <summary>
    /// Where a live view is laid out before it's drawn: in the window's tree, so it takes the app's styles and
    /// templates like any control, yet unseen.
    /// </summary>
    private readonly Canvas _liveHost = new() { Opacity = 0, Height = 0, ClipToBounds = true, IsHitTestVisible = false };
    private readonly TaskCompletionSource _attached = new();

    public DesignerView(IUiFramework framework, EditorDocument design, EditorDocument? code)
    {
        Framework = framework;
        _design = design;
        Code = code;
        Surface = new DesignSurface
        {
            IsEditable = framework.CanEdit,
            ClipboardScope = framework.Id,
            NameStem = type => framework.NameStem(DesignFile, type),
        };
        Surface.SelectionChanged += element => SelectionChanged?.Invoke(this, element);
        Surface.EditRequested += ApplyEdits;
        Surface.UndoRequested += undo =>
        {
            if (undo) _design.Editor.Undo();
            else _design.Editor.Redo();
        };
        Surface.ElementActivated += OpenDefaultHandler;

        SetDock(_problems, global::Avalonia.Controls.Dock.Top);
        Children.Add(_problems);
        SetDock(_liveHost, global::Avalonia.Controls.Dock.Top);
        Children.Add(_liveHost);
        AttachedToVisualTree += (_, _) => _attached.TrySetResult();
        Children.Add(new ScrollViewer
        {
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            Content = Surface,
        });

        design.Editor.Document.TextChanged += (_, _) => Parse();
        Parse();
    }

    public IUiFramework Framework { get; }
    public DesignSurface Surface { get; }
    /// <summary>The code file holding the design's handlers, when there is one.</summary>
    public EditorDocument? Code { get; }

    private string DesignFile => _design.FilePath ?? "";

    /// <summary>Raised with the element selected on the surface (null: none).</summary>
    public event Action<DesignerView, DesignElement?>? SelectionChanged;

    /// <summary>Raised to show the code file, at a handler's offset when there is one.</summary>
    public event Action<DesignerView, int?>? HandlerRequested;

    /// <summary>Reads the design's text again and shows it.</summary>
    private void Parse()
    {
        var version = ++_version;
        var text = _design.Editor.Text;
        DesignDocument document;
        try
        {
            document = Framework.Parse(DesignFile, text);
        }
        catch (Exception ex)
        {
            // A design mid-edit often doesn't parse; the last good one stays on the surface.
            ShowProblems([ex.Message]);
            return;
        }
        ShowProblems(document.Problems);
        Surface.Document = document;
        _ = DrawAsync(document, text, version);
    }

    private void ShowProblems(IReadOnlyList<string> problems)
    {
        _problems.Text = string.Join("\n", problems);
        _problems.IsVisible = problems.Count > 0;
    }

    /// <summary>Has the framework draw the design where it can, so the surface shows what the form really looks like.</summary>
    private async Task DrawAsync(DesignDocument document, string text, int version)
    {
        DesignSurface.LiveDrawing? drawing = null;
        try
        {
            if (Framework.Renderer is { } renderer)
            {
                var rendering = await renderer.RenderAsync(DesignFile, text, document, CancellationToken.None);
                if (rendering is not null) drawing = FromPng(rendering);
            }
            else if (Framework.Live is { } live)
            {
                drawing = await RenderAsync(live.Build(DesignFile, text, document), document.Root.Bounds, version);
            }
        }
        catch (Exception ex)
        {
            Log.Write($"{Framework.DisplayName} couldn't draw {DesignFile}: {ex.Message}");
        }
        if (version == _version && drawing is not null) Surface.Live = drawing;
    }

    /// <summary>A renderer's picture, brought back to the frame's size, with its elements' bounds.</summary>
    private static DesignSurface.LiveDrawing FromPng(DesignRendering rendering)
    {
        var scale = rendering.Scale > 0 ? rendering.Scale : 1;
        using var full = new MemoryStream(rendering.Png);
        var width = new Bitmap(full).PixelSize.Width;
        using var stream = new MemoryStream(rendering.Png);
        var image = scale == 1 ? new Bitmap(stream) : Bitmap.DecodeToWidth(stream, Math.Max(1, (int)Math.Round(width / scale)));
        return new DesignSurface.LiveDrawing(image,
            rendering.Bounds.ToDictionary(b => b.Key, b => new Rect(b.Value.X, b.Value.Y, b.Value.Width, b.Value.Height)), new Dictionary<string, LayoutEngine.GridLines>());
    }

    /// <summary>Lays out and draws the framework's live view off-screen, noting where each element landed.</summary>
    private async Task<DesignSurface.LiveDrawing?> RenderAsync(DesignLiveView view, DesignRect frame, int version)
    {
        await _attached.Task;
        if (version != _version) return null;
        _liveHost.Children.Clear();
        _liveHost.Children.Add(view.Root);
        try
        {
            // One layout pass styles and templates it.
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => { }, Avalonia.Threading.DispatcherPriority.Background);
            var size = new Size(Math.Max(1, frame.Width), Math.Max(1, frame.Height));
            view.Root.Measure(size);
            view.Root.Arrange(new Rect(size));
            var bitmap = new RenderTargetBitmap(new PixelSize((int)Math.Ceiling(size.Width), (int)Math.Ceiling(size.Height)));
            bitmap.Render(view.Root);
            var bounds = new Dictionary<string, Rect>();
            foreach (var (id, control) in view.Elements)
                if (control.TranslatePoint(new Point(0, 0), view.Root) is { } at)
                    bounds[id] = new Rect(at, control.Bounds.Size);
            return new DesignSurface.LiveDrawing(bitmap, bounds, new Dictionary<string, LayoutEngine.GridLines>());
        }
        finally
        {
            _liveHost.Children.Remove(view.Root);
        }
    }

    /// <summary>Applies edits to the design's text, and the code's where the framework writes code too.</summary>
    public void ApplyEdits(IReadOnlyList<DesignEdit> edits)
    {
        if (!Framework.CanEdit || edits.Count == 0) return;
        try
        {
            if (Framework.EditsCode && Code is not null)
            {
                var texts = Framework.ApplyWithCode(DesignFile, _design.Editor.Text, Code.Editor.Text, edits);
                if (texts.CodeText is { } codeText) Replace(Code, codeText);
                if (texts.DesignText is { } designText) Replace(_design, designText);
            }
            else
            {
                Replace(_design, Framework.Apply(DesignFile, _design.Editor.Text, edits));
            }
        }
        catch (DesignEditException ex)
        {
            ShowProblems([ex.Message]);
        }
    }

    /// <summary>Puts new text into an editor as one undoable change.</summary>
    private static void Replace(EditorDocument document, string text)
    {
        if (document.Editor.Text == text) return;
        var textDocument = document.Editor.Document;
        textDocument.Replace(0, textDocument.TextLength, text);
    }

    private IReadOnlyList<DesignHandler> Handlers() =>
        Code is null ? [] : Framework.Handlers(DesignFile, _design.Editor.Text, Code.Editor.Text);

    /// <summary>The method an element's event is handled by, or null.</summary>
    public string? HandlerOf(string elementId, string eventName) =>
        Handlers().FirstOrDefault(h => h.ElementId == elementId && h.Event == eventName)?.Method;

    /// <summary>Hooks an event to a method (null unhooks it), writing the method when the code has none, then shows it.</summary>
    public void SetHandler(string elementId, string eventName, string? method)
    {
        if (Code is null || !Framework.CanEdit) return;
        try
        {
            var change = Framework.SetHandler(DesignFile, _design.Editor.Text, Code.Editor.Text, elementId, eventName, method ?? "");
            Replace(Code, change.CodeText);
            Replace(_design, change.DesignText);
            if (method is not null) HandlerRequested?.Invoke(this, change.MethodOffset);
        }
        catch (DesignEditException ex)
        {
            ShowProblems([ex.Message]);
        }
    }

    /// <summary>The name a new handler of an element's event gets.</summary>
    public string HandlerName(DesignElement element, string eventName) => Framework.HandlerName(element, eventName);

    /// <summary>A double click goes to the element's default event handler, making it when there's none.</summary>
    private void OpenDefaultHandler(DesignElement element)
    {
        if (Code is null || !Framework.CanEdit) return;
        var events = Framework.Events(element);
        if ((events.FirstOrDefault(e => e.IsDefault) ?? events.FirstOrDefault()) is not { } info) return;
        SetHandler(element.Id, info.Name, HandlerOf(element.Id, info.Name) ?? HandlerName(element, info.Name));
    }
}
