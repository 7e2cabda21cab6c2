using System;
using System.Collections.Generic;
using System.Linq;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Java;

/// <summary>
/// The model a form is — components (including the ones with no presence), each component's
/// LAYOUT CONSTRAINTS, and the form's menu bar — as one lookup by name, ignoring nesting,
/// which only ever mattered for rendering.
/// </summary>
internal sealed class SwingForm {
	public const string Absolute = "org.netbeans.modules.form.compat2.layouts.DesignAbsoluteLayout";
	public const string Border = "org.netbeans.modules.form.compat2.layouts.DesignBorderLayout";
	public const string Flow = "org.netbeans.modules.form.compat2.layouts.DesignFlowLayout";
	public const string GridLayout = "org.netbeans.modules.form.compat2.layouts.DesignGridLayout";
	public const string Box = "org.netbeans.modules.form.compat2.layouts.DesignBoxLayout";

	// Support layouts: tab titles, split orientation, scroll view — the row every layout doesn't have.
	public const string TabbedPaneLayout = "org.netbeans.modules.form.compat2.layouts.support.JTabbedPaneSupportLayout";
	public const string SplitPaneLayout = "org.netbeans.modules.form.compat2.layouts.support.JSplitPaneSupportLayout";
	public const string ScrollPaneLayout = "org.netbeans.modules.form.compat2.layouts.support.JScrollPaneSupportLayout";
	public const string LayeredPaneLayout = "org.netbeans.modules.form.compat2.layouts.support.JLayeredPaneSupportLayout";

	/// <summary>The title a tabbed pane's constraint carries — the name reads as a
	/// fallback, since it is what the tab shows when no title was ever given.</summary>
	public static string TabTitle(TordaTia.Sdk.MarkupElement component) {
		var constraint = Constraint(component, "JTabbedPaneConstraints");
		if (constraint is null) return "";
		// An explicit tabTitle property wins over the tabName attribute; with neither, the title
		// is empty.
		return constraint.Children.FirstOrDefault(p => p["name"] == "tabTitle")?["value"]
			?? constraint["tabName"] ?? "";
	}

	/// <summary>Whether a split pane's divider is vertical in NetBeans' terms.</summary>
	/// <remarks>HORIZONTAL_SPLIT (1) is the default and is not recorded; VERTICAL_SPLIT (0)
	/// is.</remarks>
	public static bool SplitsVertically(TordaTia.Sdk.MarkupElement splitPane) {
		var orientation = SwingDesign.Properties(splitPane).GetValueOrDefault("orientation") as DesignNumber;
		// A missing or non-numeric orientation reads as horizontal.
		return orientation?.Value == 0;
	}

	/// <summary>The parsed form.</summary>
	public MarkupElement Root { get; }

	public string ClassName { get; }

	/// <summary>What <c>initComponents</c> returns — JFrame unless the form's type names another root.</summary>
	public string RootType { get; }

	public Dictionary<string, TordaTia.Sdk.MarkupElement> ById { get; } = new(StringComparer.Ordinal);

	public SwingForm(string text, string className) {
		Root = Markup.Parse(text);
		if (Root.LocalName != "Form")
			throw new MarkupSyntaxException("This isn't a NetBeans form.", 0);
		ClassName = className;
		string type = Root["type"] ?? "";
		// The first matching name wins, and any type naming none of these is treated as JFrame.
		RootType = type.Contains("JDialog", StringComparison.Ordinal) ? "JDialog"
			: type.Contains("JPanel", StringComparison.Ordinal) ? "JPanel"
			: type.Contains("JInternalFrame", StringComparison.Ordinal) ? "JInternalFrame"
			: "JFrame";
		// The root goes in under the class name first, so TryAdd never lets a component with the
		// same name replace it. Among duplicate names, the first in walk order is kept.
		ById[className] = Root;
		foreach (MarkupElement element in Markup.Walk(Root)
			.Where(e => e.LocalName is "Component" or "Container" or "Menu" && e["name"] != null))
			ById.TryAdd(element["name"], element);
	}

	public TordaTia.Sdk.MarkupElement? Find(string id) => ById.GetValueOrDefault(id);
	/// <summary>
	/// Matches the key the root is stored under in ById.
	/// </summary>
	public bool IsRoot(string id) => id == ClassName;

	/// <summary>The components directly inside a container, menus included in document order.</summary>
	public static IEnumerable<TordaTia.Sdk.MarkupElement> Components(TordaTia.Sdk.MarkupElement container) =>
		container.Children.FirstOrDefault(c => c.LocalName == "SubComponents")?.Children
			.Where(c => c.LocalName is "Component" or "Container" or "Menu") ?? [];

	/// <summary>The non-visual pool — beans, the menu bar, models.</summary>
	public IEnumerable<TordaTia.Sdk.MarkupElement> NonVisual =>
		Root.Children.FirstOrDefault(c => c.LocalName == "NonVisualComponents")?.Children ?? [];

	/// <summary>
	/// The form's menu bar: the `menuBar:` property the designer records under
	/// `SyntheticProperties` names a component in NonVisualComponents.
	/// </summary>
	public TordaTia.Sdk.MarkupElement? MenuBar {
		get {
			string? name = Root.Children.FirstOrDefault(c => c.LocalName == "SyntheticProperties")
				?.Children.FirstOrDefault(p => p["name"] == "menuBar")?["value"];
			// With no menuBar entry, or no non-visual component of that name, there is no menu
			// bar.
			return name == null ? null : NonVisual.FirstOrDefault(c => c["name"] == name);
		}
	}

	/// <summary>The layout class a container declares; null when it declares none.</summary>
	public static string? LayoutOf(TordaTia.Sdk.MarkupElement container) {
		var layout = container.Children.FirstOrDefault(c => c.LocalName == "Layout");
		if (layout is null) return null;
		string? cls = layout["class"];
		// A `Layout` element with no `class` attribute holding a `DimensionLayout` child is a GroupLayout.
		if (cls == null) {
			bool dimension = layout.Children.Any(c => c.LocalName == "DimensionLayout");
			// A class-less Layout without DimensionLayout children is treated the same as having
			// no layout.
			if (!dimension) return null;
			cls = "GroupLayout";
		}
		return cls;
	}

	/// <summary>The container holding a component, or null for a root or a top-level form.</summary>
	public static TordaTia.Sdk.MarkupElement? ContainerOf(TordaTia.Sdk.MarkupElement component) =>
		component.Parent?.LocalName == "SubComponents" ? component.Parent.Parent : null;

	/// <summary>A layout constraint by class name, or null.</summary>
	public static TordaTia.Sdk.MarkupElement? Constraint(TordaTia.Sdk.MarkupElement component, string name) {
		var constraints = component.Children.FirstOrDefault(c => c.LocalName == "Constraints");
		if (constraints is null) return null;
		var constraint = constraints.Children.FirstOrDefault(c => c.LocalName == "Constraint");
		// Only the first Constraint element is consulted.
		return constraint?.Children.FirstOrDefault(c => c.LocalName == name);
	}

	/// <summary>The last segment of the component's class name.</summary>
	public static string SimpleType(TordaTia.Sdk.MarkupElement component) =>
		(component["class"] ?? "JComponent").Split('.')[^1];

	/// <summary><c>java.awt.Dimension</c> packed big-endian into a serializer property's comma string.</summary>
	public static (int width, int height)? SerializedDimension(string? value) {
		if (value is null) return null;
		byte[] bytes = value.Split(',').Select(b => int.TryParse(b,
			System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int n)
			? (byte) (sbyte) n : (byte) 0).ToArray();

		int Int(byte[] b, int at) => b[at] << 24 | b[at + 1] << 16 | b[at + 2] << 8 | b[at + 3];
		// Width comes from the last four bytes and height from the four before them. For example,
		// "...,0,0,1,44,0,0,0,-56" gives height 300 and width 200. Fewer than eight bytes gives
		// null.
		return bytes.Length < 8 ? null : (Int(bytes, bytes.Length - 4), Int(bytes, bytes.Length - 8));
	}

	/// <summary>Packs a size into the serializer property's comma string for a java.awt.Dimension.</summary>
	public static string SerializeDimension(int width, int height) {
		// Each int is written as four signed big-endian bytes, so 300 becomes 0,0,1,44.
		IEnumerable<int> Bytes(int value) => [(sbyte) (value >> 24), (sbyte) (value >> 16), (sbyte) (value >> 8), (sbyte) value];
		// This prefix is the same for every size. Height is written before width, matching the
		// order SerializedDimension reads back.
		return "-84,-19,0,5,115,114,0,18,106,97,118,97,46,97,119,116,46,68,105,109,101,110,115,105,111,110,65,"
			+ "-114,-39,-41,-84,95,68,20,2,0,2,73,0,6,104,101,105,103,104,116,73,0,5,119,105,100,116,104,120,112,"
			+ string.Join(",", Bytes(height).Concat(Bytes(width)));
	}

	/// <summary>The swing classes that take children — everything else is a leaf for drop purposes.</summary>
	public static readonly HashSet<string> ContainerTypes = new(StringComparer.Ordinal) {
		"JPanel", "JTabbedPane", "JSplitPane", "JScrollPane", "JToolBar", "JDesktopPane", "JInternalFrame", "JLayeredPane",
	};
}
