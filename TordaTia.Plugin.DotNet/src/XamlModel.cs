using System;
using System.Collections.Generic;
using System.Linq;
using TordaTia.Sdk;

namespace TordaTia.Plugin.DotNet;

/// <summary>
/// The markup of a file, resolved as the designer needs it: each element can
/// be selected and can receive properties, so every one needs an identifier,
/// the one it already has in its name attribute when it has one, a generated
/// one otherwise ("#Button1", the root "#Window").
/// </summary>
internal sealed class XamlModel
{
    public MarkupElement Root { get; }
    /// <summary>The partial class's name, from x:Class: the code behind reuses it.</summary>
    public string ClassName { get; }
    /// <summary>Each element under its identifier, names and generated ones both.</summary>
    public Dictionary<string, MarkupElement> ById { get; } = new(StringComparer.Ordinal);
    /// <summary>The reverse: the identifier of an element.</summary>
    public Dictionary<MarkupElement, string> IdOf { get; } = [];

    public XamlModel(string text)
    {
        Root = Markup.Parse(text);
        var cls = Root["x:Class"];
        // A dotted x:Class such as App.Views.MainWindow yields MainWindow. A value without a dot
        // is kept whole, and with no x:Class, ClassName stays null.
        ClassName = cls is null ? null : cls.Split('.')[^1];
        // There is one counter per local name for the whole file, so numbering runs across
        // parents: the second Button anywhere becomes #Button2.
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        Index(Root, root: true, counts);
    }

    /// <summary>The name of an element or null: x:Name in WPF, Name in Avalonia.</summary>
    public static string NameOf(MarkupElement element) => element["x:Name"] ?? element["Name"];

    internal static readonly HashSet<string> Panels = new(StringComparer.Ordinal)
    {
        "Grid", "StackPanel", "VirtualizingStackPanel", "DockPanel", "WrapPanel", "Canvas", "UniformGrid", "RelativePanel", "Panel",
    };

    internal static readonly HashSet<string> ContentHolders = new(StringComparer.Ordinal)
    {
        "Window", "UserControl", "Page", "Border", "ScrollViewer", "Viewbox", "ContentControl",
        "Button", "RepeatButton", "ToggleButton", "CheckBox", "RadioButton", "Label", "GroupBox",
        "Expander", "HeaderedContentControl", "TabItem", "SplitButton", "DropDownButton",
    };

    internal static readonly HashSet<string> ItemHosts = new(StringComparer.Ordinal)
    {
        "TabControl", "Menu", "ToolBar", "StatusBar",
    };

    /// <summary>What the design renders of an element: its panel children, or its content (its .Content child's first element or its own first element) for the rest. Empty for leaves.</summary>
    public static IEnumerable<MarkupElement> DesignChildren(MarkupElement element)
    {
        var name = element.LocalName;
        if (Panels.Contains(name) || ItemHosts.Contains(name)) return element.Elements;
        // The root is treated as a content holder even when its local name is in none of the sets.
        if (ContentHolders.Contains(name) || element.Parent is null)
        {
            // A .Content property element wins over direct children. Either way only the first
            // element is rendered, so later siblings get no identifier.
            var child = element.Children.FirstOrDefault(c => c.LocalName == name + ".Content")?.Elements.FirstOrDefault()
                ?? element.Elements.FirstOrDefault();
            return child is null ? [] : [child];
        }
        // A custom control (namespaced element) renders its elements; other leaves render nothing.
        if (element.Prefix.Length > 0) return element.Elements;
        return [];
    }

    public MarkupElement Find(string id) => ById.GetValueOrDefault(id);

    private void Index(MarkupElement element, bool root, Dictionary<string, int> counts)
    {
        var id = NameOf(element);
        // A name already in ById falls through to a generated identifier, so the first element
        // keeps a duplicated name.
        if (id is not null && !ById.ContainsKey(id))
        {
            // Named by the markup: the name is the identifier.
        }
        else if (root)
        {
            // The root is indexed first, while ById is still empty, so this identifier cannot
            // collide.
            id = "#" + element.LocalName;
        }
        else
        {
            var n = counts[element.LocalName] = counts.GetValueOrDefault(element.LocalName) + 1;
            // If a markup name already holds this identifier, the loop advances the counter past
            // it, and later elements of that name continue from there.
            id = $"#{element.LocalName}{n}";
            while (ById.ContainsKey(id)) id = $"#{element.LocalName}{counts[element.LocalName] += 1}";
        }
        ById[id] = element;
        IdOf[element] = id;
        // Only design children are indexed, so Find returns null for elements the design does not
        // render.
        foreach (var child in DesignChildren(element)) Index(child, root: false, counts);
    }
}
