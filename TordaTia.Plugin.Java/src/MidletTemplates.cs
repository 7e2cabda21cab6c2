/*
 * Creates Java ME projects and forms on disk. Both wizard templates call Create, which writes a
 * .jad, a .gitignore, empty res and lib folders and one starter Java source. For an application it
 * also builds a MidpForm model and hands it to WriteForm. WriteForm writes the .form beside a Java
 * skeleton with empty GEN-marked sections, lets MidpCode.Apply fill them, then splices handler
 * bodies into the listener stubs. CreateForm reuses WriteForm for a blank form, and every file
 * goes through Write.
 */
using System.Text;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Java;

/// <summary>The new-project wizard's Java ME templates.</summary>
internal static class MidletTemplates
{
    /// <summary>
    /// Both templates share this category; their Order values (0 and 10) place the application
    /// before the library.
    /// </summary>
    private const string Category = "Java/Java ME";

    /// <summary>The Java ME templates.</summary>
    public static IEnumerable<ProjectTemplate> All(JavaMeToolkit toolkit) =>
    [
        new ProjectTemplate(
            Id: "java.midlet",
            Name: "MIDlet Application",
            Category: Category,
            Create: (request, _, _) => Task.FromResult(Create(request, toolkit, library: false)))
        {
            Description = "A MIDlet suite for CLDC 1.1 / MIDP 2.0 phones, run and debugged in a phone emulator",
            Icon = ProjectTemplateIcon.Mobile,
            Badge = "ME",
            DefaultName = "MIDletApplication",
            Order = 0,
        },
        new ProjectTemplate(
            Id: "java.midlet.library",
            Name: "MIDlet Library",
            Category: Category,
            Create: (request, _, _) => Task.FromResult(Create(request, toolkit, library: true)))
        {
            Description = "Classes for MIDlet suites (a preverified .jar for their lib folders), for CLDC 1.1 / MIDP 2.0",
            Icon = ProjectTemplateIcon.Library,
            Badge = "ME",
            DefaultName = "MIDletLibrary",
            Order = 10,
        },
    ];

    /// <summary>
    /// Every file is written straight to request.ProjectDirectory. The returned path is the starter
    /// Java source, not the .jad.
    /// </summary>
    internal static ProjectTemplateResult Create(ProjectTemplateRequest request, JavaMeToolkit? toolkit, bool library)
    {
        var directory = request.ProjectDirectory;
        var package = AndroidTemplates.PackageName(request.Name);
        // Falls back to "Vendor" when the user name is empty, so the MIDlet-Vendor attribute
        // always has a value.
        var vendor = Environment.UserName is { Length: > 0 } user ? user : "Vendor";

        // MIDlet-1 is "name, icon, class" with the icon left empty, so MidletSuite.Midlets still
        // finds the class as the third comma-separated part. A library gets no MIDlet-1 line, so
        // its suite lists no MIDlets.
        var midletLines = library ? "" : $"MIDlet-1: {request.Name}, , {package}.HelloMIDlet\n";

        // The last attribute has no line ending of its own because Write appends exactly one
        // newline. The "\n" after MIDlet-1 is mixed with "\r\n" elsewhere, but Write normalizes
        // all of them to LF.
        var jad = Write(directory, FileName(request.Name) + ".jad",
            $"MIDlet-Name: {request.Name}\r\n"
            + $"MIDlet-Vendor: {vendor}\r\n"
            + $"MIDlet-Version: 1.0.0\r\n"
            + $"{midletLines}"
            + $"MicroEdition-Configuration: CLDC-1.1\r\n"
            + $"MicroEdition-Profile: MIDP-2.0");

        // .project, .classpath and .settings are ignored because they are generated per machine
        // from the .jad.
        Write(directory, ".gitignore",
            "# Build output\r\nbin/\r\ndist/\r\n"
            + "# Written from the .jad for the Java language server, with this computer's paths\r\n.project\r\n.classpath\r\n.settings/");
        Directory.CreateDirectory(Path.Combine(directory, "res"));
        Directory.CreateDirectory(Path.Combine(directory, "lib"));

        string file;
        if (library)
        {
            // The package name becomes nested folders under src, so the file lives where the Java
            // compiler expects the package. For example, "a.b" becomes src/a/b/Text.java.
            file = Write(directory, "src/" + package.Replace('.', '/') + "/Text.java",
                $"package {package};\r\n\r\n"
                + "/**\r\n * Text helpers for MIDlets. CLDC's String has no split, so here is one.\r\n */\r\n"
                + "public final class Text {\r\n"
                + "    private Text() { }\r\n\r\n"
                + "    /** The parts of text between separators, empty ones included. */\r\n"
                + "    public static String[] split(String text, char separator) {\r\n"
                + "        int count = 1;\r\n"
                + "        for (int i = 0; i < text.length(); i++) {\r\n"
                + "            if (text.charAt(i) == separator) {\r\n"
                + "                count++;\r\n"
                + "            }\r\n"
                + "        }\r\n"
                + "        String[] parts = new String[count];\r\n"
                + "        int start = 0;\r\n"
                + "        for (int n = 0; n < count; n++) {\r\n"
                + "            int end = text.indexOf(separator, start);\r\n"
                + "            if (end < 0) {\r\n"
                + "                end = text.length();\r\n"
                + "            }\r\n"
                + "            parts[n] = text.substring(start, end);\r\n"
                + "            start = end + 1;\r\n"
                + "        }\r\n"
                + "        return parts;\r\n"
                + "    }\r\n"
                + "}");
        }
        else
        {
            // HelloMIDlet creates HelloForm once and reuses it on each startApp. Its exit() method
            // is what the form's exitCommandAction body calls through the midlet field.
            file = Write(directory, "src/" + package.Replace('.', '/') + "/HelloMIDlet.java",
                $"package {package};\r\n\r\n"
                + "import javax.microedition.lcdui.Display;\r\n"
                + "import javax.microedition.midlet.MIDlet;\r\n\r\n"
                + "/**\r\n"
                + " * The suite's MIDlet. The phone calls startApp when it starts or resumes, pauseApp when\r\n"
                + " * something else takes the screen, and destroyApp before it ends.\r\n"
                + " */\r\n"
                + "public class HelloMIDlet extends MIDlet {\r\n"
                + "    private HelloForm form;\r\n\r\n"
                + "    protected void startApp() {\r\n"
                + "        if (form == null) {\r\n"
                + "            form = new HelloForm(this);\r\n"
                + "        }\r\n"
                + "        Display.getDisplay(this).setCurrent(form);\r\n"
                + "    }\r\n\r\n"
                + "    protected void pauseApp() {\r\n"
                + "    }\r\n\r\n"
                + "    protected void destroyApp(boolean unconditional) {\r\n"
                + "    }\r\n\r\n"
                + "    /** Ends the MIDlet (the form's Exit command). */\r\n"
                + "    public void exit() {\r\n"
                + "        destroyApp(true);\r\n"
                + "        notifyDestroyed();\r\n"
                + "    }\r\n"
                + "}");

            var form = new MidpForm { Title = request.Name };
            form.Items.AddRange(new[]
            {
                new MidpItem("StringItem", "greetingItem") { ["label"] = "", ["text"] = "Hello from a MIDlet.", ["appearance"] = "PLAIN" },
                new MidpItem("TextField", "nameField") { ["label"] = "Your name", ["text"] = "", ["maxSize"] = "32", ["constraints"] = "ANY" },
            });
            // The Handler names must match the keys of the handler dictionary below, or their
            // bodies are never spliced in.
            form.Commands.Add(new MidpCommand("greetCommand") { Label = "Greet", CommandType = "OK", Priority = 1, Handler = "greetCommandAction" });
            form.Commands.Add(new MidpCommand("exitCommand") { Label = "Exit", CommandType = "EXIT", Priority = 2, Handler = "exitCommandAction" });
            // Passing "HelloMIDlet" gives HelloForm a midlet field and constructor parameter,
            // which the exit handler body relies on.
            WriteForm(directory, package, "HelloForm", form, "HelloMIDlet",
                new Dictionary<string, string>
                {
                    ["greetCommandAction"] = "greetingItem.setText(\"Hello, \" + nameField.getString() + \"!\");",
                    ["exitCommandAction"] = "midlet.exit();",
                });
        }

        // Eclipse metadata is written only when a toolkit is given. It is loaded from the .jad
        // just written, so that file must exist first.
        toolkit?.WriteEclipseMetadata(MidletProject.Load(jad));
        return new ProjectTemplateResult(true, file);
    }

    /// <summary>Writes a .form and the Java it generates (what the UI Layout Designer would do), with starter handlers.</summary>
    internal static string WriteForm(string directory, string package, string className, MidpForm form, string? midlet,
        IReadOnlyDictionary<string, string> handlers)
    {
        // Splits the package on dots to build the folder path; "com.acme" gives src/com/acme.
        var source = Path.Combine(directory, "src", Path.Combine(package.Split('.')));
        Write(source, className + ".form", form.ToString());

        // With a null midlet, the form has no field and a parameterless constructor. CreateForm
        // uses this for forms made in the wizard.
        var field = midlet is null ? "" : $"\n    private final {midlet} midlet;\n";
        var parameter = midlet is null ? "" : midlet + " midlet";
        var assignment = midlet is null ? "" : "\n        this.midlet = midlet;";
        // The editor-fold and GEN-BEGIN/GEN-END markers delimit the sections that MidpCode.Apply
        // fills. Normalizing to LF makes the text match the "\n" in the handler search strings
        // below.
        var java = ($"package {package};\r\n\r\n"
            + $"/**\r\n * A form designed in the UI Layout Designer ({className}.form). The designer writes\r\n"
            + $" * initComponents, the listener methods and the fields; the rest is yours.\r\n */\r\n"
            + $"public class {className} extends javax.microedition.lcdui.Form {{{field}\r\n"
            + $"    public {className}({parameter}) {{\r\n        super(\"\");{assignment}\r\n        initComponents();\r\n    }}\r\n\r\n"
            + "    // <editor-fold defaultstate=\"collapsed\" desc=\"Generated Code\">//GEN-BEGIN:initComponents\r\n    // </editor-fold>//GEN-END:initComponents\r\n\r\n"
            + "    // <editor-fold defaultstate=\"collapsed\" desc=\"Generated Code\">//GEN-BEGIN:listeners\r\n    // </editor-fold>//GEN-END:listeners\r\n\r\n"
            + "    // Variables declaration - do not modify//GEN-BEGIN:variables\r\n"
            + "    // End of variables declaration//GEN-END:variables\r\n}")
              .ReplaceLineEndings("\n");

        java = MidpCode.Apply(java, form, className);
        foreach (var (listener, body) in handlers)
        {
            java = java.Replace(
                "{//GEN-FIRST:event_" + listener + "\n        // TODO add your handling code here:\n",
                $"{{//GEN-FIRST:event_{listener}\n        {body}\n");
        }
        return Write(source, className + ".java", java);
    }

    /// <summary>A new MIDP form from the New File wizard (under src, any package).</summary>
    internal static string CreateForm(string projectDirectory, string directory, string className)
    {
        // For example, a project at P with directory P/src/com/acme gives "com/acme", which
        // becomes package "com.acme".
        var relative = Path.GetRelativePath(Path.Combine(projectDirectory, "src"), directory);
        // A result of "." (src itself) or one starting with ".." (outside src) gives an empty
        // package. Both separator kinds are replaced, so the result is the same on any platform.
        var package = relative == "." || relative.StartsWith("..", StringComparison.Ordinal)
            ? ""
            : relative.Replace(Path.DirectorySeparatorChar, '.').Replace('/', '.');
        // The default package is refused, so every form gets a package declaration and a folder
        // under src.
        if (package.Length == 0)
        {
            throw new InvalidOperationException("Add a MIDP form in a package folder under src.");
        }
        // A new form starts with only its class name as title and no items, commands or handlers.
        return WriteForm(projectDirectory, package, className, new MidpForm { Title = className }, null,
            new Dictionary<string, string>());
    }

    internal static string FileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Replaces invalid file-name characters and spaces with underscores; "My App" becomes
        // "My_App".
        var safe = new string(name.Select(c => invalid.Contains(c) || c == ' ' ? '_' : c).ToArray());
        // An empty name would leave the .jad as just ".jad", so "MIDlet" is used instead.
        return safe.Length > 0 ? safe : "MIDlet";
    }

    private static string Write(string directory, string relative, string text)
    {
        // Callers pass relative paths with '/', which are converted here to the platform
        // separator.
        var path = Path.Combine(directory, relative.Replace('/', Path.DirectorySeparatorChar));
        // Creates the parent folders first, so nested package folders need no separate creation.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Line endings become LF, trailing newlines are trimmed, and exactly one is added, so
        // every file ends with a single newline. The text is written as UTF-8 without a byte-order
        // mark.
        File.WriteAllText(path, text.ReplaceLineEndings("\n").TrimEnd('\n') + "\n", new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        return path;
    }
}
