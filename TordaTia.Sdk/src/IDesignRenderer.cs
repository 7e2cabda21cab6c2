namespace TordaTia.Sdk;

/// <summary>
/// Draws a design that's no native form the IDE has, so Live can show it: an SVG, say, by
/// Avalonia's own renderer.
/// </summary>
public interface IDesignRenderer
{
    /// <summary>Draws the design, or gives up (null) on anything it can't.</summary>
    Task<DesignRendering> RenderAsync(string designFile, string text, DesignDocument design, CancellationToken cancellationToken);
}
