/*
 * Exercises the UI frameworks the .NET plug-in registers: WinForms designer files in C# and Visual
 * Basic, and WPF and Avalonia XAML, are parsed into a design tree, edited through Apply and parsed
 * again, and Avalonia's live view is built into real controls. Framework activates a fresh plug-in
 * on each call and picks a framework by id. The C# designer text is shared with the design-host
 * tests. The Apply checks require that only the edited text changes.
 */
using TordaTia.Sdk;
using TordaTia.Tests;

namespace TordaTia.Plugin.DotNet.Tests;

public sealed class DesignerTests
{
    /// <summary>
    /// A new recording context and plug-in each time, so no state carries between calls; Single
    /// fails if the id is missing or registered twice.
    /// </summary>
    internal static IUiFramework Framework(string id)
    {
        var context = new RecordingPluginContext("tordatia.dotnet");
        new DotNetPlugin().Activate(context);
        return context.All<IUiFramework>().Single(f => f.Id == id);
    }

    /// <summary>
    /// button1 is red and sits at 12, 12, sized 100 by 30, on a 300 by 200 form; the design-host
    /// test samples pixels against these numbers.
    /// </summary>
    internal const string CSharpDesigner = """
        namespace Shop
        {
            partial class Form1
            {
                private System.ComponentModel.IContainer components = null;

                private void InitializeComponent()
                {
                    this.button1 = new System.Windows.Forms.Button();
                    this.textBox1 = new System.Windows.Forms.TextBox();
                    this.SuspendLayout();
                    //
                    // button1
                    //
                    this.button1.BackColor = System.Drawing.Color.Red;
                    this.button1.Location = new System.Drawing.Point(12, 12);
                    this.button1.Name = "button1";
                    this.button1.Size = new System.Drawing.Size(100, 30);
                    this.button1.Text = "Press";
                    //
                    // textBox1
                    //
                    this.textBox1.Location = new System.Drawing.Point(12, 60);
                    this.textBox1.Name = "textBox1";
                    this.textBox1.Size = new System.Drawing.Size(150, 23);
                    //
                    // Form1
                    //
                    this.ClientSize = new System.Drawing.Size(300, 200);
                    this.Controls.Add(this.textBox1);
                    this.Controls.Add(this.button1);
                    this.Name = "Form1";
                    this.Text = "Form1";
                    this.ResumeLayout(false);
                    this.PerformLayout();
                }

                private System.Windows.Forms.Button button1;
                private System.Windows.Forms.TextBox textBox1;
            }
        }
        """;

    /// <summary>
    /// Holds one control and a form size, so the root has a single child and takes its bounds from
    /// ClientSize.
    /// </summary>
    private const string VisualBasicDesigner = """
        <Global.Microsoft.VisualBasic.CompilerServices.DesignerGenerated()> _
        Partial Class Form1
            Inherits System.Windows.Forms.Form

            Private components As System.ComponentModel.IContainer

            <System.Diagnostics.DebuggerStepThrough()> _
            Private Sub InitializeComponent()
                Me.Button1 = New System.Windows.Forms.Button()
                Me.SuspendLayout()
                '
                'Button1
                '
                Me.Button1.Location = New System.Drawing.Point(12, 12)
                Me.Button1.Name = "Button1"
                Me.Button1.Size = New System.Drawing.Size(75, 23)
                Me.Button1.Text = "Button1"
                '
                'Form1
                '
                Me.ClientSize = New System.Drawing.Size(284, 261)
                Me.Controls.Add(Me.Button1)
                Me.Name = "Form1"
                Me.Text = "Form1"
                Me.ResumeLayout(False)
            End Sub

            Friend WithEvents Button1 As System.Windows.Forms.Button
        End Class
        """;

    [Fact]
    public void CSharpFormIsReadAndAnEditWrittenBack()
    {
        var winforms = Framework("winforms");
        var design = winforms.Parse("Form1.Designer.cs", CSharpDesigner);
        var button = design.All().Single(e => e.Id == "button1");
        // Bounds join Location and Size: Point(12, 12) and Size(100, 30) give 12, 12, 100, 30.
        Assert.Equal(new DesignRect(12, 12, 100, 30), button.Bounds);
        Assert.Equal("Press", ((DesignText)button.Properties["Text"]).Value);

        // Two edits in one call: a property, and a new position for textBox1 with its size
        // unchanged.
        var edited = winforms.Apply("Form1.Designer.cs", CSharpDesigner,
            [new SetPropertyEdit("button1", "Text", new DesignText("Go")), new SetBoundsEdit("textBox1", new DesignRect(20, 70, 150, 23))]);
        Assert.Contains("this.button1.Text = \"Go\";", edited);
        // Moving to 20, 70 rewrites the Location line with the new point.
        Assert.Contains("this.textBox1.Location = new System.Drawing.Point(20, 70);", edited);
        Assert.DoesNotContain("\"Press\"", edited);
        // Parsing the edited text gives back the new value, so the written code still reads as
        // designer code.
        Assert.Equal("Go", ((DesignText)winforms.Parse("Form1.Designer.cs", edited).All().Single(e => e.Id == "button1").Properties["Text"]).Value);
    }

    [Fact]
    public void VisualBasicFormIsReadAndAnEditWrittenBack()
    {
        var winforms = Framework("winforms");
        var design = winforms.Parse("Form1.Designer.vb", VisualBasicDesigner);
        // The form's root starts at 0, 0 and takes its size from ClientSize.
        Assert.Equal(new DesignRect(0, 0, 284, 261), design.Root.Bounds);
        var button = Assert.Single(design.Root.Children);
        Assert.Equal("Button1", button.Id);

        var edited = winforms.Apply("Form1.Designer.vb", VisualBasicDesigner, [new SetPropertyEdit("Button1", "Text", new DesignText("OK"))]);
        // The whole file must come back identical apart from the one Text line, so line
        // continuations, comments and attributes survive.
        Assert.Equal(VisualBasicDesigner.Replace("Me.Button1.Text = \"Button1\"", "Me.Button1.Text = \"OK\""), edited);
    }

    [Theory]
    [InlineData("wpf", "MainWindow.xaml", "http://schemas.microsoft.com/winfx/2006/xaml/presentation", "x:Name")]
    [InlineData("avalonia", "MainWindow.axaml", "https://github.com/avaloniaui", "Name")]
    public void XamlDocumentIsReadAndAnEditWrittenBack(string framework, string file, string ns, string nameAttribute)
    {
        // The two frameworks differ only in the default namespace and in whether a control's name
        // is written x:Name or Name.
        var xaml = $"""
            <Window xmlns="{ns}" xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml" x:Class="Shop.MainWindow" Title="Shop" Width="400" Height="300">
                <StackPanel>
                    <Button {nameAttribute}="ok" Content="OK" Width="75" Height="23" />
                </StackPanel>
            </Window>
            """;
        var designer = Framework(framework);
        var design = designer.Parse(file, xaml);
        // The button is found by its type; its Id, whatever the framework makes of the name, is
        // then used for the edit.
        var button = design.All().Single(e => e.Type == "Button");
        Assert.Equal("OK", ((DesignText)button.Properties["Content"]).Value);

        var edited = designer.Apply(file, xaml, [new SetPropertyEdit(button.Id, "Content", new DesignText("Go"))]);
        // Only the Content attribute may change; spacing, the self-closing tag and every other
        // attribute stay as written.
        Assert.Equal(xaml.Replace("Content=\"OK\"", "Content=\"Go\""), edited);
    }

    [Fact]
    public void AvaloniaLiveViewLoadsTheDocumentsControls()
    {
        var xaml = """
            <Window xmlns="https://github.com/avaloniaui" xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml" x:Class="Shop.MainWindow" Title="Shop" Width="400" Height="300">
                <Grid ColumnDefinitions="*,Auto">
                    <TextBlock Text="Total" />
                    <Button Name="ok" Content="OK" Grid.Column="1" Background="Red" />
                </Grid>
            </Window>
            """;
        var avalonia = Framework("avalonia");
        // Build takes the file name, its text and its parsed design, and returns live controls.
        var live = ((ILiveDesign)avalonia).Build("MainWindow.axaml", xaml, avalonia.Parse("MainWindow.axaml", xaml));
        // A window loads as a user control, sized as the window was.
        var root = Assert.IsType<Avalonia.Controls.UserControl>(live.Root);
        Assert.Equal((400, 300), (root.Width, root.Height));
        // Elements maps a control's Name to its live control.
        var button = Assert.IsType<Avalonia.Controls.Button>(live.Elements["ok"]);
        Assert.Equal("OK", button.Content);
        // The attached Grid.Column from the XAML is applied to the live button.
        Assert.Equal(1, Avalonia.Controls.Grid.GetColumn(button));
        // Red becomes a solid brush whose colour is Colors.Red.
        Assert.Equal(Avalonia.Media.Colors.Red, ((Avalonia.Media.ISolidColorBrush)button.Background!).Color);
        // The window's content becomes the user control's content: a Grid with the two columns of
        // '*,Auto' and the TextBlock as its first child.
        var grid = Assert.IsType<Avalonia.Controls.Grid>(Assert.IsType<Avalonia.Controls.UserControl>(live.Root).Content);
        Assert.Equal(2, grid.ColumnDefinitions.Count);
        Assert.Equal("Total", Assert.IsType<Avalonia.Controls.TextBlock>(grid.Children[0]).Text);
    }
}
