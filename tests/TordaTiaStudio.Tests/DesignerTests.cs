/*
 * Tests the form designer. Buttons is a minimal IUiFramework whose design text is one "id=Caption"
 * line per button and whose code text holds "id.Event=Method" lines, so that DesignerView can be
 * checked to show the parsed design, write edits back to the text, follow undo, leave refused
 * edits out and write handlers into the code. The other tests build a DesignSurface directly from
 * DesignElement trees to check where a framed form's content sits, which element takes a drop, how
 * bar items and table columns are drawn, and hit testing. The last test checks that PropertiesView
 * reads back a point it displayed under a culture that uses decimal commas.
 */
using System.Text;
using Avalonia.Headless.XUnit;
using TordaTia.Core;
using TordaTia.Sdk;
using TordaTia.Studio.Services;
using TordaTia.Studio.Views.Designer;
using Xunit;

namespace TordaTia.Studio.Tests;

public sealed class DesignerTests
{
    /// <summary>
    /// A design language of one line per button, "id=Caption", on a 300×200 form; handlers are lines
    /// "id.Click=Method" in the code file.
    /// </summary>
    private sealed class Buttons : IUiFramework
    {
        public string Id => "buttons";
        public string DisplayName => "Buttons";
        public bool CanEdit => true;
        /// <summary>
        /// Only a .buttons file is its own design file; any other path has no design.
        /// </summary>
        public string? FindDesignFile(string path) => path.EndsWith(".buttons", StringComparison.Ordinal) ? path : null;

        public DesignDocument Parse(string designFile, string text)
        {
            // Line i becomes an 80×24 button at x 10, y 10 + 30·i, so "ok" sits at y 10 and
            // "cancel" at y 40, with its caption as the Text property.
            var buttons = text.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select((line, i) =>
            {
                var (id, caption) = (line.Split('=')[0], line.Split('=')[1]);
                return new DesignElement(id, "Button", DesignControlKind.Button, new DesignRect(10, 10 + i * 30, 80, 24),
                    new Dictionary<string, DesignValue> { ["Text"] = new DesignText(caption) });
            }).ToList();
            // The form is the root, 300×200 with no properties, and the buttons are its children.
            return new DesignDocument(new DesignElement("form", "Form", DesignControlKind.Form, new DesignRect(0, 0, 300, 200),
                new Dictionary<string, DesignValue>(), buttons));
        }

        public string Apply(string designFile, string text, IReadOnlyList<DesignEdit> edits)
        {
            foreach (var edit in edits)
            {
                // Only a Text change given as DesignText is accepted; any other edit throws
                // DesignEditException, after which the design text stays unchanged.
                if (edit is not SetPropertyEdit { Property: "Text", Value: DesignText caption } set)
                    throw new DesignEditException("Only captions change here.");
                // Rewrites only the line that starts with "id=", so setting ok to "Go" turns
                // "ok=OK" into "ok=Go" and leaves the other lines alone.
                text = string.Join('\n', text.Split('\n').Select(l => l.StartsWith(set.ElementId + "=", StringComparison.Ordinal) ? set.ElementId + "=" + caption.Value : l));
            }
            return text;
        }

        /// <summary>
        /// Every element offers a single event, Click, as its default.
        /// </summary>
        public IReadOnlyList<DesignEventInfo> Events(DesignElement element) => [new("Click", IsDefault: true)];

        /// <summary>
        /// Each code line "cancel.Click=cancel_Click" gives element cancel, event Click and method
        /// cancel_Click.
        /// </summary>
        public IReadOnlyList<DesignHandler> Handlers(string designFile, string designText, string codeText) =>
            [.. codeText.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.Split('=')).Select(p => new DesignHandler(p[0].Split('.')[0], p[0].Split('.')[1], p[1]))];

        public DesignHandlerChange SetHandler(string designFile, string designText, string codeText, string elementId, string eventName, string method)
        {
            var code = codeText + elementId + "." + eventName + "=" + method + "\n";
            // The offset is where the method name starts: "cancel.Click=cancel_Click\n" is 26
            // long, the name is 12 long, and 26 − 12 − 1 for the newline = 13.
            return new DesignHandlerChange(designText, code, code.Length - method.Length - 1);
        }
    }

    /// <summary>
    /// An editor document named under the temporary folder, encoded as UTF-8 without a byte order
    /// mark.
    /// </summary>
    private static EditorDocument Document(string name, string text) =>
        new(Path.Combine(Path.GetTempPath(), name), "", text, new UTF8Encoding(false), new EditorSettings(), new SyntaxHighlighting());

    [AvaloniaFact]
    public void DesignIsShownAndEditsGoBackToItsText()
    {
        var design = Document("main.buttons", "ok=OK\ncancel=Cancel");
        var code = Document("main.code", "");
        var view = new DesignerView(new Buttons(), design, code);
        // The surface is editable because the framework says it can edit.
        Assert.True(view.Surface.IsEditable);
        Assert.Equal(["ok", "cancel"], view.Surface.Document!.Root.Children.Select(c => c.Id));

        // The edit goes through Buttons.Apply and lands in the design editor's text.
        view.ApplyEdits([new SetPropertyEdit("ok", "Text", new DesignText("Go"))]);
        Assert.Equal("ok=Go\ncancel=Cancel", design.Editor.Text);
        // The text changed, so the surface shows the design parsed again.
        Assert.Equal("Go", ((DesignText)view.Surface.Document!.Root.Children[0]["Text"]!).Value);
        // Undoing in the editor changes the text again, so the surface parses it anew and shows
        // "OK".
        design.Editor.Undo();
        Assert.Equal("OK", ((DesignText)view.Surface.Document!.Root.Children[0]["Text"]!).Value);

        // An edit the framework refuses leaves the text alone.
        view.ApplyEdits([new SetBoundsEdit("ok", new DesignRect(0, 0, 1, 1))]);
        Assert.Equal("ok=OK\ncancel=Cancel", design.Editor.Text);

        // A handler is written into the code, and the code is shown at it.
        int? shownAt = null;
        view.HandlerRequested += (_, offset) => shownAt = offset;
        // HandlerName proposes the method name, which the assertions below expect to be
        // cancel_Click.
        view.SetHandler("cancel", "Click", view.HandlerName(view.Surface.Document!.Root.Children[1], "Click"));
        Assert.Equal("cancel.Click=cancel_Click\n", code.Editor.Text);
        Assert.Equal("cancel_Click", view.HandlerOf("cancel", "Click"));
        // HandlerRequested reports the offset SetHandler returned, 13, which is where cancel_Click
        // starts.
        Assert.Equal(code.Editor.Text.IndexOf("cancel_Click", StringComparison.Ordinal), shownAt);
    }

    [AvaloniaFact]
    public void AFormAndPanelNamedAsWinFormsNamesThemAreFramedAndTakeADrop()
    {
        // The kinds the WinForms designer gives a form and a panel.
        var panel = new DesignElement("panel1", "Panel", DesignControlKind.ContentControl, new DesignRect(20, 20, 120, 80), new Dictionary<string, DesignValue>());
        // The Window kind is drawn with a caption, and the ContentControl kind can hold dropped
        // controls.
        var surface = new DesignSurface { IsEditable = true, Document = new DesignDocument(new DesignElement("Form1", "Form", DesignControlKind.Window,
            new DesignRect(0, 0, 300, 200), new Dictionary<string, DesignValue>(), [panel])) };
        IReadOnlyList<DesignEdit>? edits = null;
        surface.EditRequested += requested => edits = requested;

        // The form's content sits below its caption, and a button dropped on the panel goes into the panel.
        var placed = surface.PlacedElements.Single(p => p.Element.Id == "panel1");
        // The panel's y of 20 is shifted by the surface's gutter and by the form's title bar.
        Assert.Equal(DesignSurface.Gutter + BuiltInRenderer.TitleBar + 20, placed.Bounds.Y);
        // ContainerAt the panel's centre gives the panel, so adding the button asks for one
        // AddElementEdit whose parent is panel1.
        surface.AddTool(new DesignToolboxItem("Button", "Button", DesignControlKind.Button, "Common Controls", new DesignSize(75, 23)), surface.ContainerAt(placed.Bounds.Center));
        Assert.Equal("panel1", Assert.IsType<AddElementEdit>(Assert.Single(edits!)).ParentId);
    }

    /// <summary>Every text a drawing holds, in drawn order.</summary>
    private static IEnumerable<string> Texts(Avalonia.Media.Drawing drawing) => drawing switch
    {
        Avalonia.Media.DrawingGroup group => group.Children.SelectMany(Texts),
        Avalonia.Media.GlyphRunDrawing { GlyphRun: { } run } => [run.Characters.ToString()],
        _ => [],
    };

    [AvaloniaFact]
    public void BarItemsAndTableColumnsAreDrawnOnceByTheirBarOrTableAndStillSelectable()
    {
        // Items get default bounds because their bar or table places them.
        static DesignElement Item(string id, string type, DesignControlKind kind, string property, string text) =>
            new(id, type, kind, default, new Dictionary<string, DesignValue> { [property] = new DesignText(text) });
        // One empty property bag is shared by all the containers.
        var props = new Dictionary<string, DesignValue>();
        // The kinds the WinForms, WPF and Swing designers give these bars' items and a table's columns.
        var menu = new DesignElement("menu", "Menu", DesignControlKind.MenuStrip, new DesignRect(0, 0, 300, 24), props,
            [Item("file", "MenuItem", DesignControlKind.ToolStripMenuItem, "Header", "_File"), Item("edit", "JMenu", DesignControlKind.MenuItem, "text", "Edit")]);
        var tools = new DesignElement("tools", "ToolStrip", DesignControlKind.ToolStrip, new DesignRect(0, 24, 300, 25), props,
            [Item("open", "ToolStripButton", DesignControlKind.MenuItem, "Text", "&Open"), Item("bold", "CheckBox", DesignControlKind.CheckBox, "Content", "Bold")]);
        var status = new DesignElement("status", "StatusBar", DesignControlKind.StatusStrip, new DesignRect(0, 176, 300, 24), props,
            [Item("ready", "StatusBarItem", DesignControlKind.ToolStripMenuItem, "Content", "Ready"), Item("idle", "TextBlock", DesignControlKind.Label, "Text", "Idle")]);
        var table = new DesignElement("table", "JTable", DesignControlKind.DataGrid, new DesignRect(10, 60, 200, 100), props,
            [Item("table/column0", "TableColumn", DesignControlKind.Column, "text", "Name")]);
        var surface = new DesignSurface { IsEditable = true, Document = new DesignDocument(new DesignElement("Form1", "Form", DesignControlKind.Window,
            new DesignRect(0, 0, 300, 200), props, [menu, tools, status, table])) };

        var drawing = new Avalonia.Media.DrawingGroup();
        using (var context = drawing.Open())
            surface.Render(context);
        var texts = Texts(drawing).ToList();
        // Each caption is drawn exactly once, with the mnemonic marks of "_File" and "&Open"
        // removed.
        foreach (var text in new[] { "File", "Edit", "Open", "Bold", "Ready", "Idle", "Name" })
            Assert.Single(texts, text);
        // No item's type name is drawn as a label.
        Assert.DoesNotContain(texts, t => t is "MenuItem" or "JMenu" or "ToolStripButton" or "StatusBarItem" or "TableColumn");

        // The menu draws "edit" itself, yet the item still has its own placed bounds, and a hit
        // test at their centre picks the item, not the menu.
        var edit = surface.PlacedElements.Single(p => p.Element.Id == "edit");
        Assert.Equal("edit", surface.HitTest(edit.Bounds.Center)?.Id);
    }

    [Fact]
    public void A_point_shown_with_decimal_commas_reads_back()
    {
        // The current culture is changed for this test only and restored in finally, so other
        // tests keep theirs.
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // German culture writes decimals with a comma, so 1.5 is displayed with a comma.
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
        try
        {
            var point = new DesignPoint(1.5, 2);
            // The displayed text of a point parses back to the same point.
            Assert.Equal(point, TordaTia.Studio.Views.PropertiesView.ParseValue(point, TordaTia.Studio.Views.PropertiesView.Display(point)));
            // Plain "3,4" reads as two coordinates, 3 and 4, not as the decimal 3.4.
            Assert.Equal(new DesignPoint(3, 4), TordaTia.Studio.Views.PropertiesView.ParseValue(point, "3,4"));
        }
        finally
        {
            System.Globalization.CultureInfo.CurrentCulture = culture;
        }
    }
}
