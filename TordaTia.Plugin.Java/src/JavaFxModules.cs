using System.Text;
using System.Text.RegularExpressions;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Java;

/// <summary>
/// The JavaFX modules beyond javafx.controls and javafx.fxml (which every FXML project has) that
/// a control needs, and adding one to a project: to its module-info.java's requires, and to its
/// build's JavaFX dependencies (a pom's org.openjfx artifacts, or the Gradle JavaFX plugin's
/// modules list).
/// </summary>
internal static partial class JavaFxModules
{
    private static readonly Dictionary<string, string> Modules = new(StringComparer.Ordinal)
    {
        ["WebView"] = "javafx.web",
        ["HTMLEditor"] = "javafx.web",
        ["MediaView"] = "javafx.media",
        ["SwingNode"] = "javafx.swing",
    };

    /// <summary>The module a control's type is in, when it isn't one every JavaFX project has; otherwise null.</summary>
    public static string? ModuleOf(string type) => Modules.GetValueOrDefault(type.Split('.')[^1]);

    /// <summary>
    /// Adds <paramref name="module"/> to the project the design file is in, where it isn't there
    /// yet. A file open in the editor is changed there, so its unsaved edits stay.
    /// </summary>
    public static void Require(string designFile, string type, string module, IDocumentService? documents)
    {
        var artifact = "javafx-" + module["javafx.".Length..];
        for (var folder = Path.GetDirectoryName(Path.GetFullPath(designFile)); folder is not null; folder = Path.GetDirectoryName(folder))
        {
            var moduleInfo = Path.Combine(folder, "src", "main", "java", "module-info.java");
            if (File.Exists(moduleInfo))
            {
                Edit(moduleInfo, documents, text => RequireModule(text, module));
            }
            var pom = Path.Combine(folder, "pom.xml");
            var gradle = new[] { "build.gradle", "build.gradle.kts" }.Select(f => Path.Combine(folder, f)).FirstOrDefault(File.Exists);
            if (File.Exists(pom))
            {
                Edit(pom, documents, text => AddToPom(text, artifact));
                return;
            }
            if (gradle is not null)
            {
                Edit(gradle, documents, text => AddToGradle(text, module));
                return;
            }
        }
    }

    /// <summary>module-info.java with <c>requires module;</c> added after its last requires (or at the start of its body).</summary>
    internal static string RequireModule(string text, string module)
    {
        var code = JavaSource.Code(text);
        if (Regex.IsMatch(code, @"\brequires\s+(transitive\s+|static\s+)*" + Regex.Escape(module) + @"\s*;"))
        {
            return text;
        }
        var newline = JavaSource.Newline(text);
        var requires = Regex.Matches(code, @"\brequires\s+[\w.\s]+;");
        if (requires.Count > 0)
        {
            var last = requires[^1];
            var indent = JavaSource.IndentAt(text, last.Index);
            return text.Insert(last.Index + last.Length, newline + indent + "requires " + module + ";");
        }
        var open = code.IndexOf('{');
        return open < 0 ? text : text.Insert(open + 1, newline + "    requires " + module + ";");
    }

    /// <summary>The pom with the org.openjfx artifact added beside its javafx-controls, at the same version.</summary>
    internal static string AddToPom(string text, string artifact)
    {
        if (text.Contains("<artifactId>" + artifact + "</artifactId>", StringComparison.Ordinal))
        {
            return text;
        }
        var controls = PomControls().Match(text);
        if (!controls.Success)
        {
            return text;
        }
        var indent = JavaSource.IndentAt(text, controls.Index);
        var newline = JavaSource.Newline(text);
        // The new dependency is a copy of the javafx-controls one (its version, classifier and
        // scope), with the artifact changed.
        var copy = controls.Value.Replace("<artifactId>javafx-controls</artifactId>", "<artifactId>" + artifact + "</artifactId>", StringComparison.Ordinal);
        return text.Insert(controls.Index + controls.Length, newline + indent + copy);
    }

    /// <summary>The Gradle build with the module added to the JavaFX plugin's modules list.</summary>
    internal static string AddToGradle(string text, string module)
    {
        var modules = GradleModules().Match(text);
        if (!modules.Success || modules.Groups["list"].Value.Contains("'" + module + "'") || modules.Groups["list"].Value.Contains('"' + module + '"'))
        {
            return text;
        }
        var list = modules.Groups["list"];
        var quote = list.Value.Contains('\'') ? "'" : "\"";
        var insert = (list.Value.Trim().Length > 0 ? ", " : "") + quote + module + quote;
        var end = list.Index + list.Value.TrimEnd().Length;
        return text.Insert(end, insert);
    }

    private static void Edit(string path, IDocumentService? documents, Func<string, string> change)
    {
        var document = documents?.Documents.FirstOrDefault(d => string.Equals(d.FilePath, path, StringComparison.Ordinal));
        var text = document?.Text ?? File.ReadAllText(path);
        var changed = change(text);
        if (changed == text)
        {
            return;
        }
        if (document is null || !document.ReplaceText(changed))
        {
            File.WriteAllText(path, changed, new UTF8Encoding(false));
        }
    }

    [GeneratedRegex(@"<dependency>\s*<groupId>org\.openjfx</groupId>\s*<artifactId>javafx-controls</artifactId>.*?</dependency>", RegexOptions.Singleline)]
    private static partial Regex PomControls();

    [GeneratedRegex(@"\bmodules\s*(?:=\s*\[|\()(?<list>[^\])\r\n]*)[\])]")]
    private static partial Regex GradleModules();
}
