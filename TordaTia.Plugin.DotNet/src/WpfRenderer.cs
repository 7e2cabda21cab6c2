using TordaTia.Sdk;

namespace TordaTia.Plugin.DotNet;

/// <summary>
/// A WPF file draws itself: the framework loads the xaml the way the app would, and we ask it afterwards where
/// everything ended up. The xaml comes back out translated into something plain, and the names of the controls the
/// framework knows as something else are worked out here, where it's all text.
/// </summary>
internal sealed class WpfRenderer : IDesignRenderer
{
    private readonly DesignHost _host;
    private readonly XamlFramework _framework;

    public WpfRenderer(DesignHost host, XamlFramework framework)
    {
        _host = host;
        _framework = framework;
    }

    public Task<DesignRendering?> RenderAsync(string designFile, string text, DesignDocument design, CancellationToken cancellationToken)
    {
        // Only the xaml text is sent, not the design tree: the helper lays it out itself.
        var (xaml, names) = XamlLive.Loadable(_framework, text);
        return _host.DrawAsync(new HostRequest("wpf", design.Root.Bounds.Width, design.Root.Bounds.Height) { Xaml = xaml, Names = names }, cancellationToken);
    }
}
