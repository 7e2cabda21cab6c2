/*
 * Shows a modal Avalonia dialog that either collects the settings for signing a build or those for
 * creating a keystore, depending on `creating`. ShowAsync builds its controls from the current
 * property values and lays them out through the local Row helper. It then wires up the Browse,
 * New, OK and Cancel handlers and awaits the dialog. OK runs Validate first: on a problem the
 * message goes to the error line and the dialog stays open; otherwise the trimmed values are
 * copied into the properties and the window closes. Callers should read the properties only after
 * ShowAsync returns true, since a cancelled dialog leaves them as they were.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;

namespace TordaTia.Sdk;

// The "sign an APK" dialog.
//
// Two moods, one form: "Build › Sign APK…" SIGNS — the keystore must already
// be there; "Create Android Keystore…" MAKES one (no signing options). Keeping
// both in one form keeps them agreeing on which fields mean what.
public sealed class AndroidSigningForm
{
    private readonly IShell shell;
    private readonly bool creating;

    public AndroidSigningForm(IShell shell, bool creating)
    {
        this.shell = shell;
        this.creating = creating;
        Keystore = "";
        Alias = "upload";
        StorePassword = "";
        KeyPassword = "";
        Owner = "";
        Years = 25;
        Bundle = true;
    }

    public string Keystore { get; set; }
    public string Alias { get; set; }
    public string StorePassword { get; private set; }
    public string KeyPassword { get; private set; }
    public string Owner { get; private set; }
    public double Years { get; private set; }
    public bool Bundle { get; private set; }

    // Making a keystore is the host's job (a process); the dialog offers the
    // button whenever this is set, and calls back for the new keystore's path.
    // Null disables it. Kept as a plain delegate so this assembly doesn't need
    // to know how the host runs `keytool`.
    public Func<Window, Task<string>> CreateKeystore { get; init; }

    public async Task<bool> ShowAsync(Window owner = null)
    {
        const int defaultYears = 25;

        var keystore = new TextBox { Text = Keystore, MinWidth = 380 };
        var browse = new Button { Content = "Browse…", Margin = new Avalonia.Thickness(6, 0, 0, 0) };
        // Shown only in signing mode, and only when the host supplied CreateKeystore, so the click
        // handler below never runs with a null delegate.
        var createButton = new Button
        {
            Content = "New…",
            Margin = new Avalonia.Thickness(6, 0, 0, 0),
            IsVisible = !creating && CreateKeystore != null,
        };
        var alias = new TextBox { Text = Alias };
        var store = new TextBox { PasswordChar = '•' };
        var confirm = new TextBox { PasswordChar = '•' };
        var key = new TextBox { PasswordChar = '•', PlaceholderText = "the keystore's, if empty" };
        // The owner box starts from the OS user name, not from the Owner property.
        var ownerName = new TextBox { Text = Environment.UserName };
        var years = new NumericUpDown
        {
            Value = defaultYears,
            Minimum = 1,
            Maximum = 100,
            Increment = 1,
            FormatString = "0",
        };
        var bundle = new RadioButton { Content = "Android App Bundle (.aab), for Google Play", IsChecked = Bundle, GroupName = "output" };
        var apk = new RadioButton { Content = "APK", IsChecked = !Bundle, GroupName = "output" };
        var error = new TextBlock { Foreground = Brushes.IndianRed, TextWrapping = TextWrapping.Wrap };

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            RowSpacing = 8,
            ColumnSpacing = 12,
        };
        // Each call appends one Auto-height row, with the label in column 0 and the control in
        // column 1, so the order of Row calls is the order on screen.
        void Row(string label, Control control)
        {
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var text = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetRow(text, grid.RowDefinitions.Count - 1);
            Grid.SetRow(control, grid.RowDefinitions.Count - 1);
            Grid.SetColumn(control, 1);
            grid.Children.Add(text);
            grid.Children.Add(control);
        }

        var ok = new Button
        {
            Content = creating ? "Create" : "Build",
            IsDefault = true,
            MinWidth = 80,
        };
        var cancel = new Button { Content = "Cancel", IsCancel = true, MinWidth = 80, Margin = new Avalonia.Thickness(8, 0, 0, 0) };

        var window = new Window
        {
            Title = creating ? "Create Android Keystore" : "Generate Signed Bundle / APK",
            Content = new StackPanel
            {
                Margin = new Avalonia.Thickness(16),
                Spacing = 12,
                Children =
                {
                    grid,
                    error,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Children = { ok, cancel },
                    },
                },
            },
            SizeToContent = SizeToContent.WidthAndHeight,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };

        // Right-docked children stack inward in the order they are added, so New… sits at the far
        // right with Browse… to its left. The text box, added last, fills the remaining width.
        var row = new DockPanel();
        DockPanel.SetDock(createButton, Dock.Right);
        DockPanel.SetDock(browse, Dock.Right);
        row.Children.Add(createButton);
        row.Children.Add(browse);
        row.Children.Add(keystore);
        Row("Keystore", row);

        Row("Key alias", alias);
        // In create mode this single password is checked against the Confirm box. In sign mode it
        // is the keystore's existing password.
        Row(creating ? "Password" : "Keystore password", store);
        if (creating)
        {
            // The new keystore's dates, and the names on its certificate —
            // read back with `keytool -list` to see who signed.
            Row("Confirm password", confirm);
            Row("Your name", ownerName);
            Row("Valid for (years)", years);
        }
        else
        {
            Row("Key password", key);
            Row("Build", new StackPanel
            {
                Spacing = 4,
                Children = { bundle, apk },
            });
        }

        browse.Click += async (_, _) =>
        {
            var types = new[] { new FilePickerFileType("Keystores") { Patterns = new[] { "*.jks", "*.keystore", "*.p12" } } };
            // Create mode asks for a new file name, suggesting the current file name. Sign mode
            // opens an existing file and takes the first one picked. A cancelled picker, or a file
            // with no local path, yields null.
            string picked = creating
                ? (await window.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
                {
                    Title = "New keystore",
                    DefaultExtension = "jks",
                    SuggestedFileName = Path.GetFileName(keystore.Text),
                    FileTypeChoices = types,
                }))?.TryGetLocalPath()
                : (await window.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
                {
                    Title = "Keystore",
                    FileTypeFilter = types,
                })).FirstOrDefault()?.TryGetLocalPath();
            // A null result leaves whatever was already typed.
            if (picked != null)
            {
                keystore.Text = picked;
            }
        };

        createButton.Click += async (_, _) =>
        {
            string made = await CreateKeystore(window);
            // Success also clears any earlier "doesn't exist" message, since the field now points
            // at the new file.
            if (made != null)
            {
                keystore.Text = made;
                error.Text = "";
            }
        };

        // This only becomes true on a validated OK, so Cancel, Escape (IsCancel) or closing the
        // window all make ShowAsync return false.
        bool accepted = false;
        ok.Click += (_, _) =>
        {
            // Validate gets the raw text and trims it itself. The confirm and owner values only
            // matter in create mode.
            string problem = Validate(keystore.Text, alias.Text, store.Text, confirm.Text, ownerName.Text);
            if (problem != null)
            {
                error.Text = problem;
                return;
            }

            // A relative path resolves against the process's current directory, the same base
            // File.Exists used during validation. For example, "upload.jks" becomes that directory
            // plus "upload.jks".
            Keystore = Path.GetFullPath(keystore.Text.Trim());
            Alias = alias.Text.Trim();
            StorePassword = store.Text;
            // Empty means "the keystore's password" — PKCS#12 keystores allow
            // exactly one password for both.
            KeyPassword = key.Text ?? "";
            Owner = ownerName.Text.Trim();
            // NumericUpDown.Value is a nullable decimal and becomes null when the box is cleared.
            // In that case the 25-year default is used.
            Years = (double)(years.Value ?? defaultYears);
            // In create mode the radio buttons are never shown, so this keeps the value they were
            // initialised from.
            Bundle = bundle.IsChecked == true;
            accepted = true;
            window.Close();
        };

        cancel.Click += (_, _) => window.Close();

        // Without an explicit owner the dialog centres on the host's main window. The await
        // finishes only once the window has closed.
        await window.ShowDialog(owner ?? shell.MainWindow);
        return accepted;
    }

    // Says what's wrong, shown in the dialog's error line, instead of
    // leaving the user to guess which field is missing.
    private string Validate(string keystore, string alias, string store, string confirm, string owner)
    {
        // The checks run in order and stop at the first failure, so only one message shows at a
        // time. A null result means the input is valid.
        if (string.IsNullOrWhiteSpace(keystore))
        {
            return "Choose the keystore file.";
        }
        // Existence is only required when signing. In create mode the path names a file that is
        // about to be written.
        if (!creating && !File.Exists(keystore.Trim()))
        {
            // Say how to get one, in whichever terms the host offered one in.
            return CreateKeystore == null
                ? "That keystore doesn't exist. Make one with Build › Create Android Keystore…."
                : "That keystore doesn't exist. Choose another, or make one with New….";
        }
        if (string.IsNullOrWhiteSpace(alias))
        {
            return "Name the key (its alias).";
        }
        // The length rule applies only in create mode. A five-character "abcde" is rejected when
        // creating, but accepted as a keystore password when signing.
        if (string.IsNullOrEmpty(store) || (creating && store.Length < 6))
        {
            // A new keystore's password needs six characters for `keytool`.
            return creating ? "The password needs at least 6 characters." : "Enter the keystore's password.";
        }
        // Compared exactly, without trimming, so a trailing space in only one box counts as a
        // mismatch.
        if (creating && store != confirm)
        {
            return "The passwords don't match.";
        }
        if (creating && string.IsNullOrWhiteSpace(owner))
        {
            return "Enter your name (or your organisation's), as the certificate's owner.";
        }
        return null;
    }
}
