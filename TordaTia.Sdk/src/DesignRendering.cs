using System.Collections.Generic;

namespace TordaTia.Sdk;

/// <summary>
///     One render's result: a picture of the window and where each designed element landed in its frame — the two things the
///     estate's image area and selection overlays draw (RR.0002 §15.9).
/// </summary>
/// <param name="Png">
///     The rendered window as PNG bytes — the estate's image area decodes them with <c>Avalonia.Media.Imaging.Bitmap</c>
///     alone, no Skia (RR.0002 §15.9).
/// </param>
/// <param name="Scale">
///     The factor the off-screen window was sized from the entity's frame, bounded so the picture stays practical —
///     overlays multiply their frame coordinates by it (RR.0002 §15.9).
/// </param>
/// <param name="Bounds">
///     Each control that has a <see cref="DesignRect" />, keyed by the <c>Design.Element</c> anchor name, in frame
///     coordinates — positions the §15.9 selection highlight and the §15.10 adorners.
/// </param>
public sealed record DesignRendering(byte[] Png, double Scale, IReadOnlyDictionary<string, DesignRect> Bounds);
