using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Colors = Avalonia.Media.Colors;
using TordaTia.Sdk;

namespace TordaTia.Plugin.DotNet;

/// <summary>
/// Avalonia's designer — the shared XAML designer with a live surface of its own, built by <see cref="XamlLive"/>.
/// What differs is what Avalonia has in its toolbox: <c>CalendarDatePicker</c> in place of <c>DatePicker</c>,
/// <c>NumericUpDown</c>, and <c>Panel</c>.
/// </summary>
internal sealed class AvaloniaDesign : XamlFramework, ILiveDesign
{
    /// <summary>
    /// The Avalonia dialect's namespace decides which root prefixes XamlLive treats as the
    /// designer's own.
    /// </summary>
    public AvaloniaDesign()
        : base(XamlDialect.Avalonia)
    {
    }

    /// <inheritdoc />
    public override ILiveDesign? Live => this;

    /// <inheritdoc />
    public DesignLiveView Build(string designFile, string text, DesignDocument design) => XamlLive.Build(this, text, design);

    protected override IReadOnlyList<DesignToolboxItem> BuildToolbox()
    {
        List<DesignToolboxItem> items = [.. base.BuildToolbox()];
        // Replaced in place, so CalendarDatePicker keeps DatePicker's slot. A base toolbox without
        // DatePicker makes FindIndex return -1 and this throws.
        items[items.FindIndex(i => i.Type == "DatePicker")] = Entry("CalendarDatePicker", "Common Controls", 140, 32, DesignControlKind.CalendarDatePicker);
        items.Insert(items.FindIndex(i => i.Type == "ProgressBar"), Entry("NumericUpDown", "Common Controls", 120, 32, DesignControlKind.NumericUpDown));
        // Panel is listed under Containers with the Canvas kind.
        items.Insert(items.FindIndex(i => i.Type == "Grid"), Entry("Panel", "Containers", 100, 100, DesignControlKind.Canvas));
        return items;
    }

    /// <summary>An entry — the type the toolbox inserts, its rough size, and any default properties.</summary>
    internal static DesignToolboxItem Entry(string type, string category, double width, double height, DesignControlKind kind, params (string Name, DesignValue? Value)[] properties) =>
        new(type, type, kind, category, new DesignSize(width, height)) { Properties = properties.ToDictionary(p => p.Name, p => p.Value) };
}
