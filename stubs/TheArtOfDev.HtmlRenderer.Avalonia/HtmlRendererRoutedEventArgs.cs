// Stand-in for TheArtOfDev.HtmlRenderer.Avalonia's HtmlRendererRoutedEventArgs: the renderer's event, as the control raises it.
namespace TheArtOfDev.HtmlRenderer.Avalonia;

public sealed class HtmlRendererRoutedEventArgs<T>(T @event) : EventArgs where T : EventArgs
{
    public T Event { get; } = @event;
}
