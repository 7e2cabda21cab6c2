using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace TordaTia.Plugin.Database;

/// <summary>
/// How results are presented.
/// </summary>
internal enum ResultsMode
{
    /// <summary>
    /// Grid is value zero and so the default mode.
    /// </summary>
    Grid,
    Text
}
