/*
 * Builds the shell's own options pages and hands each to the registry paired with a
 * DelegateOptionValues that maps every option id to a getter and a setter on IdeSettings. Register
 * runs top to bottom: it first assembles the Environment list, where Product.Current decides which
 * entries appear. It then adds Environment, then Plugins if the product supports plugins, then
 * Terminal and Text Editor. The getters and setters are lambdas that read and write the settings
 * object passed in, so edits made through the pages land directly on that object.
 */
using System.Collections.Generic;
using TordaTia.Core;
using TordaTia.Sdk;

namespace TordaTia.Studio;

/// <summary>
/// The settings the shell itself knows how to read and write: the colour theme, what
/// restores on launch, update checks, plugins, the terminal and the text editor.
/// </summary>
static class BuiltInOptions
{
    /// <summary>
    /// Each registry.Add call pairs a page with its values object; the string id given to each
    /// option must match the key passed to Bind, or that option has no getter or setter behind it.
    /// </summary>
    public static void Register(OptionsRegistry registry, IdeSettings settings)
    {
        // Product.Current's flags decide which optional Environment entries and pages exist, and
        // its Name appears in one label.
        var product = Product.Current;

        // A List rather than an array, because entries are appended conditionally below and the
        // page receives ToArray() once the set is final.
        var environment = new List<OptionDefinition>
        {
            new ChoiceOption(
                "theme",
                "Color theme",
                new[] { "System", "Light", "Dark" })
            {
                // The theme choice is always present, unlike the folder and project entries added
                // below.
                Description = "System follows your computer's light or dark mode."
            }
        };

        // Only where the product opens folders.
        if (product.Folders)
        {
            // Products without folders get no reopen entry at all, rather than a disabled one.
            environment.Add(new BoolOption(
                "reopenWorkspace",
                "Reopen the last folder on startup",
                false));
        }

        // Always added; only its description wording depends on whether the product opens folders.
        environment.Add(new BoolOption(
            "restoreDocuments",
            "Restore open documents",
            false)
        {
            Description = product.Folders
                ? "Reopens the files that were open when the folder was last closed."
                : "Reopens the files that were open when it was last closed."
        });

        // Only where the product builds projects.
        if (product.Building)
        {
            // Shown only for products that build projects; the binding for its key below is
            // registered either way.
            environment.Add(new BoolOption(
                "newProjectOnStartup",
                "Show New Project when starting without a folder",
                false)
            {
                Description = "When MelvoDex starts with no folder to open, "
                    + "File › New › Project appears so you can create one. Cancel leaves "
                    + "the Start Page."
            });
        }

        // The label embeds the product name, so each product shows its own name here.
        environment.Add(new BoolOption(
            "checkForAppUpdates",
            $"Check for updates to {product.Name}",
            true)
        {
            Description = "When it starts and once a day, a release looks for a newer one; the "
                + "status bar says when there is one. Help › Check for Updates… looks now."
        });

        // The values object binds all five Environment keys even when the conditional options were
        // left out of the page. The theme getter maps any stored value other than "Dark" or
        // "Light", including null, to "System", so an unknown value such as "Blue" shows as
        // System. The setter stores the chosen string as given. The bool setters unbox directly,
        // so each value must arrive as a boxed bool.
        registry.Add(
            new OptionsPage("Environment", environment.ToArray()),
            new DelegateOptionValues()
                .Bind("theme", () => settings.Theme is "Dark" or "Light" ? settings.Theme : "System",
                    value => settings.Theme = (string)value)
                .Bind("reopenWorkspace", () => settings.ReopenLastWorkspace,
                    value => settings.ReopenLastWorkspace = (bool)value)
                .Bind("restoreDocuments", () => settings.RestoreDocuments,
                    value => settings.RestoreDocuments = (bool)value)
                .Bind("newProjectOnStartup", () => settings.ShowNewProjectOnStartup,
                    value => settings.ShowNewProjectOnStartup = (bool)value)
                .Bind("checkForAppUpdates", () => settings.CheckForAppUpdates,
                    value => settings.CheckForAppUpdates = (bool)value));

        // Both the Plugins page and its bindings exist only when the product supports plugins.
        if (Product.Current.Plugins)
        {
            // The feed setter trims surrounding whitespace, so "  feed.json " is stored as
            // "feed.json"; the update-check flag is stored separately from the application's own
            // update check.
            registry.Add(
                new OptionsPage(
                    "Plugins",
                    new StringOption("galleryFeed", "Gallery feed", "")
                    {
                        Browse = PathKind.File,
                        Placeholder = "https://… or a feed file",
                        Description = "A JSON feed listing plugin packages to install "
                            + "from the Gallery tab of the Plugins window."
                    },
                    new BoolOption(
                        "checkForUpdates",
                        "Check for plugin updates when MelvoDex starts",
                        true)),
                new DelegateOptionValues()
                    .Bind("galleryFeed", () => settings.PluginGalleryFeed,
                        v => settings.PluginGalleryFeed = ((string)v).Trim())
                    .Bind("checkForUpdates", () => settings.CheckForPluginUpdates,
                        v => settings.CheckForPluginUpdates = (bool)v));
        }

        // The bindings below capture this local, so they read and write through the object fetched
        // here rather than looking up settings.Terminal again on each call.
        var terminal = settings.Terminal;
        // Number options exchange values as double. Font size is passed through as a double.
        // Scrollback is an int, so the getter widens it and the setter rounds with Math.Round,
        // which rounds halves to even: 4999.5 becomes 5000 and 5000.5 also becomes 5000. The casts
        // unbox, so a value handed back as anything other than a boxed double would throw
        // InvalidCastException. The shell path is trimmed before it is stored.
        registry.Add(
            new OptionsPage(
                "Terminal",
                new StringOption("shell", "Shell", "")
                {
                    Browse = PathKind.File,
                    Placeholder = "The first one found (PowerShell, bash…)",
                    Description = "The program new terminals run. The Terminal window lists "
                        + "the shells it found."
                },
                new NumberOption("fontSize", "Font size", 13, 8, 40),
                new NumberOption("scrollback", "Scrollback lines", 5000, 100, 100_000)),
            new DelegateOptionValues()
                .Bind("shell", () => terminal.Shell, value => terminal.Shell = ((string)value).Trim())
                .Bind("fontSize", () => terminal.FontSize, value => terminal.FontSize = (double)value)
                .Bind("scrollback", () => (double)terminal.Scrollback, value => terminal.Scrollback = (int)System.Math.Round((double)value)));

        // Held in a local for the same reason as terminal: every editor binding works on this one
        // object.
        var editor = settings.Editor;
        // Sixteen options on one page. Tab size is an int and uses the same widen-then-round
        // conversion as scrollback, so 4.5 is stored as 4 and 5.5 as 6. The exclusion list for
        // auto-closing is kept as a single trimmed string, exactly as typed apart from outer
        // spaces, so any splitting on commas happens wherever it is read. Bind calls need not
        // follow the page's order, since each is matched by its key.
        registry.Add(
            new OptionsPage(
                "Text Editor",
                new NumberOption("fontSize", "Font size", 14, 8, 40),
                new NumberOption("tabSize", "Tab size", 4, 1, 16)
                {
                    Description = "Files indented with tabs keep using tabs."
                },
                new BoolOption("wordWrap", "Word wrap", false),
                new BoolOption("showWhitespace", "Show whitespace", false),
                new BoolOption("highlightCurrentLine", "Highlight the current line", false),
                new BoolOption("highlightMatchingBrackets", "Highlight matching brackets", false),
                new BoolOption("autoClosePairs", "Auto-close brackets and quotes", true)
                {
                    Description = "Typing ( [ { or a quote adds its closing one; typing the "
                        + "closing one next to it moves past it, and Backspace between an empty "
                        + "pair deletes both."
                },
                new StringOption("autoClosePairsExcept", "Not in these languages", "")
                {
                    Placeholder = "markdown, .txt",
                    Description = "Languages where brackets and quotes aren't closed: their "
                        + "names or file extensions, separated by commas."
                },
                new BoolOption("completeTags", "Complete tags", true)
                {
                    Description = "In XML and HTML files: typing a start tag adds its end tag, "
                        + "\"</\" finishes the open element's end tag, and renaming a tag renames "
                        + "its partner."
                },
                new BoolOption("semanticHighlighting", "Semantic highlighting", false)
                {
                    Description = "Colour names by what the language server says they are: "
                        + "types, methods, parameters, fields… Deprecated ones are struck through."
                },
                new BoolOption("inlayHints", "Inlay hints", false)
                {
                    Description = "Parameter names before arguments and inferred types, shown "
                        + "inside the code without being part of it."
                },
                new BoolOption("inheritanceMarkers", "Inheritance markers", false)
                {
                    Description = "Arrows in the margin beside what overrides or implements "
                        + "something (up) and what is overridden or implemented (down). Click "
                        + "one to go there."
                },
                new BoolOption("codeFolding", "Code folding", false)
                {
                    Description = "Collapse classes, methods and other blocks from the margin "
                        + "(Edit › Outlining)."
                },
                new BoolOption("showBreadcrumbs", "Show breadcrumbs", false)
                {
                    Description = "A bar above the editor showing where the caret is: class, method…"
                }),
            new DelegateOptionValues()
                .Bind("fontSize", () => editor.FontSize, value => editor.FontSize = (double)value)
                .Bind("tabSize", () => (double)editor.TabSize, value => editor.TabSize = (int)System.Math.Round((double)value))
                .Bind("wordWrap", () => editor.WordWrap, value => editor.WordWrap = (bool)value)
                .Bind("showWhitespace", () => editor.ShowWhitespace, value => editor.ShowWhitespace = (bool)value)
                .Bind("highlightCurrentLine", () => editor.HighlightCurrentLine, value => editor.HighlightCurrentLine = (bool)value)
                .Bind("highlightMatchingBrackets", () => editor.HighlightMatchingBrackets, value => editor.HighlightMatchingBrackets = (bool)value)
                .Bind("completeTags", () => editor.CompleteTags, value => editor.CompleteTags = (bool)value)
                .Bind("autoClosePairs", () => editor.AutoClosePairs, value => editor.AutoClosePairs = (bool)value)
                .Bind("autoClosePairsExcept", () => editor.AutoClosePairsExcept, value => editor.AutoClosePairsExcept = ((string)value).Trim())
                .Bind("semanticHighlighting", () => editor.SemanticHighlighting, value => editor.SemanticHighlighting = (bool)value)
                .Bind("inlayHints", () => editor.InlayHints, value => editor.InlayHints = (bool)value)
                .Bind("inheritanceMarkers", () => editor.InheritanceMarkers, value => editor.InheritanceMarkers = (bool)value)
                .Bind("codeFolding", () => editor.CodeFolding, value => editor.CodeFolding = (bool)value)
                .Bind("showBreadcrumbs", () => editor.ShowBreadcrumbs, value => editor.ShowBreadcrumbs = (bool)value));
    }
}
