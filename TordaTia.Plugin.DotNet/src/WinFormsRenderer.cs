using TordaTia.Sdk;

namespace TordaTia.Plugin.DotNet;

/// <summary>
/// A WinForms design is drawn in the helper from its design tree, sent over as it stands: there's nothing to translate.
/// </summary>
internal sealed class WinFormsRenderer : IDesignRenderer
{
    private readonly DesignHost _host;

    public WinFormsRenderer(DesignHost host) => _host = host;

    /// <summary>
    /// The drawing size is the design root's own width and height.
    /// </summary>
    public Task<DesignRendering?> RenderAsync(string designFile, string text, DesignDocument design, CancellationToken cancellationToken)
        => _host.DrawAsync(new HostRequest("winforms", design.Root.Bounds.Width, design.Root.Bounds.Height) { Root = HostNode.From(design.Root) }, cancellationToken);
}
