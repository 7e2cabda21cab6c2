/*
 * Tests the JavaFX, Swing and MIDP designers registered by the Java plug-in. For each, the test
 * pairs a design file with its code file and parses it into elements. It then applies a property
 * edit and checks the result in the design text and, where one exists, the class. Finally it adds
 * an event handler, checking both the design attribute and the generated method, and for MIDP
 * removes the handled item.
 */
using TordaTia.Sdk;

namespace TordaTia.Plugin.Java.Tests;

/// <summary>Each designer reading its file, and an edit written back to it and its class.</summary>
public sealed class DesignerTests : IDisposable
{
    readonly JavaTestContext _context = new();

    public void Dispose() => _context.Dispose();

    /// <summary>
    /// Designers are fetched by id from the plug-in's context.
    /// </summary>
    IUiFramework Designer(string id) => _context.Get<IUiFramework>(id);

    string Write(string relative, string text)
    {
        var path = Path.Combine(_context.Work, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text.ReplaceLineEndings("\n"));
        return path;
    }

    [Fact]
    public void AnFxmlFileIsReadItsPropertyAndHandlerWrittenAndAWebViewRequiresItsModule()
    {
        var fxml = Write("src/main/resources/demo/Main.fxml", """
            <?xml version="1.0" encoding="UTF-8"?>
            <?import javafx.scene.control.Button?>
            <?import javafx.scene.layout.VBox?>
            <VBox xmlns:fx="http://javafx.com/fxml" fx:controller="demo.MainController" spacing="8">
                <Button fx:id="okButton" text="OK"/>
            </VBox>
            """);
        var javafx = Designer("javafx");
        // An FXML file is its own design file.
        Assert.Equal(fxml, javafx.FindDesignFile(fxml));
        var button = javafx.Parse(fxml, File.ReadAllText(fxml)).All().Single(e => e.Id == "okButton");
        Assert.Equal(("Button", "OK"), (button.Type, ((DesignText)button.Properties["text"]).Value));

        // Apply returns the edited text; this test writes nothing back to the file.
        var text = javafx.Apply(fxml, File.ReadAllText(fxml), [new SetPropertyEdit("okButton", "text", new DesignText("Save"))]);
        Assert.Contains("<Button fx:id=\"okButton\" text=\"Save\"/>", text);

        // The brace in the comment and the one in the string test that the method is placed before
        // the class's real closing brace.
        const string controller = "package demo;\n\npublic class MainController {\n    // a comment with a { brace\n    private String name = \"}\";\n}\n";
        var change = javafx.SetHandler(fxml, text, controller, "okButton", "onAction", "save");
        Assert.Contains("onAction=\"#save\"", change.DesignText);
        Assert.Equal("""
            package demo;

            import javafx.fxml.FXML;
            import javafx.event.ActionEvent;

            public class MainController {
                // a comment with a { brace
                private String name = "}";

                @FXML
                private void save(ActionEvent event) {
                    
                }
            }

            """.ReplaceLineEndings("\n"), change.CodeText);
        // MethodOffset points into the new method's empty body. IndexOf finds the last four of the
        // eight spaces on the blank body line, and +4 lands at the end of that line, just before
        // its newline.
        Assert.Equal(change.CodeText.IndexOf("    \n    }", StringComparison.Ordinal) + 4, change.MethodOffset);
        // Asked again, the method is found and left as it is.
        Assert.Equal(change.CodeText, javafx.SetHandler(fxml, change.DesignText, change.CodeText, "okButton", "onAction", "save").CodeText);

        var moduleInfo = Write("src/main/java/module-info.java", "module demo {\n    requires javafx.controls;\n    requires javafx.fxml;\n}\n");
        var pom = Write("pom.xml", """
            <project>
                <dependencies>
                    <dependency>
                        <groupId>org.openjfx</groupId>
                        <artifactId>javafx-controls</artifactId>
                        <version>${javafx.version}</version>
                    </dependency>
                </dependencies>
            </project>
            """);
        // A WebView element with a made-up "#" id, so that adding it pulls in the javafx.web
        // module.
        var webView = new DesignElement("#WebView", "WebView", DesignControlKind.Custom, new DesignRect(0, 0, 0, 0), new Dictionary<string, DesignValue>());
        // The return value is ignored: the test checks only the files the edit changed on disk.
        javafx.Apply(fxml, text, [new AddElementEdit(webView, javafx.Parse(fxml, text).Root.Id)]);
        // The new requires line goes after the last existing one.
        Assert.Contains("    requires javafx.fxml;\n    requires javafx.web;\n}", File.ReadAllText(moduleInfo));
        // The added dependency reuses the ${javafx.version} property of the existing one.
        Assert.Contains("<artifactId>javafx-web</artifactId>\n            <version>${javafx.version}</version>", File.ReadAllText(pom));
    }

    [Fact]
    public void ASwingFormIsReadAndAPropertyAndHandlerWrittenToItAndItsClass()
    {
        var form = Write("MainFrame.form", """
            <?xml version="1.0" encoding="UTF-8" ?>
            <Form version="1.3" maxVersion="1.9" type="org.netbeans.modules.form.forminfo.JFrameFormInfo">
              <Layout class="org.netbeans.modules.form.compat2.layouts.DesignAbsoluteLayout"/>
              <SubComponents>
                <Component class="javax.swing.JButton" name="okButton">
                  <Properties>
                    <Property name="text" type="java.lang.String" value="OK"/>
                  </Properties>
                  <Constraints>
                    <Constraint layoutClass="org.netbeans.modules.form.compat2.layouts.DesignAbsoluteLayout" value="org.netbeans.modules.form.compat2.layouts.DesignAbsoluteLayout$AbsoluteConstraintsDescription">
                      <AbsoluteConstraints x="10" y="20" width="80" height="-1"/>
                    </Constraint>
                  </Constraints>
                </Component>
              </SubComponents>
            </Form>
            """);
        var code = Write("MainFrame.java", """
            public class MainFrame extends javax.swing.JFrame {
                public MainFrame() {
                    initComponents();
                }

                @SuppressWarnings("unchecked")
                // <editor-fold defaultstate="collapsed" desc="Generated Code">//GEN-BEGIN:initComponents
                private void initComponents() {

                    okButton = new javax.swing.JButton();

                    getContentPane().setLayout(new org.netbeans.lib.awtextra.AbsoluteLayout());

                    okButton.setText("OK");
                    getContentPane().add(okButton, new org.netbeans.lib.awtextra.AbsoluteConstraints(10, 20, 80, -1));

                    pack();
                }// </editor-fold>//GEN-END:initComponents

                // Variables declaration - do not modify//GEN-BEGIN:variables
                private javax.swing.JButton okButton;
                // End of variables declaration//GEN-END:variables
            }
            """);
        var swing = Designer("swing");
        // The pairing works in both directions: from the class to the form and from the form to
        // the class.
        Assert.Equal((form, code), (swing.FindDesignFile(code), swing.FindCodeFile(form)));
        var button = swing.Parse(form, File.ReadAllText(form)).All().Single(e => e.Id == "okButton");
        // X and Y come from the form's AbsoluteConstraints values 10 and 20.
        Assert.Equal(("JButton", "OK", 10d, 20d), (button.Type, ((DesignText)button.Properties["text"]).Value, button.Bounds.X, button.Bounds.Y));

        // ApplyWithCode changes the form and the class's generated initComponents together.
        var texts = swing.ApplyWithCode(form, File.ReadAllText(form), File.ReadAllText(code), [new SetPropertyEdit("okButton", "text", new DesignText("Save"))]);
        Assert.Contains("value=\"Save\"", texts.DesignText);
        Assert.Contains("okButton.setText(\"Save\");", texts.CodeText);

        var change = swing.SetHandler(form, texts.DesignText, texts.CodeText, "okButton", "actionPerformed", "okButtonActionPerformed");
        Assert.Contains("handler=\"okButtonActionPerformed\"", change.DesignText);
        Assert.Contains("okButtonActionPerformed(evt);", change.CodeText);
        // The generated method carries the GEN-FIRST marker for the event.
        Assert.Contains("private void okButtonActionPerformed(java.awt.event.ActionEvent evt) {//GEN-FIRST:event_okButtonActionPerformed", change.CodeText);
    }

    [Fact]
    public void AMidpFormIsReadAndAnItemsTextWrittenToItAndItsClass()
    {
        // The form is built in memory, and WriteForm writes the class and its .form file,
        // returning the class's path.
        var form = new MidpForm { Title = "Hello" };
        form.Items.Add(new MidpItem("StringItem", "greetingItem") { ["label"] = "", ["text"] = "Hi", ["appearance"] = "PLAIN" });
        var code = MidletTemplates.WriteForm(_context.Work, "demo", "HelloForm", form, null, new Dictionary<string, string>());
        var file = Path.ChangeExtension(code, ".form");
        var midp = Designer("midp");
        Assert.Equal((file, code), (midp.FindDesignFile(code), midp.FindCodeFile(file)));
        // Swing does not claim this .form file, although it has the same extension as its own
        // forms.
        Assert.Null(Designer("swing").FindDesignFile(file));
        var item = midp.Parse(file, File.ReadAllText(file)).All().Single(e => e.Id == "greetingItem");
        Assert.Equal("Hi", ((DesignText)item.Properties["text"]).Value);
        // The generated class holds the item's text as a string literal.
        Assert.Contains("\"Hi\"", File.ReadAllText(code));

        var texts = midp.ApplyWithCode(file, File.ReadAllText(file), File.ReadAllText(code), [new SetPropertyEdit("greetingItem", "text", new DesignText("Bye"))]);
        Assert.Equal("Bye", ((DesignText)midp.Parse(file, texts.DesignText).All().Single(e => e.Id == "greetingItem").Properties["text"]).Value);
        Assert.Contains("\"Bye\"", texts.CodeText);
        // The old literal is replaced, not left alongside the new one.
        Assert.DoesNotContain("\"Hi\"", texts.CodeText);

        // With its only handler's item removed, the class still implements ItemStateListener and so keeps the method.
        var handled = midp.SetHandler(file, texts.DesignText!, texts.CodeText!, "greetingItem", "itemStateChanged", "greetingItemStateChanged");
        // Removing the item that owned the only handler.
        var removed = midp.ApplyWithCode(file, handled.DesignText, handled.CodeText, [new RemoveElementEdit("greetingItem")]);
        Assert.Contains("ItemStateListener", removed.CodeText);
        Assert.Contains("public void itemStateChanged(javax.microedition.lcdui.Item item) {", removed.CodeText);
    }
}
