using TordaTia.Sdk;

namespace TordaTia.Plugin.DotNet;

/// <summary>
/// The WPF designer: everything <see cref="XamlFramework"/> offers, plus a renderer whenever a design host is
/// available. What differs is what WPF adds to the toolbox: <c>DataGrid</c>, <c>PasswordBox</c>, <c>GroupBox</c>,
/// <c>StatusBar</c> and <c>ToolBar</c>.
/// </summary>
internal sealed class WpfDesign : XamlFramework
{
    /// <summary>
    /// Renderer is null while this is null or not Available; otherwise every read builds a new
    /// WpfRenderer.
    /// </summary>
    private DesignHost? host;

    public WpfDesign(DesignHost host)
        : base(XamlDialect.Wpf)
    {
        this.host = host;
    }

    /// <inheritdoc />
    public override IDesignRenderer? Renderer => host is { Available: true } ? new WpfRenderer(host, this) : null;

    /// <summary>
    /// Each insert is placed by finding an entry of the base toolbox. If that type is missing,
    /// FindIndex gives -1 and the insert throws.
    /// </summary>
    protected override IReadOnlyList<DesignToolboxItem> BuildToolbox()
    {
        List<DesignToolboxItem> items = [.. base.BuildToolbox()];
        int date = items.FindIndex(i => i.Type == "DatePicker");
        items.InsertRange(date, new[] { Entry("DataGrid", "Common Controls", 200, 100, DesignControlKind.DataGrid) });
        items.Insert(items.FindIndex(i => i.Type == "ProgressBar"), Entry("PasswordBox", "Common Controls", 120, 23, DesignControlKind.PasswordBox));
        // GroupBox lands just before Grid, with its Header defaulting to the text "GroupBox".
        items.Insert(items.FindIndex(i => i.Type == "Grid"), Entry("GroupBox", "Containers", 100, 100, DesignControlKind.GroupBox, ("Header", new DesignText("GroupBox"))));
        items.Add(Entry("StatusBar", "Menus & Toolbars", 100, 22, DesignControlKind.StatusBar));
        items.Add(Entry("ToolBar", "Menus & Toolbars", 100, 26, DesignControlKind.ToolBar));
        return items;
    }

    /// <summary>An entry — the type the toolbox inserts (XAML needs no prefix of ours); its rough size, and any
    /// <strong>default</strong> properties.</summary>
    internal static DesignToolboxItem Entry(string type, string category, double width, double height, DesignControlKind kind, params (string Name, DesignValue? Value)[] properties) =>
        new(type, type, kind, category, new DesignSize(width, height)) { Properties = properties.ToDictionary(p => p.Name, p => p.Value) };
}
