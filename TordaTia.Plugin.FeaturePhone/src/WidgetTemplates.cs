/*
 * Offers the project templates for feature-phone widgets: one in plain HTML, CSS and JavaScript,
 * and one for each Framework value. The plain one writes embedded assets straight into the project
 * folder. A framework one runs create-vite through npx, then ApplyVite swaps the generated starter
 * page for the widget's files and sets a relative base, then npm adds the type package. Both write
 * the widget manifest and an icon through WriteWidget. Asset reads embedded resources and Write
 * writes them with LF line endings, while the project name passes through HtmlTitle for HTML and
 * CodeTitle for source code.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using TordaTia.Sdk;

namespace TordaTia.Plugin.FeaturePhone;

/// <summary>
/// A new Cloud Phone widget: in plain HTML, CSS and JS the folder serves as
/// it lies. With Vite's template the generator's welcome page moves out and
/// what the widget needs is put in its place.
/// </summary>
internal static partial class WidgetTemplates
{
    /// <summary>
    /// All the templates share this category.
    /// </summary>
    public const string Category = "Feature Phone/Cloud Phone";

    /// <summary>The create-vite version the framework templates come from.</summary>
    internal const string CreateVite = "9.3.1";
    /// <summary>
    /// The same pinned version goes to the npm install and to the command shown when that install
    /// fails.
    /// </summary>
    internal const string CloudPhoneTypes = "1.0.2";

    public static IEnumerable<ProjectTemplate> All()
    {
        yield return new ProjectTemplate(
            "featurephone.cloudphone.plain",
            "Cloud Phone Widget",
            Category,
            CreatePlainAsync)
        {
            Description = "A Cloud Phone widget in plain HTML, CSS and JavaScript, with the D-pad, an options menu on the left soft key and back on the right",
            Icon = ProjectTemplateIcon.Page,
            Badge = "JS",
            DefaultName = "Widget",
            Order = 0,
        };

        // The plain template is Order 0, and framework templates follow as 1, 2, 3 in enum order,
        // with ids such as "featurephone.cloudphone.vue".
        var order = 1;
        foreach (var framework in Enum.GetValues<Framework>())
            yield return new ProjectTemplate(
                "featurephone.cloudphone." + framework.ToString().ToLowerInvariant(),
                $"Cloud Phone Widget ({framework})",
                Category,
                (request, output, cancellationToken) => CreateViteAsync(framework, request, output, cancellationToken))
            {
                Description = $"A Cloud Phone widget from Vite's {framework} and TypeScript template (create-vite {CreateVite}), with the D-pad, the soft keys and Cloud Phone's types",
                Icon = ProjectTemplateIcon.Page,
                Badge = "TS",
                DefaultName = framework + "Widget",
                Order = order++,
            };
    }

    internal static Task<ProjectTemplateResult> CreatePlainAsync(ProjectTemplateRequest request, IOutputPane output, CancellationToken cancellationToken)
    {
        var directory = request.ProjectDirectory;
        Directory.CreateDirectory(directory);
        // Encoded for HTML before it replaces __TITLE__, so "A&B" becomes "A&amp;B".
        var title = HtmlTitle(request.Name);

        Write(directory, "index.html", Asset("index.html").Replace("__TITLE__", title));
        Write(directory, "style.css", Asset("style.css"));
        Write(directory, "keypad.js", Asset("keypad.js"));
        Write(directory, "app.js", Asset("app.js"));
        // No output folder is given because these files are served as they lie; the Vite path
        // passes "dist".
        WriteWidget(directory, request.Name, output: null);
        output.WriteLine($"Made the Cloud Phone widget {request.Name}. Run (Ctrl+F5) previews it at Cloud Phone's screen sizes.");
        // The result carries the path of app.js.
        return Task.FromResult(new ProjectTemplateResult(true, Path.Combine(directory, "app.js")));
    }

    internal static async Task<ProjectTemplateResult> CreateViteAsync(Framework framework, ProjectTemplateRequest request, IOutputPane output, CancellationToken cancellationToken)
    {
        // npm is looked up only when npx was found, so one null check covers either tool missing.
        var npx = Tools.Find("npx");
        var npm = npx is null ? null : Tools.Find("npm");
        if (npm is null)
        {
            output.WriteLine("npm wasn't found, so Vite's generator can't run. npm comes with Node.js: install it from https://nodejs.org.");
            return new ProjectTemplateResult(false);
        }

        var directory = request.ProjectDirectory;
        // create-vite makes the project folder itself, so it runs in the parent with the folder's
        // name as its argument.
        var parent = Path.GetDirectoryName(directory)!;
        Directory.CreateDirectory(parent);
        // Svelte, for example, gives the template name "svelte-ts".
        var kind = framework.ToString().ToLowerInvariant() + "-ts";

        // create-vite writes the project into a folder of this name under the parent.
        var arguments = new[] { "--yes", "create-vite@" + CreateVite, Path.GetFileName(directory), "--template", kind, "--no-interactive", "--no-immediate" };
        if (await ProcessRunner.RunAsync(npx, arguments, parent, output, cancellationToken) != 0)
        {
            output.WriteLine("create-vite didn't finish; see its output above.");
            return new ProjectTemplateResult(false);
        }

        // Runs only after create-vite succeeded, because it edits the files that create-vite
        // wrote.
        ApplyVite(framework, directory, request.Name, output);

        // A failed install isn't fatal: the template still succeeds, and the message gives the
        // command to run by hand.
        if (await ProcessRunner.RunAsync(npm, ["install", "--save-dev", "@cloudmosa-inc/cloudphone-types@" + CloudPhoneTypes], directory, output, cancellationToken) != 0)
            output.WriteLine($"npm didn't finish; run 'npm install --save-dev @cloudmosa-inc/cloudphone-types@{CloudPhoneTypes}' in {directory} (or Tools › Node.js › Install Dependencies) once the folder is open.");

        return new ProjectTemplateResult(true, Path.Combine(directory, "src", AppFile(framework)));
    }

    /// <summary>
    /// The default arm stands for Svelte, so a new Framework member would get the Svelte file
    /// names.
    /// </summary>
    private static string AppFile(Framework framework) => framework switch
    {
        Framework.React => "App.tsx",
        Framework.Vue => "App.vue",
        _ => "App.svelte",
    };

    /// <summary>
    /// The framework's own main stylesheet is overwritten with the embedded style.css, under the
    /// name that framework's starter uses.
    /// </summary>
    private static string StyleFile(Framework framework) => framework switch
    {
        Framework.React => "index.css",
        Framework.Vue => "style.css",
        _ => "app.css",
    };

    internal static void ApplyVite(Framework framework, string directory, string name, IOutputPane output)
    {
        // Vite's welcome page: the phone's not that big.
        foreach (var @file in new[]
        {
            "src/App.css", "src/assets/hero.png", "src/assets/react.svg", "src/assets/vue.svg",
            "src/assets/svelte.svg", "src/assets/vite.svg", "public/icons.svg",
            "src/components/HelloWorld.vue", "src/lib/Counter.svelte",
        }.Select(f => Path.Combine(directory, f)))
            if (File.Exists(@file)) File.Delete(@file);

        // A folder is removed only once it is empty, so a folder still holding files after the
        // deletions stays.
        foreach (var folder in new[] { "src/assets", "src/components", "src/lib" }.Select(f => Path.Combine(directory, f))
                     .Where(d => Directory.Exists(d) && !Directory.EnumerateFileSystemEntries(d).Any()))
            Directory.Delete(folder);

        // The stripped name is what goes into source code, for example Tom's "App" becomes Toms
        // App.
        var title = CodeTitle(name);
        Write(directory, Path.Combine("src", AppFile(framework)), Asset(AppFile(framework)).Replace("__TITLE__", title));
        Write(directory, Path.Combine("src", StyleFile(framework)), Asset("style.css"));
        Write(directory, Path.Combine("src", "keypad.ts"), Asset("keypad.ts"));

        // Cloud Phone's own APIs are in the static type layer; this reference is what puts them in reach.
        Write(directory, Path.Combine("src", "cloudphone.d.ts"), """
            // Cloud Phone's own APIs (navigator.hasFeature, navigator.volumeManager, the back event), from CloudMosa.
            /// <reference types="@cloudmosa-inc/cloudphone-types" />

            """);

        // Only the first title element is replaced; Singleline lets it span lines, and the lazy
        // match stops at the first closing tag. Without index.html this step is skipped silently.
        var html = Path.Combine(directory, "index.html");
        if (File.Exists(html))
            File.WriteAllText(html, TitleElement().Replace(File.ReadAllText(html), "<title>" + HtmlTitle(name) + "</title>", 1));

        var config = Path.Combine(directory, "vite.config.ts");
        var defaults = File.Exists(config) ? File.ReadAllText(config) : "";
        // Without the marker, or without a config file (read as ""), nothing is changed and the
        // user is told what to set.
        if (defaults.Contains("defineConfig({", StringComparison.Ordinal))
            File.WriteAllText(config, ViteBase(defaults));
        else
            output.WriteLine("vite.config.ts wasn't as expected: set base: './' in it, so the widget works at any path of its address.");

        // "dist" is passed as the output folder because the Vite project's build goes there, not
        // to the project root.
        WriteWidget(directory, name, output: "dist");
    }

    /// <summary>Adds base './' after defineConfig's opening brace, leaving the rest of the config as create-vite wrote it.</summary>
    internal static string ViteBase(string config)
    {
        // ApplyVite calls this only when the marker is present. For "defineConfig({\n  plugins:
        // [react()],\n})" the comment and "base: './'," go in right after the brace, before the
        // plugins line.
        var at = config.IndexOf("defineConfig({", StringComparison.Ordinal) + "defineConfig({".Length;
        return config[..at] + "\n  // Relative paths, so the widget works at any path of its address.\n  base: './'," + config[at..];
    }

    private static void WriteWidget(string directory, string name, string? output)
    {
        Write(directory, "cloudphone.json", Widget.Json(name, null, output));
        File.WriteAllBytes(Path.Combine(directory, "icon.png"), Png.WidgetIcon());
    }

    /// <summary>
    /// HTML-encoded, so "&lt;My&gt;" becomes "&amp;lt;My&amp;gt;".
    /// </summary>
    internal static string HtmlTitle(string name) => WebUtility.HtmlEncode(name);

    /// <summary>The widget's name, cut down to what can sit in a double-quoted string, a backtick string and doc comments.</summary>
    internal static string CodeTitle(string name) => new([.. name.Where(c => c is not ('"' or '&' or '\'' or '<' or '>' or '`' or '{' or '}'))]);

    internal static string Asset(string name)
    {
        // Resources are looked up as "assets/" plus the name; a missing one throws instead of
        // writing an empty file.
        using var stream = typeof(WidgetTemplates).Assembly.GetManifestResourceStream("assets/" + name)
            ?? throw new InvalidOperationException($"The plugin's {name} is missing.");
        using var reader = new StreamReader(stream, Encoding.UTF8);
        // Line endings are made LF; Write does the same for text built elsewhere.
        return reader.ReadToEnd().Replace("\r\n", "\n");
    }

    private static void Write(string directory, string relative, string text)
    {
        var path = Path.Combine(directory, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // UTF-8 without a byte-order mark; an existing file is overwritten.
        File.WriteAllText(path, text.Replace("\r\n", "\n"), new UTF8Encoding(false));
    }

    /// <summary>
    /// Used only by ApplyVite to replace the title in the generated index.html.
    /// </summary>
    [GeneratedRegex("<title>.*?</title>", RegexOptions.Singleline)]
    private static partial Regex TitleElement();

    /// <summary>
    /// Declaration order sets the framework templates' Order values and their place in the list.
    /// </summary>
    internal enum Framework { React, Vue, Svelte }
}
