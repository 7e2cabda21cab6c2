using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using TordaTia.Sdk;
using Colors = Avalonia.Media.Colors;

namespace TordaTia.Plugin.DotNet;

/// <summary>
/// The live surface, and the XAML→source mapping: the source text is rewritten into something the runtime loader
/// accepts, loaded, and every live control is mapped back to the id of the source node it came from.
///
/// Only the text the live view loads is changed — `Design.*` property elements are cropped out, nodes from
/// namespaces the framework doesn't own become outlined placeholders, a root window loads as a user control, and
/// every node without a name gets one so it stays addressable. The real text is never touched.
/// </summary>
internal static class XamlLive
{
    /// <summary>The window's own attributes — dropped when the root window loads as a user control.</summary>
    private static readonly HashSet<string> WindowOnly =
        new(["Title", "Icon", "WindowStartupLocation", "SizeToContent", "CanResize", "SystemDecorations",
            "ExtendClientAreaToDecorationsHint", "ExtendClientAreaChromeHints", "ExtendClientAreaTitleBarHeightHint",
            "WindowState", "ShowInTaskbar", "Topmost", "TransparencyLevelHint", "ShowActivated", "Width", "Height",
            "ResizeMode", "WindowStyle", "AllowsTransparency"],
            StringComparer.Ordinal);

    /// <summary>The attributes a parent lays a node out with — all that a placeholder keeps.</summary>
    private static readonly HashSet<string> Placement =
        new(["Name", "x:Name", "Margin", "Width", "Height", "MinWidth", "MinHeight", "HorizontalAlignment",
            "VerticalAlignment", "Grid.Row", "Grid.Column", "Grid.RowSpan", "Grid.ColumnSpan", "DockPanel.Dock",
            "Canvas.Left", "Canvas.Top", "IsVisible"],
            StringComparer.Ordinal);

    /// <summary>
    /// Changes are recorded against offsets in the original text and applied together at the end.
    /// </summary>
    internal static (string Text, Dictionary<string, string>? Names) Loadable(XamlFramework framework, string text)
    {
        XamlModel model = new(text);
        List<(int Start, int Length, string With)> changes = [];

        // Every prefix the framework's namespace is bound to in the root, plus the default one; a node under any
        // other prefix is a placeholder.
        HashSet<string> designerPrefixes = new(StringComparer.Ordinal) { "" };
        // Only an exact namespace match counts. Unprefixed nodes are always the designer's own,
        // whatever the default namespace is.
        foreach (MarkupAttribute xmlns in model.Root.Attributes.Where(a => a.Name.StartsWith("xmlns:", StringComparison.Ordinal) && a.Value == framework.Dialect.Namespace))
        {
            designerPrefixes.Add(xmlns.Name["xmlns:".Length..]);
        }

        List<(int Start, int End)> removed = [];

        // Whatever lies inside a span already cropped is skipped.
        bool Removed(int at) => removed.Any(r => at >= r.Start && at < r.End);

        void Strip(MarkupAttribute attribute)
        {
            int from = attribute.Start;
            // Whitespace before the attribute goes too, so ` Title="A"` leaves nothing behind.
            while (from > 0 && char.IsWhiteSpace(text[from - 1]))
            {
                from--;
            }

            changes.Add((from, attribute.End - from, ""));
        }

        Dictionary<string, string> names = new(StringComparer.Ordinal);
        foreach (MarkupElement element in Markup.Walk(model.Root))
        {
            if (Removed(element.Start))
            {
                continue;
            }

            if (element.IsProperty && element.LocalName.StartsWith("Design.", StringComparison.Ordinal))
            {
                // A `Design.*` property element goes with everything under it.
                changes.Add((element.Start, element.End - element.Start, ""));
                // Recording the span makes the walk skip every descendant.
                removed.Add((element.Start, element.End));
                continue;
            }

            // Unprefixed nodes are looked up by local name, prefixed ones by full name. With
            // x:Class stripped, there is no class to hold the handlers these attributes name.
            HashSet<string> events = framework.EventsOf(element.Prefix == "" ? element.LocalName : element.Name).Events.Select(e => e.Name).ToHashSet(StringComparer.Ordinal);
            bool placeholder = !element.IsProperty && !designerPrefixes.Contains(element.Prefix);
            foreach (MarkupAttribute attribute in element.Attributes)
            {
                string name = attribute.Name;
                // && binds tighter than ||. Window-only attributes drop only on a root Window, and
                // a placeholder keeps just placement and xmlns attributes.
                if (name == "x:Class" || name == "x:DataType" || name == "x:CompileBindings" || events.Contains(attribute.Name) || ReferenceEquals(element, model.Root) && element.LocalName == "Window" && WindowOnly.Contains(attribute.Name) || placeholder && !Placement.Contains(attribute.Name) && !attribute.Name.StartsWith("xmlns", StringComparison.Ordinal))
                {
                    Strip(attribute);
                }
            }

            if (placeholder)
            {
                // A node from a foreign namespace becomes an empty `Border` keeping only its placement, drawn as a
                // thin outline so it shows where it sits.
                changes.Add((element.Start + 1, element.Name.Length, "Border"));
                changes.Add((element.NameEnd, 0, " Background=\"#18808080\" BorderBrush=\"#909090\" BorderThickness=\"1\"" + (element.Attributes.Any(a => a.Name == "MinHeight") ? "" : " MinHeight=\"20\"")));
                if (!element.SelfClosing)
                {
                    changes.Add((element.StartTagEnd, element.ContentEnd - element.StartTagEnd, ""));
                    // ContentEnd + 2 skips "</" to the closing name, as Start + 1 skips "<" in the
                    // opening tag.
                    changes.Add((element.ContentEnd + 2, element.Name.Length, "Border"));
                    // The dropped children are skipped, so none of them is named or mapped.
                    removed.Add((element.StartTagEnd, element.ContentEnd));
                }
            }
            else if (element.Parent?.Parent == null && element.IsProperty && element.LocalName.StartsWith("Window.", StringComparison.Ordinal) && model.Root.LocalName == "Window")
            {
                // The root window's own property elements become the user control's.
                string rename = "UserControl" + element.LocalName["Window".Length..];
                changes.Add((element.Start + 1, element.Name.Length, rename));
                if (!element.SelfClosing)
                {
                    changes.Add((element.ContentEnd + 2, element.Name.Length, rename));
                }
            }

            // Every node but the root is mapped from its id to a name; one without a name gets a generated one
            // written into the loaded text.
            if (!ReferenceEquals(element, model.Root) && model.IdOf.TryGetValue(element, out string? id))
            {
                string? existing = XamlModel.NameOf(element);
                if (existing == null)
                {
                    // Names run IxsaviaDesign0, IxsaviaDesign1, and so on, as names.Count grows
                    // by one per mapped node.
                    existing = $"IxsaviaDesign{names.Count}";
                    changes.Add((element.NameEnd, 0, $" Name=\"{existing}\""));
                }

                names[id] = existing;
            }
        }

        // A root window loads as a user control.
        if (model.Root.LocalName == "Window")
        {
            changes.Add((model.Root.Start + 1, model.Root.Name.Length, "UserControl"));
            if (!model.Root.SelfClosing)
            {
                changes.Add((model.Root.ContentEnd + 2, model.Root.Name.Length, "UserControl"));
            }
        }

        string result = text;
        // Applied from the end so earlier offsets stay valid. At one offset the longer change goes
        // first: a stripped attribute whose span starts at NameEnd is removed before the generated
        // Name is inserted there, so the insert survives.
        foreach ((int start, int length, string with) in changes.OrderByDescending(c => c.Start).ThenByDescending(c => c.Length))
        {
            result = result.Remove(start, length).Insert(start, with);
        }

        return (result, names);
    }

    /// <summary>The live view: the loadable text, the root sized as its source bounds say, and a live control per
    /// node id.</summary>
    internal static DesignLiveView Build(XamlFramework framework, string text, DesignDocument design)
    {
        (string loadable, Dictionary<string, string>? names) = Loadable(framework, text);
        // A root that loads as anything but a Control is rejected.
        Control control = AvaloniaRuntimeXamlLoader.Load(loadable) as Control
            ?? throw new DesignEditException("The XAML isn't a control.");

        // The root maps to the loaded control, every other node to the control found under its name.
        INameScope? scope = NameScope.GetNameScope(control);
        Dictionary<string, Control> map = new(StringComparer.Ordinal) { [design.Root.Id] = control };
        if (names != null)
        {
            foreach ((string id, string name) in names)
            {
                // Names the scope can't find stay unmapped, and that node has no live control.
                if (scope?.Find(name) is Control live)
                {
                    map[id] = live;
                }
            }
        }

        // The root takes its size from the design bounds, since a root window's Width and Height
        // were stripped.
        control.Width = design.Root.Bounds.Width;
        control.Height = design.Root.Bounds.Height;

        return new DesignLiveView(control, map);
    }
}
