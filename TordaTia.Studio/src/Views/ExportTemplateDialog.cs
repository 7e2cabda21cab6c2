/*
 * Collects a name, description and project type for saving a project folder as a user template.
 * ShowAsync builds the category list from the known templates, opens the dialog modally with a
 * guessed category, and waits for it to close. AcceptAsync runs on OK: it checks the inputs, asks
 * before replacing an existing template, and stores the answer in _result before closing. Cancel
 * closes with _result still null. ShowAsync then reads _result and copies an icon and badge from a
 * template already listed under the chosen category.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using TordaTia.Sdk;
using TordaTia.Studio.Services;

namespace TordaTia.Studio.Views;

/// <summary>
/// Names a user template and picks the category menu it's listed under, before Studio writes it to
/// My Templates. The project's files are copied under it with its own name swapped for the one used
/// when a project is made from it.
/// </summary>
internal sealed class ExportTemplateDialog : Window
{
    private readonly TextBox _name = new();
    private readonly TextBox _description = new() { PlaceholderText = "What a project made from it is for" };
    private readonly ComboBox _category = new() { HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly TextBlock _error = new()
    {
        Foreground = Brushes.Firebrick,
        TextWrapping = TextWrapping.Wrap,
        IsVisible = false
    };

    /// <summary>
    /// Answers whether a template with the given name already exists; AcceptAsync calls it to
    /// decide whether to ask before replacing.
    /// </summary>
    private readonly Func<string, bool> _exists;
    /// <summary>
    /// Stays null unless AcceptAsync accepts, which is how ShowAsync tells an accepted dialog from
    /// a cancelled one.
    /// </summary>
    private UserTemplateInfo? _result;

    private ExportTemplateDialog(
        string folder, int fileCount, IReadOnlyList<string> categories, string category, Func<string, bool> exists)
    {
        _exists = exists;
        Title = "Export Template";
        Width = 480;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // Trimming the trailing separator keeps a folder given as "/work/MyApp/" from yielding an
        // empty name; it yields "MyApp" instead.
        _name.Text = Path.GetFileName(folder.TrimEnd(Path.DirectorySeparatorChar));
        _category.ItemsSource = categories;
        _category.SelectedItem = category;
        // Only editing the name hides an error already shown; changing the project type leaves it
        // visible.
        _name.TextChanged += (_, _) => _error.IsVisible = false;

        var Ok = new Button { Content = "OK", MinWidth = 80, IsDefault = true,
            HorizontalContentAlignment = HorizontalAlignment.Center };
        var Cancel = new Button { Content = "Cancel", MinWidth = 80, IsCancel = true,
            HorizontalContentAlignment = HorizontalAlignment.Center };
        // The dialog stays open until AcceptAsync passes its checks and closes it itself.
        Ok.Click += async (_, _) => await AcceptAsync(folder);
        // Closing here leaves _result null, so ShowAsync returns null.
        Cancel.Click += (_, _) => Close();

        Content = new StackPanel
        {
            Margin = new Thickness(16),
            Spacing = 2,
            Children =
            {
                new TextBlock
                {
                    Text = $"Saves {fileCount} file(s) from {folder} as a template under My Templates" +
                           " in File › New › Project. Build output, dependencies, virtual environments and" +
                           " version control folders are left out.",
                    TextWrapping = TextWrapping.Wrap,
                    Opacity = 0.8
                },
                Label("Template _name:", _name),
                _name,
                Label("Template _description:", _description),
                _description,
                Label("_Project type:", _category),
                _category,
                new TextBlock
                {
                    Text = $"Projects made from it have '" + Path.GetFileName(folder.TrimEnd(Path.DirectorySeparatorChar))
                        + "' replaced by their own name, in file names and text files.",
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 12,
                    Opacity = 0.7,
                    Margin = new Thickness(0, 6, 0, 0)
                },
                _error,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(0, 12, 0, 0),
                    Children = { Ok, Cancel }
                }
            }
        };
        // Puts keyboard focus in the name box once the window appears, with the folder name
        // already filled in.
        Dialogs.FocusWhenShown(this, _name);
    }

    /// <summary>The name, the category it's listed under and the icon that goes with that category, or null to not export.</summary>
    public static async Task<UserTemplateInfo?> ShowAsync(
        Window owner, string folder, int fileCount, IReadOnlyList<ProjectTemplate> templates, Func<string, bool> exists)
    {
        var categories = NewProjectModel.CategoryPaths(templates);
        var dialog = new ExportTemplateDialog(
            folder, fileCount, categories, NewProjectModel.GuessCategory(folder, categories), exists);
        // Awaits until the dialog is closed, either by AcceptAsync or by Cancel or the window
        // frame.
        await dialog.ShowDialog(owner);
        if (dialog._result is not { } result)
            return null;

        // Icon and badge come from the first template already listed under the chosen category;
        // with none there, the generic project icon and no badge are used.
        var i = NewProjectModel.TemplatesIn(templates, result.Category).FirstOrDefault();
        result.Icon = i?.Icon ?? ProjectTemplateIcon.Project;
        result.Badge = i?.Badge;
        return result;
    }

    private async Task AcceptAsync(string folder)
    {
        // Null text counts as empty, and trimming rejects a name made only of spaces.
        var name = (_name.Text ?? "").Trim();
        if (name.Length == 0 || _category.SelectedItem is not string category)
        {
            // The name is checked first, so with both the name and the type missing only the name
            // message shows.
            _error.Text = name.Length == 0 ? "Enter a name for the template." : "Choose the project type it's listed under.";
            _error.IsVisible = true;
            return;
        }

        // Any answer other than Replace keeps the dialog open so another name can be entered.
        if (_exists(name) && await Dialogs.ShowMessageAsync(this, "Export Template",
                $"There's already a template named '{name}'. Replace it?", "_Replace", "Cancel") != "Replace")
            return;

        // Icon and Badge are left unset here; ShowAsync fills them in after the dialog closes.
        _result = new UserTemplateInfo
        {
            Name = name,
            Description = (_description.Text ?? "").Trim(),
            Category = category,
            SourceName = Path.GetFileName(folder.TrimEnd(Path.DirectorySeparatorChar))
        };
        // Closing ends the ShowDialog await in ShowAsync, which then reads _result.
        Close();
    }

    /// <summary>On "_name:" labels, an underscore marks the letter that reads ALT+key here.</summary>
    private static Label Label(string text, Control target) => new()
    {
        Content = text,
        Target = target,
        Padding = new Thickness(0, 6, 0, 2)
    };
}
