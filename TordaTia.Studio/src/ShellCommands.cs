/*
 * Builds the IDE's command table. Register takes the Ide, reads its command registry, document
 * service and file picker, and adds one CommandDefinition per action. Each definition carries its
 * menu placement, group, order, gesture and usually a CanExecute predicate. Flags on the current
 * product decide which commands exist at all, so a command whose flag is off is never registered
 * rather than shown disabled. Git, test, debug, device, solution-file and the remaining window and
 * help commands are registered by private helpers that Register calls in a fixed sequence. The
 * handlers and predicates capture services rather than snapshots, so they read the active
 * document, workspace root and busy flags each time they run. ApplyTheme and Variant turn a saved
 * theme name into an Avalonia theme variant.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using Avalonia.Styling;
using Dock.Model;
using Dock.Model.Core;
using TordaTia.Core;
using TordaTia.Sdk;
using TordaTia.Studio;
using TordaTia.Studio.Services;
using TordaTia.Studio.Services.Debugging;
using TordaTia.Studio.Services.Git;
using TordaTia.Studio.Services.Testing;
using TordaTia.Studio.Services.Lsp;
using TordaTia.Studio.Views;
using TordaTia.Studio.Views.Designer;
using RiverBirch;

namespace TordaTia.Studio;

/// <summary>
/// Registers the IDE's own built-in commands: file operations, editing, the terminal,
/// plugins and help.
/// </summary>
internal static class ShellCommands
{
    /// <summary>
    /// Contact lines handed to the About dialog by help.about. The field is internal, so other code
    /// in the assembly can read it as well.
    /// </summary>
    internal static readonly string[] AboutContacts =
    [
        "Contact: info@vendor.example",
    ];

    /// <summary>
    /// Registers every built-in command on ide.Commands. Git and test commands come before the
    /// build commands, debug or cancel-build commands after them, then language-server, tools,
    /// solution-file and device commands, and RegisterRemainingCommands last.
    /// </summary>
    public static void Register(Ide ide)
    {
        var commands = ide.Commands;
        var documents = ide.Documents;
        var files = ide.Ui.Files;
        // Product flags are read once here. A flag that changes later does not add or remove
        // commands that were already registered.
        var product = TordaTia.Core.Product.Current;

        // Returns null when no document is active, so every editor command written as
        // Editor(documents)?.X() does nothing in that case instead of throwing.
        static AvaloniaEdit.TextEditor? Editor(DocumentService documents) => documents.Active?.Editor;
        // Shared CanExecute for commands that act on the active document; it is false while no
        // document is open.
        static bool HasDocument(DocumentService documents) => documents.Active is not null;

        // File
        commands.Register(new CommandDefinition("file.new", "_New File", () => documents.NewDocument())
        {
            Icon = "new-file", Menu = "File", Group = "open", Order = 0, Gesture = "Ctrl+N", ToolbarMenu = "New"
        });
        // New Project is registered only for products that build. It also stays disabled until at
        // least one project template is loaded.
        if (product.Building)
        {
            commands.Register(new CommandDefinition("file.newProject", "New _Project…", () => ide.NewProjectAsync())
            {
                Icon = "new-project", Menu = "File", Group = "open", Order = 5, Gesture = "Ctrl+Shift+N", ToolbarMenu = "New",
                CanExecute = () => ide.ProjectTemplates.Templates.Count > 0,
            });
        }
        // Multiple selection is allowed. Each chosen file is opened in turn and awaited, in the
        // order the picker returns them. A cancelled picker yields no entries and opens nothing.
        commands.Register(new CommandDefinition("file.open", "_Open File…", async () =>
        {
            var selected = await files.OpenFilesAsync(new OpenFileOptions("Open File") { AllowMultiple = true });
            // OfType<string> drops entries whose LocalPath is null, so only files with a local
            // path reach OpenAsync.
            foreach (var path in selected.Select(f => f.LocalPath).OfType<string>())
            {
                await documents.OpenAsync(path);
            }
        }) { Icon = "open-file", Menu = "File", Group = "open", Order = 10, Gesture = "Ctrl+O", ToolbarMenu = "Open" });
        // Folder commands exist only for products with project folders. Their CanExecute checks
        // Workspace.RootPath to tell whether a folder is open.
        if (product.Folders)
        {
            commands.Register(new CommandDefinition("file.openFolder", "Open Project _Folder…", async () =>
            {
                // The result is null both when the dialog is cancelled and when the chosen folder
                // has no local path; the check below treats the two cases alike.
                var folder = (await files.OpenFolderAsync(new OpenFolderOptions("Open Project Folder")))?.LocalPath;
                if (folder is not null)
                {
                    ide.OpenFolder(folder);
                }
            }) { Icon = "folder", Menu = "File", Group = "open", Order = 20, Gesture = "Ctrl+Shift+O", ToolbarMenu = "Open" });

            // Enabled only while a folder is open, that is, while the workspace has a root path.
            commands.Register(new CommandDefinition("file.closeFolder", "Close Project Fol_der", ide.CloseFolderAsync)
            {
                Menu = "File", Group = "open", Order = 30,
                CanExecute = () => ide.Workspace.RootPath is not null,
            });
        }

        // The active document is read when the command runs, not when it is registered. CanExecute
        // keeps the command off while that value would be null.
        commands.Register(new CommandDefinition("file.save", "_Save", () => documents.SaveAsync(documents.Active))
        {
            Icon = "save", Menu = "File", Group = "save", Order = 40, Gesture = "Ctrl+S", ToolbarText = "Save",
            CanExecute = () => HasDocument(documents)
        });
        commands.Register(new CommandDefinition("file.saveAs", "Save _As…", () => documents.SaveAsAsync(documents.Active))
        {
            Icon = "save-as", Menu = "File", Group = "save", Order = 50,
            CanExecute = () => HasDocument(documents)
        });
        // Save All has no CanExecute, so it stays enabled even with no documents open.
        commands.Register(new CommandDefinition("file.saveAll", "Save A_ll", () => documents.SaveAllAsync(true))
        {
            Icon = "save-all", Menu = "File", Group = "save", Order = 60, Gesture = "Ctrl+Shift+S", ToolbarText = "Save All"
        });
        if (product.Folders)
        {
            // Exporting a template needs an open folder, and the command exists only when the
            // product supports folders.
            commands.Register(new CommandDefinition("file.exportTemplate", "_Export Template…", ide.ExportTemplateAsync)
            {
                Menu = "File", Group = "template", Order = 66, CanExecute = () => ide.Workspace.RootPath is not null,
            });
        }

        commands.Register(new CommandDefinition("file.close", "_Close", () => documents.CloseAsync(documents.Active))
        {
            Icon = "close", Menu = "File", Group = "close", Order = 70, Gesture = "Ctrl+W",
            CanExecute = () => HasDocument(documents)
        });
        // Enabled only while the document service reports a closed document it can bring back.
        commands.Register(new CommandDefinition("file.reopenClosed", "Reopen Closed Docu_ment", documents.ReopenClosedAsync)
        {
            Menu = "File", Group = "close", Order = 75, Gesture = "Ctrl+Shift+T",
            CanExecute = () => documents.CanReopenClosed
        });
        // Exit passes the main window's Close method as the handler and has no CanExecute.
        commands.Register(new CommandDefinition("file.exit", "E_xit", ide.MainWindow.Close)
        {
            Icon = "exit", Menu = "File", Group = "exit", Order = 100
        });

        // Edit
        static void RegisterEditorCommand(ICommandRegistry commands, string id, string title, string gesture,
            string group, int order, System.Action execute, System.Func<bool> canExecute, string? icon = null)
        {
            // Every editor command is filed under Edit with BindGesture set to false. The other
            // registrations here leave BindGesture at its default.
            commands.Register(new CommandDefinition(id, title, execute)
            {
                Menu = "Edit", Group = group, Order = order, Gesture = gesture, BindGesture = false,
                CanExecute = canExecute, Icon = icon
            });
        }

        // Undo and Redo share the undo group at orders 0 and 10. Cut, copy, paste and select-all
        // follow in the clipboard group at 20 to 50.
        RegisterEditorCommand(commands, "edit.undo", "_Undo", "Ctrl+Z", "undo", 0, () => Editor(documents)?.Undo(), () => HasDocument(documents), "undo");
        RegisterEditorCommand(commands, "edit.redo", "_Redo", "Ctrl+Y", "undo", 10, () => Editor(documents)?.Redo(), () => HasDocument(documents), "redo");
        RegisterEditorCommand(commands, "edit.cut", "Cu_t", "Ctrl+X", "clipboard", 20, () => Editor(documents)?.Cut(), () => HasDocument(documents), "cut");
        RegisterEditorCommand(commands, "edit.copy", "_Copy", "Ctrl+C", "clipboard", 30, () => Editor(documents)?.Copy(), () => HasDocument(documents), "copy");
        RegisterEditorCommand(commands, "edit.paste", "_Paste", "Ctrl+V", "clipboard", 40, () => Editor(documents)?.Paste(), () => HasDocument(documents), "paste");
        RegisterEditorCommand(commands, "edit.selectAll", "Select _All", "Ctrl+A", "clipboard", 50, () => Editor(documents)?.SelectAll(), () => HasDocument(documents), "select-all");

        static void OpenSearch(AvaloniaEdit.TextEditor? editor, bool replace)
        {
            // No active editor: the search panel is left untouched.
            if (editor is null)
            {
                return;
            }

            // The replace flag is set before Open so the panel opens in the requested mode.
            // The panel's template is applied before Reactivate, which focuses the search box (the
            // first time in a document the box is made only then).
            editor.SearchPanel.IsReplaceMode = replace;
            editor.SearchPanel.Open();
            editor.SearchPanel.ApplyTemplate();
            editor.SearchPanel.Reactivate();
        }

        // Find and Replace run the same helper and differ only in the replace flag passed to the
        // search panel.
        commands.Register(new CommandDefinition("edit.find", "_Find…", () => OpenSearch(Editor(documents), false))
        {
            Icon = "find", Menu = "Edit", Group = "find", Order = 60, Gesture = "Ctrl+F",
            CanExecute = () => HasDocument(documents)
        });
        commands.Register(new CommandDefinition("edit.replace", "R_eplace…", () => OpenSearch(Editor(documents), true))
        {
            Icon = "replace", Menu = "Edit", Group = "find", Order = 70, Gesture = "Ctrl+H",
            CanExecute = () => HasDocument(documents)
        });
        // The handler dereferences Active with ! and relies on CanExecute having checked that a
        // document is open.
        commands.Register(new CommandDefinition("edit.goToLine", "_Go To Line…", async () =>
        {
            var document = documents.Active!;
            // The prompt shows the document's current line count as the range. For a 120-line file
            // it reads "Line number (1 - 120):".
            var text = await ide.PromptAsync("Go To Line", $"Line number (1 - {document.Editor.Document.LineCount}):");
            // Text that does not parse as an integer is ignored. If the prompt returns null,
            // TryParse also returns false. A parsed number goes to GoToLine unchanged, so any
            // bounds handling is up to that method.
            if (int.TryParse(text, out var line))
            {
                document.GoToLine(line);
            }
        })
        {
            Icon = "go-to-line", Menu = "Edit", Group = "find", Order = 80, Gesture = "Ctrl+G",
            CanExecute = () => HasDocument(documents)
        });
        if (product.Folders)
        {
            // Go To File needs an open folder, because it lists files beneath the workspace root.
            commands.Register(new CommandDefinition("edit.goToFile", "Go To F_ile…", ide.ShowGoToFile)
            {
                Icon = "open-file", Menu = "Edit", Group = "find", Order = 85, Gesture = "Ctrl+P",
                CanExecute = () => ide.Workspace.RootPath is not null,
            });
        }

        // Code navigation commands are registered only when the product flag allows. Each one
        // passes the document that is active when it runs to the intelligence service.
        if (product.CodeNavigation)
        {
            commands.Register(new CommandDefinition("edit.goToDefinition", "Go To _Definition", () => ide.Intelligence.GoToDefinitionAsync(documents.Active))
            {
                Icon = "go-to-definition", Menu = "Edit", Group = "navigate", Order = 86, Gesture = "F12",
                CanExecute = () => HasDocument(documents),
            });
            commands.Register(new CommandDefinition("edit.findReferences", "Find All _References", () => ide.Intelligence.FindReferencesAsync(documents.Active))
            {
                Icon = "find", Menu = "Edit", Group = "navigate", Order = 87, Gesture = "Shift+F12",
                CanExecute = () => HasDocument(documents),
            });
            // Call and type hierarchy go through the same ShowHierarchyAsync call and differ only
            // in the typeHierarchy flag. They share order 87 with Find All References.
            commands.Register(new CommandDefinition("edit.callHierarchy", "View _Call Hierarchy", () => ide.Intelligence.ShowHierarchyAsync(documents.Active, typeHierarchy: false))
            {
                Icon = "outline", Menu = "Edit", Group = "navigate", Order = 87, Gesture = "Shift+Alt+H",
                CanExecute = () => HasDocument(documents),
            });
            commands.Register(new CommandDefinition("edit.typeHierarchy", "View _Type Hierarchy", () => ide.Intelligence.ShowHierarchyAsync(documents.Active, typeHierarchy: true))
            {
                Icon = "outline", Menu = "Edit", Group = "navigate", Order = 87, Gesture = "Shift+Alt+T",
                CanExecute = () => HasDocument(documents),
            });
            commands.Register(new CommandDefinition("edit.parameterInfo", "_Parameter Info", () => ide.Intelligence.ShowParameterInfoAsync(documents.Active))
            {
                Menu = "Edit", Group = "navigate", Order = 89, Gesture = "Ctrl+Shift+Space",
                CanExecute = () => HasDocument(documents),
            });
            // Quick actions, rename and format form the refactor group at orders 91 to 93.
            commands.Register(new CommandDefinition("edit.quickActions", "_Quick Actions and Refactorings…", () => ide.Intelligence.QuickActionsAsync(documents.Active))
            {
                Icon = "lightbulb", Menu = "Edit", Group = "refactor", Order = 91, Gesture = "Ctrl+OemPeriod",
                CanExecute = () => HasDocument(documents),
            });
            commands.Register(new CommandDefinition("edit.renameSymbol", "Re_name Symbol…", () => ide.Intelligence.RenameAsync(documents.Active))
            {
                Icon = "rename", Menu = "Edit", Group = "refactor", Order = 92, Gesture = "F2",
                CanExecute = () => HasDocument(documents),
            });
            commands.Register(new CommandDefinition("edit.formatDocument", "Format Docu_ment", () => ide.Intelligence.FormatDocumentAsync(documents.Active))
            {
                Icon = "format", Menu = "Edit", Group = "refactor", Order = 93, Gesture = "Shift+Alt+F",
                CanExecute = () => HasDocument(documents),
            });
        }

        if (product.Completion)
        {
            // Word completion has its own product flag, separate from navigation. It sits in the
            // navigate group at order 88, between the hierarchy commands and Parameter Info.
            commands.Register(new CommandDefinition("edit.completeWord", "Complete _Word", () => ide.Intelligence.ShowCompletionAsync(documents.Active))
            {
                Menu = "Edit", Group = "navigate", Order = 88, Gesture = "Ctrl+Space",
                CanExecute = () => HasDocument(documents),
            });
        }

        // Comments or uncomments every non-blank line touched by the selection, using the
        // document's line-comment prefix. Documents without a prefix are left unchanged, and
        // CanExecute already disables the command for them.
        void ToggleLineComment(EditorDocument document)
        {
            var prefix = document.LineComment;
            if (prefix is null)
            {
                return;
            }

            var editor = document.Editor;
            var text = editor.Document;
            // The first and last lines come from the selection's start and end offsets. An empty
            // selection gives the same line for both.
            var first = text.GetLineByOffset(editor.SelectionStart);
            var last = text.GetLineByOffset(editor.SelectionStart + editor.SelectionLength);

            // A selection ending at the start of a line doesn't include that line.
            if (last.LineNumber > first.LineNumber && editor.SelectionStart + editor.SelectionLength == last.Offset)
            {
                // This cannot be null, because last has a higher line number than first, so a
                // previous line exists.
                last = last.PreviousLine!;
            }

            // Builds the inclusive range of line numbers from first to last. Blank or
            // whitespace-only lines are left out, so they never block uncommenting and never
            // receive a prefix.
            var lines = Enumerable.Range(first.LineNumber, last.LineNumber - first.LineNumber + 1)
                .Select(text.GetLineByNumber)
                .Where(line => !string.IsNullOrWhiteSpace(text.GetText(line)))
                .ToList();
            // A selection made only of blank lines changes nothing.
            if (lines.Count == 0)
            {
                return;
            }

            // Uncommenting happens only when every remaining line starts with the prefix after its
            // leading whitespace. In a mixed selection every line is commented, so lines already
            // commented get a second prefix.
            var allCommented = lines.All(line => text.GetText(line).TrimStart().StartsWith(prefix, System.StringComparison.Ordinal));
            static int Indent(string line) => line.Length - line.TrimStart().Length;
            // The smallest indentation among the lines sets one shared insert column. With prefix
            // "//", the lines "    a" and "        b" become "    // a" and "    //     b".
            var column = lines.Min(line => Indent(text.GetText(line)));

            // RunUpdate groups all the edits into one document update. In AvaloniaEdit this makes
            // the whole toggle a single undo step.
            using (text.RunUpdate())
            {
                foreach (var line in lines)
                {
                    // line.Offset belongs to an AvaloniaEdit DocumentLine, which follows earlier
                    // insertions and removals. So each edit lands on its own line even after the
                    // lines above it have changed length.
                    var content = text.GetText(line);
                    if (allCommented)
                    {
                        var indent = Indent(content);
                        // Removes the prefix plus one following space if present. With prefix
                        // "//": "  // x" has indent 2 and a space at index 4, so 3 characters go
                        // and "  x" remains. "  //x" loses only 2. The length check covers a line
                        // that ends right after the prefix.
                        var removal = prefix.Length + (content.Length > indent + prefix.Length && content[indent + prefix.Length] == ' ' ? 1 : 0);
                        text.Remove(line.Offset + indent, removal);
                    }
                    else
                    {
                        // Inserts the prefix and one space at the shared column, not at each
                        // line's own indentation.
                        text.Insert(line.Offset + column, prefix + " ");
                    }
                }
            }
        }

        // CanExecute requires a comment prefix, which implies an active document, so the ! in the
        // handler is backed by it.
        commands.Register(new CommandDefinition("edit.toggleComment", "Toggle Line C_omment", () => ToggleLineComment(documents.Active!))
        {
            Icon = "comment", Menu = "Edit", Group = "format", Order = 90, Gesture = "Ctrl+OemQuestion",
            CanExecute = () => documents.Active?.LineComment is not null
        });
        // The outlining commands need the active document to have folding. This one and Expand All
        // are static calls on CodeIntelligence, while Collapse to Definitions goes through the
        // instance service.
        commands.Register(new CommandDefinition("edit.toggleOutlining", "_Toggle Outlining Expansion", () => CodeIntelligence.ToggleOutlining(documents.Active!))
        {
            Menu = "Edit/Outlining", Group = "outlining", Order = 95, Gesture = "Ctrl+M",
            CanExecute = () => documents.Active?.Folding is not null
        });
        if (product.CodeNavigation)
        {
            commands.Register(new CommandDefinition("edit.collapseToDefinitions", "_Collapse to Definitions", () => ide.Intelligence.CollapseToDefinitions(documents.Active!))
            {
                Menu = "Edit/Outlining", Group = "outlining", Order = 96,
                CanExecute = () => documents.Active?.Folding is not null
            });
        }

        commands.Register(new CommandDefinition("edit.expandAllOutlining", "_Expand All", () => CodeIntelligence.ExpandAllOutlining(documents.Active!))
        {
            Menu = "Edit/Outlining", Group = "outlining", Order = 97,
            CanExecute = () => documents.Active?.Folding is not null
        });

        // View
        commands.Register(new CommandDefinition("view.commandPalette", "Command _Palette…", ide.ShowCommandPalette)
        {
            Icon = "command-palette", Menu = "View", Group = "palette", Order = 900, Gesture = "Ctrl+Shift+P"
        });
        // View Code is enabled in two cases. The first is an active designer that has code
        // attached.
        commands.Register(new CommandDefinition("view.viewCode", "View _Code", ide.ShowCodeAsync)
        {
            Icon = "code", Menu = "View", Group = "preview", Order = 835, Gesture = "F7",
            CanExecute = () =>
            {
                // A designer that has code wins at once, even when no text document is active.
                if (ide.ActiveDesigner is { Code: not null })
                {
                    return true;
                }

                // A document whose UI-framework codebehind sits in another file.
                return documents.Active?.FilePath is { } path &&
                    ide.UiFrameworks.Find(path) is (var ui, var file) &&
                    ui.FindCodeFile(file) is { } code &&
                    !string.Equals(code, path, System.StringComparison.OrdinalIgnoreCase);
            }
        });
        // View Designer is enabled whenever some registered UI framework recognises the active
        // file's path.
        commands.Register(new CommandDefinition("view.viewDesigner", "View Desi_gner", ide.ShowDesignerAsync)
        {
            Icon = "designer", Menu = "View", Group = "preview", Order = 840, Gesture = "Shift+F7",
            CanExecute = () => documents.Active?.FilePath is { } path && ide.UiFrameworks.Find(path) is not null
        });
        if (product.Preview)
        {
            // ShowPreview is synchronous, so the handler wraps it with a completed Task. Whether
            // the command is enabled depends on ShowPreviewCommand being set.
            commands.Register(new CommandDefinition("view.openPreview", "Open Pre_view", () => { ide.ShowPreview(); return Task.CompletedTask; })
            {
                Icon = "preview", Menu = "View", Group = "preview", Order = 850, Gesture = "Ctrl+Shift+V",
                CanExecute = () => ide.ShowPreviewCommand is not null
            });
            // Preview to the side shows the dock panel with id "preview". It is enabled only while
            // ShowPreviewSideCommand is set.
            commands.Register(new CommandDefinition("view.openPreviewToSide", "Open Preview to the _Side", () => { ide.Dock.Show("preview"); return Task.CompletedTask; })
            {
                Icon = "split-horizontal", Menu = "View", Group = "preview", Order = 860,
                CanExecute = () => ide.ShowPreviewSideCommand is not null
            });
        }

        commands.Register(new CommandDefinition("view.startPage", "_Start Page", () => ide.Dock.ShowStartPage())
        {
            Icon = "home", Menu = "View", Group = "palette", Order = 910
        });

        // Changes the editor font size by delta, clamped to 8..40, then saves the settings,
        // reapplies them to open documents and reports the new size. At 40, zooming in still saves
        // and reports 40.
        void Zoom(int delta)
        {
            var settings = ide.Settings.Current.Editor;
            settings.FontSize = System.Math.Clamp(settings.FontSize + delta, 8, 40);
            ide.Settings.Save();
            documents.ApplySettings();
            ide.SetStatus($"Editor font size: {settings.FontSize}");
        }

        commands.Register(new CommandDefinition("view.zoomIn", "Zoom _In", () => Zoom(1))
        { Icon = "zoom-in", Menu = "View", Group = "zoom", Order = 1000, Gesture = "Ctrl+OemPlus" });
        commands.Register(new CommandDefinition("view.zoomOut", "Zoom _Out", () => Zoom(-1))
        { Icon = "zoom-out", Menu = "View", Group = "zoom", Order = 1010, Gesture = "Ctrl+OemMinus" });

        // The toggle reads the theme actually in use, not the stored name. A "Default" setting
        // that currently resolves to dark therefore switches to "Light".
        commands.Register(new CommandDefinition("view.toggleTheme", "Toggle _Dark Theme", () =>
        {
            var dark = Application.Current!.ActualThemeVariant == ThemeVariant.Dark;
            ide.Settings.Current.Theme = dark ? "Light" : "Dark";
            ide.Settings.Save();
            ApplyTheme(ide.Settings.Current.Theme);
        }) { Icon = "theme", Menu = "View", Group = "theme", Order = 1100 });

        // Git commands need both folder support and Git support in the product.
        if (product.Folders && product.Git)
        {
            RegisterGitCommands(ide);
        }

        if (product.Testing)
        {
            RegisterTestCommands(ide);
        }

        var build = ide.Build;

        // Build
        if (product.Building)
        {
            // Build and Clean are disabled while a build is running or a debug session is active.
            commands.Register(new CommandDefinition("build.build", "_Build", build.BuildAsync)
            {
                Icon = "build", Menu = "Build", Order = 0, Gesture = "Ctrl+Shift+B", ToolbarText = "Build",
                CanExecute = () => !build.IsBusy && !ide.Debug.IsActive
            });
            commands.Register(new CommandDefinition("build.clean", "_Clean", build.CleanAsync)
            {
                Icon = "clean", Menu = "Build", Order = 10,
                CanExecute = () => !build.IsBusy && !ide.Debug.IsActive
            });
        }

        // When debugging is available, its Stop command covers running builds too. Otherwise a
        // separate Cancel Build is added if the product builds. With neither flag there is no
        // cancel command.
        if (product.Debugging)
        {
            RegisterDebugCommands(ide);
        }
        else if (product.Building)
        {
            commands.Register(new CommandDefinition("build.cancel", "Ca_ncel Build", build.Stop)
            {
                Icon = "stop", Menu = "Build", Order = 20, CanExecute = () => build.IsBusy
            });
        }

        if (product.LanguageServers)
        {
            // Restarts the language servers for the documents open at that moment, then reports on
            // the status bar.
            commands.Register(new CommandDefinition("tools.restartLanguageServers", "Restart _Language Servers", async () =>
            {
                await ide.LanguageServers.RestartAsync(documents.Open);
                ide.SetStatus("Language servers restarted");
            }) { Icon = "refresh", Menu = "Tools", Group = "servers", Order = 80 });
        }

        // Tools
        commands.Register(new CommandDefinition("tools.options", "_Options…", ide.ShowOptionsAsync)
        {
            Icon = "settings", Menu = "Tools", Group = "settings", Order = 90
        });
        // Settings are saved first, so the file opened in the editor holds the current in-memory
        // values.
        commands.Register(new CommandDefinition("tools.settings", "Open _Settings File", async () =>
        {
            ide.Settings.Save();
            await documents.OpenAsync(ide.Settings.FilePath);
            ide.SetStatus("Settings file changes take effect after a restart.");
        }) { Menu = "Tools", Group = "settings", Order = 100 });

        // The solution-file command exists only on Windows, outside an MSIX package, and when the
        // product flag allows.
        if (OperatingSystem.IsWindows() && !AppInstance.IsMsixPackage() && product.SolutionFiles)
        {
            RegisterSolutionFilesCommand(ide);
        }

        if (product.Devices)
        {
            RegisterDeviceCommands(ide);
        }

        RegisterRemainingCommands(ide);
    }

    /// <summary>
    /// Adds the target manager and the commands that act on the currently chosen device target.
    /// </summary>
    private static void RegisterDeviceCommands(Ide ide)
    {
        var commands = ide.Commands;
        var devices = ide.Devices;

        commands.Register(new CommandDefinition("devices.manager", "Target _Manager", () => ide.Dock.Show("deviceManager"))
        {
            Icon = "device", Menu = "Targets", Order = 0,
        });
        commands.Register(new CommandDefinition("devices.chooseTarget", "Choose _Target…", ide.ChooseDeviceTargetAsync)
        {
            Menu = "Targets", Group = "target", Order = 10, CanExecute = () => devices.Providers.Count > 0,
        });

        // Runs an action against the target chosen at the moment of the call and does nothing when
        // none is chosen. Progress, completion and any exception message all go to the status bar.
        // A failure is therefore caught here and does not reach the command runner.
        async Task RunOnTargetAsync(Func<DeviceTarget, Task> action, string verb)
        {
            var target = devices.Target;
            if (target is null)
            {
                return;
            }
            ide.SetStatus($"{verb} {target.Device.Name}…");
            try
            {
                await action(target);
                ide.SetStatus($"{target.Device.Name}: done");
            }
            catch (Exception ex)
            {
                ide.SetStatus($"{target.Device.Name}: {ex.Message}");
            }
        }

        // True only when a target is chosen, its device is of the given kind and its state is one
        // of those listed. Stop Target, for example, is enabled for an emulator that is Ready or
        // Starting.
        bool TargetIs(DeviceKind kind, params DeviceState[] states)
        {
            var target = devices.Target;
            return target is not null && target.Device.Kind == kind && states.Contains(target.Device.State);
        }

        // CancellationToken.None is passed, so nothing here can cancel a start or stop once it has
        // begun.
        commands.Register(new CommandDefinition("devices.startTarget", "_Start Target", () => RunOnTargetAsync(t => t.Provider.StartAsync(t.Device, CancellationToken.None), "Starting"))
        {
            Icon = "run", Menu = "Targets", Group = "target", Order = 11,
            CanExecute = () => TargetIs(DeviceKind.Emulator, DeviceState.Stopped),
        });
        commands.Register(new CommandDefinition("devices.stopTarget", "Sto_p Target", () => RunOnTargetAsync(t => t.Provider.StopAsync(t.Device, CancellationToken.None), "Stopping"))
        {
            Icon = "stop", Menu = "Targets", Group = "target", Order = 12,
            CanExecute = () => TargetIs(DeviceKind.Emulator, DeviceState.Ready, DeviceState.Starting),
        });
    }

    /// <summary>
    /// Git commands read live repository state from ide.Git. A null Status is treated throughout as
    /// "no repository loaded".
    /// </summary>
    private static void RegisterGitCommands(Ide ide)
    {
        var commands = ide.Commands;
        var documents = ide.Documents;
        var git = ide.Git;

        commands.Register(new CommandDefinition("git.changes", "_Commit…", () => ide.Dock.Show("gitChanges"))
        {
            Icon = "commit", Menu = "Git", Order = 0, Gesture = "Ctrl+Alt+F7"
        });
        // Enabled only when there are unstaged changes. A null result shows nothing, and only a
        // failed result shows its message.
        commands.Register(new CommandDefinition("git.stageAll", "Stage _All Changes", async () =>
        {
            var result = await git.StageAllAsync();
            if (result is not null && !result.Succeeded)
            {
                await ide.ShowMessageAsync("Stage All Changes", result.Message, ["OK"]);
            }
        })
        {
            Icon = "add", Menu = "Git", Order = 10,
            CanExecute = () => git.Status?.Unstaged is { Count: > 0 }
        });
        // The handler checks Active again and returns a completed task when no document is open,
        // so it does not rely on CanExecute alone.
        commands.Register(new CommandDefinition("git.compareWithCommit", "Compare with _Last Commit", () =>
            documents.Active is { } document ? ide.CompareWithCommitAsync(document) : Task.CompletedTask)
        {
            Icon = "diff", Menu = "Git", Order = 15,
            CanExecute = () => documents.Active?.FilePath is { } path && git.Contains(path)
        });
        // Compare, blame and history are enabled only when the active file's path is one the Git
        // service reports it contains.
        commands.Register(new CommandDefinition("git.blame", "_Blame (Who Changed Each Line)", ide.ToggleBlameAsync)
        {
            Menu = "Git", Order = 16,
            CanExecute = () => documents.Active?.FilePath is { } path && git.Contains(path)
        });
        commands.Register(new CommandDefinition("git.fileHistory", "File _History", () =>
            documents.Active?.FilePath is { } path ? ide.ShowFileHistoryAsync(path) : Task.CompletedTask)
        {
            Icon = "history", Menu = "Git", Order = 17,
            CanExecute = () => documents.Active?.FilePath is { } path && git.Contains(path)
        });
        // Branch commands need a loaded repository status.
        commands.Register(new CommandDefinition("git.switchBranch", "_Switch Branch…", ide.SwitchBranchAsync)
        {
            Icon = "branch", Menu = "Git", Group = "branches", Order = 20, CanExecute = () => git.Status is not null
        });
        commands.Register(new CommandDefinition("git.newBranch", "_New Branch…", ide.CreateBranchAsync)
        {
            Icon = "branch", Menu = "Git", Group = "branches", Order = 21, CanExecute = () => git.Status is not null
        });
        // Fetch, Pull, Push and Sync are all disabled while IsSyncing is true, so the commands
        // start at most one of these operations at a time.
        commands.Register(new CommandDefinition("git.fetch", "_Fetch", ide.FetchAsync)
        {
            Icon = "fetch", Menu = "Git", Group = "remote", Order = 25,
            CanExecute = () => git.Status is not null && !git.IsSyncing
        });
        commands.Register(new CommandDefinition("git.pull", "_Pull", ide.PullAsync)
        {
            Icon = "pull", Menu = "Git", Group = "remote", Order = 26,
            CanExecute = () => git.Status is not null && !git.IsSyncing
        });
        commands.Register(new CommandDefinition("git.push", "P_ush", ide.PushAsync)
        {
            Icon = "push", Menu = "Git", Group = "remote", Order = 27,
            CanExecute = () => git.Status is not null && !git.IsSyncing
        });
        commands.Register(new CommandDefinition("git.sync", "S_ync (Pull, then Push)", ide.SyncAsync)
        {
            Icon = "sync", Menu = "Git", Group = "remote", Order = 28,
            CanExecute = () => git.Status is not null && !git.IsSyncing
        });
        commands.Register(new CommandDefinition("git.refresh", "_Refresh", git.RefreshAsync)
        {
            Icon = "refresh", Menu = "Git", Group = "repository", Order = 30, CanExecute = () => ide.Workspace.RootPath is not null
        });
        // Initialize is offered only for an open folder that has no repository status yet. Only a
        // failed result shows a message.
        commands.Register(new CommandDefinition("git.init", "_Initialize Repository", async () =>
        {
            var result = await git.InitializeAsync();
            if (result is not null && !result.Succeeded)
            {
                await ide.ShowMessageAsync("Initialize Repository", result.Message, ["OK"]);
            }
        })
        {
            Menu = "Git", Group = "repository", Order = 31,
            CanExecute = () => ide.Workspace.RootPath is not null && git.Status is null
        });
    }

    /// <summary>
    /// Test commands share the tests service. Its IsBusy flag lets only one run or discovery start
    /// at a time and enables Cancel during one.
    /// </summary>
    private static void RegisterTestCommands(Ide ide)
    {
        var commands = ide.Commands;
        var tests = ide.Tests;

        commands.Register(new CommandDefinition("test.explorer", "Test _Explorer", () => ide.Dock.Show("testExplorer"))
        {
            Icon = "test", Menu = "Test", Order = 0
        });
        // Opens the Test Explorer panel first, then awaits the run.
        commands.Register(new CommandDefinition("test.runAll", "_Run All Tests", async () =>
        {
            ide.Dock.Show("testExplorer");
            await tests.RunAsync();
        })
        {
            Icon = "run-all", Menu = "Test", Group = "run", Order = 10,
            CanExecute = () => !tests.IsBusy && ide.Workspace.RootPath is not null
        });
        // Enabled only when not busy and at least one known test has a Failed outcome.
        commands.Register(new CommandDefinition("test.runFailed", "Run _Failed Tests", tests.RunFailedAsync)
        {
            Icon = "run-failed", Menu = "Test", Group = "run", Order = 11,
            CanExecute = () => !tests.IsBusy && tests.Tests.Any(t => t.Outcome == TestOutcome.Failed)
        });
        commands.Register(new CommandDefinition("test.discover", "Find _Tests", async () =>
        {
            ide.Dock.Show("testExplorer");
            await tests.DiscoverAsync();
        })
        {
            Icon = "refresh", Menu = "Test", Group = "run", Order = 12,
            CanExecute = () => !tests.IsBusy && ide.Workspace.RootPath is not null
        });
        commands.Register(new CommandDefinition("test.cancel", "_Cancel Test Run", tests.Cancel)
        {
            Icon = "stop", Menu = "Test", Group = "run", Order = 13, CanExecute = () => tests.IsBusy
        });
    }

    /// <summary>
    /// Debug commands combine the build and debug services. Start, Run and Stop look at both busy
    /// states, and the step commands require a paused session.
    /// </summary>
    private static void RegisterDebugCommands(Ide ide)
    {
        var commands = ide.Commands;
        var documents = ide.Documents;
        var build = ide.Build;
        var debug = ide.Debug;

        // Start Debugging and Continue share F5. Their CanExecute predicates decide which applies:
        // Start needs no active session, Continue a paused one.
        commands.Register(new CommandDefinition("debug.start", "_Start Debugging", debug.StartAsync)
        {
            Icon = "run", Menu = "Debug", Order = 0, Gesture = "F5", ToolbarText = "Debug",
            CanExecute = () => !build.IsBusy && !debug.IsActive
        });
        commands.Register(new CommandDefinition("debug.continue", "_Continue", debug.ContinueAsync)
        {
            Icon = "run", Menu = "Debug", Order = 1, Gesture = "F5", CanExecute = () => debug.IsPaused
        });
        commands.Register(new CommandDefinition("debug.run", "Start _Without Debugging", build.StartAsync)
        {
            Icon = "run-without-debugging", Menu = "Debug", Order = 2, Gesture = "Ctrl+F5", ToolbarText = "Run",
            CanExecute = () => !build.IsBusy && !debug.IsActive
        });
        commands.Register(new CommandDefinition("debug.pause", "_Break All", debug.PauseAsync)
        {
            Icon = "pause", Menu = "Debug", Group = "session", Order = 10, Gesture = "F6", CanExecute = () => debug.IsRunning
        });
        // Stops an active debug session if there is one. Otherwise it stops the build service,
        // which covers a build or a Start Without Debugging run.
        commands.Register(new CommandDefinition("debug.stop", "_Stop", () =>
        {
            if (debug.IsActive)
            {
                return debug.StopAsync();
            }

            build.Stop();
            return Task.CompletedTask;
        })
        {
            Icon = "stop", Menu = "Debug", Group = "session", Order = 11, Gesture = "Shift+F5", ToolbarText = "Stop",
            CanExecute = () => build.IsBusy || debug.IsActive
        });
        commands.Register(new CommandDefinition("debug.stepOver", "Step _Over", debug.StepOverAsync)
        {
            Icon = "step-over", Menu = "Debug", Group = "step", Order = 20, Gesture = "F10", CanExecute = () => debug.IsPaused
        });
        commands.Register(new CommandDefinition("debug.stepInto", "Step _Into", debug.StepIntoAsync)
        {
            Icon = "step-into", Menu = "Debug", Group = "step", Order = 21, Gesture = "F11", CanExecute = () => debug.IsPaused
        });
        commands.Register(new CommandDefinition("debug.stepOut", "Step O_ut", debug.StepOutAsync)
        {
            Icon = "step-out", Menu = "Debug", Group = "step", Order = 22, Gesture = "Shift+F11", CanExecute = () => debug.IsPaused
        });
        // Both breakpoint toggles act at the caret and need an active document.
        commands.Register(new CommandDefinition("debug.toggleBreakpoint", "Toggle _Breakpoint", debug.ToggleBreakpointAtCaret)
        {
            Icon = "breakpoint", Menu = "Debug", Group = "breakpoints", Order = 30, Gesture = "F9", CanExecute = () => documents.Active is not null
        });
        commands.Register(new CommandDefinition("debug.toggleBreakpointEnabled", "_Enable/Disable Breakpoint", debug.ToggleBreakpointEnabledAtCaret)
        {
            Icon = "breakpoint-disabled", Menu = "Debug", Group = "breakpoints", Order = 30, Gesture = "Ctrl+F9",
            CanExecute = () => documents.Active is not null
        });
        commands.Register(new CommandDefinition("debug.exceptionSettings", "E_xception Settings…", () => ExceptionSettingsDialog.ShowAsync(ide.MainWindow, debug))
        {
            Menu = "Debug", Group = "settings", Order = 99, Gesture = "Ctrl+Alt+E"
        });
        // The prompt appears only when breakpoints exist, so with zero breakpoints the command
        // does nothing. The reply is compared with "Delete" without the underscore marker used in
        // the button text.
        commands.Register(new CommandDefinition("debug.deleteAllBreakpoints", "_Delete All Breakpoints", async () =>
        {
            var count = debug.Breakpoints.Count;
            if (count > 0 && await ide.ShowMessageAsync("Delete All Breakpoints", $"Delete all {count} breakpoint(s) in this folder?", ["_Delete", "Cancel"]) == "Delete")
            {
                debug.Breakpoints.Clear();
            }
        })
        {
            Icon = "delete-breakpoints", Menu = "Debug", Group = "breakpoints", Order = 31, Gesture = "Ctrl+Shift+F9"
        });
        // Opens the run settings for the startup project. It is enabled only once the build
        // targets have a root.
        commands.Register(new CommandDefinition("debug.runSettings", "Run Se_ttings…", () => ide.ShowRunSettingsAsync(ide.BuildTargets.StartupProject))
        {
            Icon = "settings", Menu = "Debug", Group = "settings", Order = 100, CanExecute = () => ide.BuildTargets.Root is not null
        });
    }

    /// <summary>
    /// Adds a Tools command that registers or unregisters the application in the shell's Open with
    /// list for solution files.
    /// </summary>
    private static void RegisterSolutionFilesCommand(Ide ide)
    {
        ide.Commands.Register(new CommandDefinition("tools.solutionFiles", "Open Solution Files with MelvoDex…", async () =>
        {
            // The operating-system check is repeated inside the handler, so it returns at once off
            // Windows.
            if (!OperatingSystem.IsWindows())
            {
                return;
            }

            var executable = AppInstance.Executable;
            // When already registered, the dialog offers only removal. When not registered, it
            // offers only to add. A reply other than the action button leaves things as they are.
            if (FileAssociations.IsRegistered(executable))
            {
                var removing = await ide.ShowMessageAsync("Solution Files",
                    "Explorer's Open with offers MelvoDex for solution files (.sln, .slnx).",
                    ["_Remove", "Close"]);
                if (removing == "Remove")
                {
                    FileAssociations.Unregister();
                    ide.SetStatus("MelvoDex removed from Open with for solution files");
                }

                return;
            }

            var adding = await ide.ShowMessageAsync("Solution Files",
                "Add MelvoDex to Explorer's Open with for solution files (.sln, .slnx)? Double-clicking one then opens its folder with that solution.\n\nWindows lets only you make it the default: right-click a .sln › Open with › Choose another app, pick MelvoDex and choose Always.",
                ["_Add", "Cancel"]);
            if (adding == "Add")
            {
                FileAssociations.Register(executable);
                ide.SetStatus("MelvoDex added to Open with for solution files");
            }
        }) { Menu = "Tools", Group = "settings", Order = 105 });
    }

    /// <summary>
    /// Registers terminal, plugin, window and help commands. Some of them again depend on product
    /// flags read here.
    /// </summary>
    private static void RegisterRemainingCommands(Ide ide)
    {
        var commands = ide.Commands;
        var documents = ide.Documents;

        // Terminal
        if (TordaTia.Core.Product.Current.Terminal)
        {
            // Show Terminal has no Menu set. New Terminal sits under View with its own gesture and
            // asks for a new session.
            commands.Register(new CommandDefinition("terminal.show", "Show Terminal", () => ide.ShowTerminal()) { Gesture = "Ctrl+OemTilde" });
            commands.Register(new CommandDefinition("terminal.new", "New Termina_l", () => ide.ShowTerminal(newSession: true))
            {
                Icon = "terminal", Menu = "View", Group = "toolWindows", Order = 26, Gesture = "Ctrl+Shift+OemTilde"
            });
        }

        // Plugins
        var product = TordaTia.Core.Product.Current;
        if (product.Plugins)
        {
            // The gallery opens the plugins view on tab index 1. Show Plugin Updates opens it with
            // the default tab and has no menu entry.
            commands.Register(new CommandDefinition("plugins.gallery", "Plugin _Gallery", () => ide.ShowPlugins(initialTab: 1))
            {
                Icon = "plugin", Menu = "Tools", Group = "plugins", Order = 85
            });
            commands.Register(new CommandDefinition("plugins.installFromFile", "Install Plugin from _File…", ide.InstallPluginFromFileAsync)
            {
                Menu = "Tools", Group = "plugins", Order = 86
            });

            commands.Register(new CommandDefinition("plugins.showUpdates", "Show Plugin Updates", () => ide.ShowPlugins()));
        }

        // Window
        commands.Register(new CommandDefinition("window.nextDocument", "_Switch Window…", () => ide.ShowWindowSwitcher(false))
        {
            Menu = "Window", Group = "documents", Order = 0, Gesture = "Ctrl+Tab"
        });
        commands.Register(new CommandDefinition("window.previousDocument", "Switch Window (Backwards)", () => ide.ShowWindowSwitcher(true))
        {
            Gesture = "Ctrl+Shift+Tab"
        });
        // Floats the active document's dockable. CanExecute keeps Active non-null for the !
        // dereference.
        commands.Register(new CommandDefinition("window.floatDocument", "_Float Document", () => ide.Dock.Factory.FloatDockable(documents.Active!.Dockable))
        {
            Icon = "float", Menu = "Window", Group = "documents", Order = 10, CanExecute = () => documents.Active is not null
        });
        // Enabled only while at least one document is open.
        commands.Register(new CommandDefinition("window.closeAll", "Close _All Documents",
            async () => await documents.CloseAllAsync())
        {
            Icon = "close-all", Menu = "Window", Group = "documents", Order = 20, CanExecute = () => documents.Open.Count > 0
        });
        commands.Register(new CommandDefinition("window.resetLayout", "_Reset Window Layout", ide.Dock.ResetToolWindows)
        {
            Icon = "layout", Menu = "Window", Group = "layout", Order = 100
        });
        // Help
        commands.Register(new CommandDefinition("help.documentation", "_Documentation", () => ide.OpenWebPageAsync(TordaTia.Core.Product.Current.DocumentationAddress))
        {
            Icon = "document", Menu = "Help", Group = "help", Order = 0, Gesture = "F1"
        });
        commands.Register(new CommandDefinition("help.support", "_Support", () => ide.OpenWebPageAsync("https://www.vendor.example/support"))
        {
            Menu = "Help", Group = "help", Order = 1
        });
        commands.Register(new CommandDefinition("help.openLog", "Open _Log File", ide.OpenLogFileAsync)
        {
            Icon = "log", Menu = "Help", Group = "diagnostics", Order = 10
        });
        commands.Register(new CommandDefinition("help.openLogsFolder", "Open Logs _Folder", ide.OpenLogsFolderAsync)
        {
            Icon = "folder", Menu = "Help", Group = "diagnostics", Order = 11
        });
        if (product.Plugins)
        {
            // Only one of the two restart commands is enabled at a time, chosen by whether the IDE
            // is currently in safe mode.
            commands.Register(new CommandDefinition("help.restartSafeMode", "Restart in _Safe Mode", () => ide.Restart(safeMode: true))
            {
                Menu = "Help", Group = "restart", Order = 20, CanExecute = () => !ide.SafeMode
            });

            commands.Register(new CommandDefinition("help.restartNormally", "Restart _Normally", () => ide.Restart(safeMode: false))
            {
                Menu = "Help", Group = "restart", Order = 21, CanExecute = () => ide.SafeMode
            });
        }

        commands.Register(new CommandDefinition("help.checkForUpdates", "Check for _Updates…", ide.CheckForUpdatesAsync)
        {
            Icon = "refresh", Menu = "Help", Group = "updates", Order = 90
        });
        commands.Register(new CommandDefinition("help.installUpdate", "_Install Update…", ide.InstallUpdateAsync)
        {
            Menu = "Help", Group = "updates", Order = 91, CanExecute = () => ide.HasAvailableUpdate
        });
        commands.Register(new CommandDefinition("help.about", $"_About {TordaTia.Core.Product.Current.Name}", async () =>
        {
            // Counts only plugins in the Loaded state. The text is singular for exactly one, for
            // example "1 plugin loaded", and plural otherwise, including "0 plugins loaded".
            var plugins = ide.Plugins.Count(p => p.State == PluginState.Loaded);
            await Dialogs.ShowAboutAsync(ide.MainWindow, [plugins == 1 ? "1 plugin loaded" : $"{plugins} plugins loaded"], AboutContacts);
        })
        {
            Icon = "info", Menu = "Help", Group = "about", Order = 100
        });
        commands.Register(new CommandDefinition("help.thirdPartyNotices", "_Third-Party Notices", ide.OpenThirdPartyNoticesAsync)
        {
            Menu = "Help", Group = "about", Order = 101
        });
        // Register, Delete Registration and Subscription use orders 97 to 99, so they come before
        // About at 100 in the about group.
        commands.Register(new CommandDefinition("help.register", "_Register…", ide.Licensing.RegisterCommandAsync)
        {
            Menu = "Help", Group = "about", Order = 97
        });
        // Delete Registration is enabled only while the license is registered.
        commands.Register(new CommandDefinition("help.deleteRegistration", "_Delete Registration…", ide.Licensing.DeleteRegistrationAsync)
        {
            Menu = "Help", Group = "about", Order = 98, CanExecute = () => ide.Licensing.License.IsRegistered
        });
        // The subscription command exists only for products whose id is not a free one.
        if (!Core.Registration.ProductIds.IsFree(TordaTia.Core.Product.Current.Id))
        {
            commands.Register(new CommandDefinition("help.subscription", "_Subscription…", ide.Licensing.ShowAsync)
            {
                Menu = "Help", Group = "about", Order = 99
            });
        }

        // Shows the current legal terms read-only.
        commands.Register(new CommandDefinition("help.terms", "Terms and _Conditions", () => TermsWindow.ShowAsync(ide.MainWindow, LegalTerms.Current, readOnly: true))
        {
            Menu = "Help", Group = "about", Order = 102
        });
    }

    // Each theme maps onto the matching Avalonia variant; any other name falls back to the default variant.
    public static void ApplyTheme(string theme)
    {
        // Sets the requested variant on the running application. The ! assumes an Avalonia
        // application is already current.
        Application.Current!.RequestedThemeVariant = Variant(theme);
    }

    /// <summary>
    /// Matching is exact and case-sensitive, so "dark" or an empty name gives ThemeVariant.Default.
    /// </summary>
    public static ThemeVariant Variant(string theme) => theme switch
    {
        "Dark" => ThemeVariant.Dark,
        "Light" => ThemeVariant.Light,
        _ => ThemeVariant.Default,
    };
}
