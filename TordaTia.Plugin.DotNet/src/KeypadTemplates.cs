/*
 * Builds two project templates that first run a base .NET template and then rewrite its files into
 * a keypad-phone app driven by the D-pad and soft keys. All pairs each template with CreateAsync,
 * which runs the base creation and then calls ApplyAndroid or ApplyMaui on the new project
 * directory. Each apply step reads the namespace from the base template's own code, inserts the
 * touch-free feature lines into AndroidManifest.xml, and writes the string constants below with
 * their placeholders filled in; the MAUI variant also swaps AppShell for MainPage. When a base
 * file lacks the shape these steps expect, the helpers throw InvalidDataException, which
 * CreateAsync reports as a message rather than a failed result.
 */
using System.IO;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using TordaTia.Sdk;

namespace TordaTia.Plugin.DotNet;

/// <summary>
/// The keypad-phone flavour of the .NET Android templates: the same projects, but whose
/// screen is a list moved through with the D-pad (a keypad phone has no touch screen), an
/// options menu on the left soft key and back on the right.
/// </summary>
internal static partial class KeypadTemplates
{
    /// <summary>
    /// The manifest's declarations that the app doesn't need a touch screen, so keypad phones
    /// can install it.
    /// </summary>
    internal const string Features =
        "  <uses-feature android:name=\"android.hardware.touchscreen\" android:required=\"false\" />\n" +
        "  <uses-feature android:name=\"android.hardware.faketouch\" android:required=\"false\" />\n" +
        "\n";

    /// <summary>
    /// The Android project's MainActivity: the left soft key opens the options menu, which holds
    /// the focus while it's open, and the right one closes it, or goes back.
    /// </summary>
    private const string AndroidActivity = """
        using Android.Views;
        using Android.Window;

        namespace __NAMESPACE__;

        /// <summary>
        /// A keypad phone's screen: a list the D-pad moves through, an options menu on the left soft
        /// key (or Menu) that holds the focus while it's open, and back on the right soft key (or
        /// Back), which closes the menu first.
        /// </summary>
        // No action bar: the screen has its own header, and a keypad phone's screen is small.
        [Activity(Label = "@string/app_name", MainLauncher = true, Theme = "@android:style/Theme.DeviceDefault.Light.NoActionBar")]
        public class MainActivity : Activity
        {
            const string Prompt = "Up and down to choose, OK to pick.";

            ViewGroup content = null!;
            View menu = null!;
            TextView status = null!;

            /// <summary>
            /// Back while the menu is open, from Android 13: an app for API 36 has predictive back,
            /// so Back doesn't reach OnKeyDown there.
            /// </summary>
            CloseMenuOnBack? closeOnBack;

            bool MenuOpen => menu.Visibility == ViewStates.Visible;

            protected override void OnCreate(Bundle? savedInstanceState)
            {
                base.OnCreate(savedInstanceState);
                SetContentView(Resource.Layout.activity_main);
                content = FindViewById<ViewGroup>(Resource.Id.content)!;
                menu = FindViewById(Resource.Id.menu)!;
                status = FindViewById<TextView>(Resource.Id.status)!;
                status.Text = Prompt;
                foreach (var id in new[] { Resource.Id.item1, Resource.Id.item2, Resource.Id.item3 })
                {
                    var item = FindViewById<Button>(id)!;
                    item.Click += (_, _) => status.Text = $"You picked {item.Text}.";
                }
                FindViewById<Button>(Resource.Id.clear)!.Click += (_, _) =>
                {
                    status.Text = Prompt;
                    ShowMenu(false);
                };
                FindViewById<Button>(Resource.Id.close_menu)!.Click += (_, _) => ShowMenu(false);
                // Once the view is attached: a request in OnCreate, before that, is lost.
                content.Post(() => FindViewById(Resource.Id.item1)!.RequestFocus());
            }

            /// <summary>
            /// The soft key a key is, or null. Phones differ: the left soft key may arrive as SoftLeft
            /// or Menu; the right one as SoftRight, or as Back.
            /// </summary>
            public static SoftKey? SoftKeyOf(Keycode keyCode) => keyCode switch
            {
                Keycode.SoftLeft or Keycode.Menu => SoftKey.Options,
                Keycode.SoftRight => SoftKey.Back,
                _ => null,
            };

            public override bool OnKeyDown(Keycode keyCode, KeyEvent? e)
            {
                // Before Android 13; from there, Back is the callback's (on its key-up), and handling
                // its key-down here as well would close the menu, then the app.
                if (keyCode == Keycode.Back && MenuOpen && !OperatingSystem.IsAndroidVersionAtLeast(33))
                {
                    ShowMenu(false);
                    return true;
                }
                switch (SoftKeyOf(keyCode))
                {
                    case SoftKey.Options:
                        ShowMenu(!MenuOpen);
                        return true;
                    case SoftKey.Back:
                        if (MenuOpen)
                            ShowMenu(false);
                        else
                            Finish();
                        return true;
                    default:
                        return base.OnKeyDown(keyCode, e);
                }
            }

            /// <summary>
            /// Opens or closes the menu. While it's open, nothing behind it can take the focus, the
            /// list's ScrollView included (it takes the focus itself when its list can't).
            /// </summary>
            void ShowMenu(bool open)
            {
                menu.Visibility = open ? ViewStates.Visible : ViewStates.Gone;
                content.DescendantFocusability = open ? DescendantFocusability.BlockDescendants : DescendantFocusability.AfterDescendants;
                FindViewById(open ? Resource.Id.clear : Resource.Id.item1)!.RequestFocus();
                if (OperatingSystem.IsAndroidVersionAtLeast(33))
                {
                    if (open && closeOnBack is null)
                    {
                        closeOnBack = new CloseMenuOnBack(this);
                        OnBackInvokedDispatcher.RegisterOnBackInvokedCallback(IOnBackInvokedDispatcher.PriorityDefault, closeOnBack);
                    }
                    else if (!open && closeOnBack is not null)
                    {
                        OnBackInvokedDispatcher.UnregisterOnBackInvokedCallback(closeOnBack);
                        closeOnBack = null;
                    }
                }
            }

            sealed class CloseMenuOnBack(MainActivity activity) : Java.Lang.Object, IOnBackInvokedCallback
            {
                public void OnBackInvoked() => activity.ShowMenu(false);
            }
        }

        /// <summary>What a keypad phone's soft keys do here.</summary>
        public enum SoftKey
        {
            Options,
            Back,
        }
        """;

    /// <summary>The screen the MainActivity shows.</summary>
    private const string AndroidLayout = """
        <?xml version="1.0" encoding="utf-8"?>
        <!-- A keypad phone's screen: a header, a list the D-pad moves through, the soft keys' labels, and the options menu over them. -->
        <FrameLayout xmlns:android="http://schemas.android.com/apk/res/android"
            android:layout_width="match_parent"
            android:layout_height="match_parent"
            android:fitsSystemWindows="true">

            <LinearLayout
                android:id="@+id/content"
                android:layout_width="match_parent"
                android:layout_height="match_parent"
                android:orientation="vertical">

                <TextView
                    android:layout_width="match_parent"
                    android:layout_height="wrap_content"
                    android:background="@color/keypad_accent"
                    android:padding="8dp"
                    android:text="@string/app_name"
                    android:textColor="#FFFFFF"
                    android:textStyle="bold" />

                <ScrollView
                    android:layout_width="match_parent"
                    android:layout_height="0dp"
                    android:layout_weight="1">

                    <LinearLayout
                        android:layout_width="match_parent"
                        android:layout_height="wrap_content"
                        android:orientation="vertical">

                        <Button
                            android:id="@+id/item1"
                            android:layout_width="match_parent"
                            android:layout_height="wrap_content"
                            android:background="@drawable/keypad_item"
                            android:gravity="start|center_vertical"
                            android:minHeight="0dp"
                            android:padding="8dp"
                            android:text="First item"
                            android:textAllCaps="false"
                            android:textColor="@color/keypad_item_text" />

                        <Button
                            android:id="@+id/item2"
                            android:layout_width="match_parent"
                            android:layout_height="wrap_content"
                            android:background="@drawable/keypad_item"
                            android:gravity="start|center_vertical"
                            android:minHeight="0dp"
                            android:padding="8dp"
                            android:text="Second item"
                            android:textAllCaps="false"
                            android:textColor="@color/keypad_item_text" />

                        <Button
                            android:id="@+id/item3"
                            android:layout_width="match_parent"
                            android:layout_height="wrap_content"
                            android:background="@drawable/keypad_item"
                            android:gravity="start|center_vertical"
                            android:minHeight="0dp"
                            android:padding="8dp"
                            android:text="Third item"
                            android:textAllCaps="false"
                            android:textColor="@color/keypad_item_text" />

                        <TextView
                            android:id="@+id/status"
                            android:layout_width="match_parent"
                            android:layout_height="wrap_content"
                            android:padding="8dp" />
                    </LinearLayout>
                </ScrollView>

                <LinearLayout
                    android:layout_width="match_parent"
                    android:layout_height="wrap_content"
                    android:background="@color/keypad_bar"
                    android:orientation="horizontal"
                    android:paddingHorizontal="8dp"
                    android:paddingVertical="2dp">

                    <TextView
                        android:layout_width="0dp"
                        android:layout_height="wrap_content"
                        android:layout_weight="1"
                        android:text="Options"
                        android:textStyle="bold" />

                    <TextView
                        android:layout_width="wrap_content"
                        android:layout_height="wrap_content"
                        android:text="Back"
                        android:textStyle="bold" />
                </LinearLayout>
            </LinearLayout>

            <LinearLayout
                android:id="@+id/menu"
                android:layout_width="match_parent"
                android:layout_height="wrap_content"
                android:layout_gravity="bottom"
                android:layout_marginBottom="24dp"
                android:background="@color/keypad_bar"
                android:elevation="4dp"
                android:orientation="vertical"
                android:visibility="gone">

                <Button
                    android:id="@+id/clear"
                    android:layout_width="match_parent"
                    android:layout_height="wrap_content"
                    android:background="@drawable/keypad_item"
                    android:gravity="start|center_vertical"
                    android:minHeight="0dp"
                    android:padding="8dp"
                    android:text="Clear"
                    android:textAllCaps="false"
                    android:textColor="@color/keypad_item_text" />

                <Button
                    android:id="@+id/close_menu"
                    android:layout_width="match_parent"
                    android:layout_height="wrap_content"
                    android:background="@drawable/keypad_item"
                    android:gravity="start|center_vertical"
                    android:minHeight="0dp"
                    android:padding="8dp"
                    android:text="Close menu"
                    android:textAllCaps="false"
                    android:textColor="@color/keypad_item_text" />
            </LinearLayout>
        </FrameLayout>
        """;

    /// <summary>
    /// The MAUI project's Android MainActivity: it hands the soft keys to the page, and the
    /// template's own [Activity] attribute takes the place of __ACTIVITY__.
    /// </summary>
    private const string MauiActivity = """
        using Android.App;
        using Android.Content.PM;
        using Android.OS;
        using Android.Views;

        namespace __NAMESPACE__;

        __ACTIVITY__
        public class MainActivity : MauiAppCompatActivity
        {
            /// <summary>
            /// A keypad phone's soft keys go to the page (<see cref="SoftKeys"/>); the D-pad and OK move
            /// the focus and press, as Android does. A right soft key the page doesn't take is Back.
            /// </summary>
            public override bool DispatchKeyEvent(KeyEvent? e)
            {
                if (e is not null && SoftKeyOf(e.KeyCode) is { } key)
                {
                    if (e.Action == KeyEventActions.Down && e.RepeatCount == 0 && !SoftKeys.Press(key) && key == SoftKey.Back)
                        OnBackPressedDispatcher.OnBackPressed();
                    return true;
                }
                return base.DispatchKeyEvent(e!);
            }

            /// <summary>
            /// The soft key a key is, or null. Phones differ: the left soft key may arrive as SoftLeft
            /// or Menu; the right one as SoftRight, or as Back, which the page gets as Back.
            /// </summary>
            internal static SoftKey? SoftKeyOf(Keycode keyCode) => keyCode switch
            {
                Keycode.SoftLeft or Keycode.Menu => SoftKey.Options,
                Keycode.SoftRight => SoftKey.Back,
                _ => null,
            };
        }
        """;

    /// <summary>
    /// Handler is a single static slot shared by the page and the Android activity. The page sets
    /// it in OnAppearing and clears it in OnDisappearing. When no page has set it, Press returns
    /// false, so the activity treats an untaken right soft key as Back and drops the left one.
    /// </summary>
    private const string MauiSoftKeys = """
        namespace __NAMESPACE__;

        /// <summary>What a keypad phone's soft keys do.</summary>
        public enum SoftKey
        {
            /// <summary>The left soft key: the options menu.</summary>
            Options,

            /// <summary>The right soft key: back.</summary>
            Back,
        }

        /// <summary>
        /// The soft keys, which Android's MainActivity hands over: the page showing sets <see cref="Handler"/>
        /// while it's shown, and it says whether it took the key.
        /// </summary>
        public static class SoftKeys
        {
            public static Func<SoftKey, bool>? Handler { get; set; }

            public static bool Press(SoftKey key) => Handler?.Invoke(key) ?? false;
        }
        """;

    /// <summary>
    /// The page: a list the D-pad moves the focus through, an options menu on the left soft key,
    /// and back on the right soft key.
    /// </summary>
    private const string MauiPage = """
        <?xml version="1.0" encoding="utf-8" ?>
        <ContentPage xmlns="http://schemas.microsoft.com/dotnet/2021/maui"
                     xmlns:x="http://schemas.microsoft.com/winfx/2009/xaml"
                     x:Class="__NAMESPACE__.MainPage">

            <ContentPage.Resources>
                <!-- A row the D-pad can reach, plainly marked while it has the focus. -->
                <Style x:Key="KeypadItem" TargetType="Button">
                    <Setter Property="CornerRadius" Value="0" />
                    <Setter Property="Padding" Value="8,6" />
                    <Setter Property="FontSize" Value="16" />
                    <Setter Property="HorizontalOptions" Value="Fill" />
                    <Setter Property="VisualStateManager.VisualStateGroups">
                        <VisualStateGroupList>
                            <VisualStateGroup Name="CommonStates">
                                <VisualState Name="Normal">
                                    <VisualState.Setters>
                                        <Setter Property="BackgroundColor" Value="Transparent" />
                                        <Setter Property="TextColor" Value="{AppThemeBinding Light={StaticResource Black}, Dark={StaticResource White}}" />
                                    </VisualState.Setters>
                                </VisualState>
                                <VisualState Name="Focused">
                                    <VisualState.Setters>
                                        <Setter Property="BackgroundColor" Value="{StaticResource Primary}" />
                                        <Setter Property="TextColor" Value="{StaticResource White}" />
                                    </VisualState.Setters>
                                </VisualState>
                                <VisualState Name="Disabled">
                                    <VisualState.Setters>
                                        <Setter Property="BackgroundColor" Value="Transparent" />
                                        <Setter Property="TextColor" Value="{StaticResource Gray500}" />
                                    </VisualState.Setters>
                                </VisualState>
                            </VisualStateGroup>
                        </VisualStateGroupList>
                    </Setter>
                </Style>
            </ContentPage.Resources>

            <Grid RowDefinitions="Auto,*,Auto">
                <Label Text="__TITLE__" Padding="8" FontAttributes="Bold"
                       BackgroundColor="{StaticResource Primary}" TextColor="{StaticResource White}" />

                <ScrollView Grid.Row="1">
                    <VerticalStackLayout x:Name="ItemList">
                        <Button x:Name="FirstItem" Text="First item" Style="{StaticResource KeypadItem}" Clicked="OnItemClicked" />
                        <Button Text="Second item" Style="{StaticResource KeypadItem}" Clicked="OnItemClicked" />
                        <Button Text="Third item" Style="{StaticResource KeypadItem}" Clicked="OnItemClicked" />
                        <Label x:Name="Status" Padding="8" />
                    </VerticalStackLayout>
                </ScrollView>

                <!-- The options menu, opened with the left soft key. -->
                <Border x:Name="OptionsMenu" Grid.Row="1" VerticalOptions="End" IsVisible="False" StrokeThickness="0"
                        BackgroundColor="{AppThemeBinding Light={StaticResource Gray100}, Dark={StaticResource Gray900}}">
                    <VerticalStackLayout>
                        <Button x:Name="ClearOption" Text="Clear" Style="{StaticResource KeypadItem}" Clicked="OnClearClicked" />
                        <Button Text="Close menu" Style="{StaticResource KeypadItem}" Clicked="OnCloseMenuClicked" />
                    </VerticalStackLayout>
                </Border>

                <!-- What the soft keys do. -->
                <Grid Grid.Row="2" ColumnDefinitions="*,Auto" Padding="8,2"
                      BackgroundColor="{AppThemeBinding Light={StaticResource Gray100}, Dark={StaticResource Gray900}}">
                    <Label Text="Options" FontAttributes="Bold" />
                    <Label Grid.Column="1" Text="Back" FontAttributes="Bold" />
                </Grid>
            </Grid>

        </ContentPage>
        """;

    /// <summary>
    /// OnSoftKey is the code that SoftKeys.Press reaches. Returning false for the right key while
    /// the menu is closed is what lets the activity raise Back. ShowMenu disables only the Button
    /// children of ItemList, so the Status label is left alone. It moves the focus through
    /// Dispatcher.Dispatch, so the request runs after the visibility and enabled changes have been
    /// queued.
    /// </summary>
    private const string MauiPageCode = """
        namespace __NAMESPACE__;

        /// <summary>
        /// A keypad phone's screen: a list the D-pad moves through, an options menu on the left soft
        /// key that holds the focus while it's open, and back on the right soft key (or Back), which
        /// closes the menu first.
        /// </summary>
        public partial class MainPage : ContentPage
        {
            const string Prompt = "Up and down to choose, OK to pick.";

            public MainPage()
            {
                InitializeComponent();
                Status.Text = Prompt;
                // Once the page is on screen: a request before that is lost.
                Loaded += (_, _) => FirstItem.Focus();
            }

            protected override void OnAppearing()
            {
                base.OnAppearing();
                SoftKeys.Handler = OnSoftKey;
            }

            protected override void OnDisappearing()
            {
                SoftKeys.Handler = null;
                base.OnDisappearing();
            }

            /// <summary>The left soft key opens and closes the menu; the right one closes it, or isn't taken (so it's Back).</summary>
            bool OnSoftKey(SoftKey key)
            {
                if (key == SoftKey.Options)
                {
                    ShowMenu(!OptionsMenu.IsVisible);
                    return true;
                }
                if (!OptionsMenu.IsVisible)
                    return false;
                ShowMenu(false);
                return true;
            }

            /// <summary>The phone's Back key closes the menu first.</summary>
            protected override bool OnBackButtonPressed()
            {
                if (!OptionsMenu.IsVisible)
                    return base.OnBackButtonPressed();
                ShowMenu(false);
                return true;
            }

            /// <summary>Opens or closes the menu; while it's open, the list can't take the focus.</summary>
            void ShowMenu(bool open)
            {
                OptionsMenu.IsVisible = open;
                foreach (var item in ItemList.Children.OfType<Button>())
                    item.IsEnabled = !open;
                Dispatcher.Dispatch(() => (open ? ClearOption : FirstItem).Focus());
            }

            void OnItemClicked(object? sender, EventArgs e)
            {
                if (sender is Button item)
                    Status.Text = $"You picked {item.Text}.";
            }

            void OnClearClicked(object? sender, EventArgs e)
            {
                Status.Text = Prompt;
                ShowMenu(false);
            }

            void OnCloseMenuClicked(object? sender, EventArgs e) => ShowMenu(false);
        }
        """;

    /// <summary>
    /// Two templates, each bound to CreateAsync with the base short name, the base file passed on
    /// as mainFile, and the apply step that flavours the project: ApplyAndroid for "android",
    /// ApplyMaui for "maui".
    /// </summary>
    public static IEnumerable<ProjectTemplate> All() =>
    [
        new(
            "dotnet.android.keypad",
            ".NET Android Keypad App",
            "C#/Mobile",
            (request, output, cancellationToken) => CreateAsync("android", "MainActivity.cs", ApplyAndroid, request, output, cancellationToken))
        {
            Description = "An Android app in C# for keypad phones without a touch screen: a list the D-pad moves through, an options menu on the left soft key and back on the right (needs the .NET 'android' workload)",
            Icon = ProjectTemplateIcon.Mobile,
            Badge = "C#",
            DefaultName = "KeypadApp",
            UsesSolution = true,
            Order = 5,
        },
        new(
            "dotnet.maui.keypad",
            ".NET MAUI Keypad App",
            "C#/Mobile",
            (request, output, cancellationToken) => CreateAsync("maui", "MainPage.xaml", ApplyMaui, request, output, cancellationToken))
        {
            Description = "A .NET MAUI app whose Android target suits keypad phones without a touch screen: the D-pad, an options menu on the left soft key and back on the right (needs the .NET 'maui' workload)",
            Icon = ProjectTemplateIcon.Mobile,
            Badge = "C#",
            DefaultName = "MauiKeypadApp",
            UsesSolution = true,
            Order = 25,
        },
    ];

    /// <summary>
    /// The base template's project, then the keypad flavour over it; a failure to flavour is
    /// reported (the project works as the base made it).
    /// </summary>
    private static async Task<ProjectTemplateResult> CreateAsync(
        string shortName,
        string mainFile,
        Action<string, string> apply,
        ProjectTemplateRequest request,
        IOutputPane output,
        CancellationToken cancellationToken)
    {
        // Runs the base template first; every apply step reads files this call creates, such as
        // MainActivity.cs, MainPage.xaml.cs and AndroidManifest.xml.
        var created = await DotNetTemplates.CreateAsync(shortName, mainFile, request, output, cancellationToken);
        // A failed base creation comes back unchanged, and no keypad files are written.
        if (!created.Succeeded)
            return created;

        // The filter catches only the exceptions the apply steps and file calls raise for missing
        // or unreadable files, denied access, or a base file of the wrong shape; any other
        // exception propagates to the caller.
        try
        {
            // The apply steps write file by file, so a throw part-way through leaves the files
            // written before it in their new form.
            apply(request.ProjectDirectory, request.Name);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // The failure goes only to the output pane; the result below still reports the base
            // creation's success.
            output.WriteLine("The project was made, but not as a keypad app: " + e.Message);
        }

        // The same result is returned whether or not the keypad flavour was applied.
        return created;
    }

    /// <summary>AndroidManifest.xml's content, with the keypad features before the application element.</summary>
    internal static string WithFeatures(string manifest)
    {
        // Takes the first "<application" in the text; without one there is no place for the
        // features, so the manifest is rejected rather than written.
        var application = ApplicationElement().Match(manifest);
        if (!application.Success)
            throw new InvalidDataException("AndroidManifest.xml has no <application> element.");

        // Searching back from the match gives the start of its line, so the features go in above
        // the element's indentation. Example: with "<manifest>\n  <application" the newline is at
        // 10, start is 11, and the block lands before the two spaces. With no newline before the
        // element, LastIndexOf returns -1 and start is 0.
        var start = manifest.LastIndexOf('\n', application.Index) + 1;
        // The inserted lines take the manifest's own line ending, so a CRLF file stays CRLF.
        var features = Features.Replace("\n", NewLine(manifest));
        // The manifest is otherwise kept as it was; only the features block is spliced in at
        // start.
        return manifest[..start] + features + manifest[start..];
    }

    /// <summary>The file-scoped namespace the base template put, checked it's there.</summary>
    internal static string NamespaceOf(string code)
    {
        // Only the first file-scoped declaration counts. A block-scoped "namespace X { }" does not
        // match and leads to the throw below.
        var match = FileScopedNamespace().Match(code);
        if (match is null || !match.Success)
            throw new InvalidDataException("The template's code has no file-scoped namespace.");
        // Group 1 is the dotted name. Example: "namespace KeypadApp.Core;" gives "KeypadApp.Core".
        return match.Groups[1].Value;
    }

    /// <summary>
    /// Any CRLF in the text makes the whole text count as CRLF; otherwise it is LF.
    /// </summary>
    private static string NewLine(string text) =>
        text.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";

    internal static void ApplyAndroid(string directory, string name)
    {
        // Goes through File.WriteAllText rather than Write, so the manifest keeps its own line
        // endings, which WithFeatures has matched.
        var manifest = Path.Combine(directory, "AndroidManifest.xml");
        File.WriteAllText(manifest, WithFeatures(File.ReadAllText(manifest)));

        // The namespace is read from the base MainActivity.cs before the next call overwrites that
        // same file.
        var activity = Path.Combine(directory, "MainActivity.cs");
        var ns = NamespaceOf(File.ReadAllText(activity));
        // The whole activity is replaced; only its namespace carries over from the base template.
        Write(activity, AndroidActivity.Replace("__NAMESPACE__", ns));
        // Replaces the base layout with the keypad screen. The item1, item2, item3, status, menu,
        // clear and close_menu ids that AndroidActivity looks up are defined here.
        Write(Path.Combine(directory, "Resources", "layout", "activity_main.xml"), AndroidLayout);
        // The layout's rows use this selector. Android takes the first item whose states match, so
        // the focused entry has to come before the plain one.
        Write(Path.Combine(directory, "Resources", "drawable", "keypad_item.xml"), """
            <?xml version="1.0" encoding="utf-8"?>
            <!-- A row's background: the accent while it has the focus. -->
            <selector xmlns:android="http://schemas.android.com/apk/res/android">
                <item android:state_focused="true" android:drawable="@color/keypad_accent" />
                <item android:drawable="@android:color/transparent" />
            </selector>
            """);
        // Order matters for the same first-match rule: focus wins over disabled, and disabled wins
        // over the default colour.
        Write(Path.Combine(directory, "Resources", "color", "keypad_item_text.xml"), """
            <?xml version="1.0" encoding="utf-8"?>
            <!-- A row's text: white on the accent while it has the focus. -->
            <selector xmlns:android="http://schemas.android.com/apk/res/android">
                <item android:state_focused="true" android:color="#FFFFFF" />
                <item android:state_enabled="false" android:color="#9E9E9E" />
                <item android:color="#212121" />
            </selector>
            """);
        // The layout and the drawable refer to keypad_accent and keypad_bar, so this file has to
        // exist for those references to resolve when the app is built.
        Write(Path.Combine(directory, "Resources", "values", "keypad_colors.xml"), """
            <?xml version="1.0" encoding="utf-8"?>
            <resources>
                <color name="keypad_accent">#1565C0</color>
                <color name="keypad_bar">#EEEEEE</color>
            </resources>
            """);
    }

    /// <summary>
    /// The MAUI project keeps its Android files under Platforms/Android. The rest of the rewrite
    /// touches the shared project root.
    /// </summary>
    internal static void ApplyMaui(string directory, string name)
    {
        var manifest = Path.Combine(directory, "Platforms", "Android", "AndroidManifest.xml");
        // The features go into the Android target's manifest only, as for the plain Android
        // project.
        File.WriteAllText(manifest, WithFeatures(File.ReadAllText(manifest)));

        var page = Path.Combine(directory, "MainPage.xaml.cs");
        // The namespace comes from MainPage.xaml.cs, which is read here before the write at the
        // end overwrites it.
        var ns = NamespaceOf(File.ReadAllText(page));
        var androidActivity = Path.Combine(directory, "Platforms", "Android", "MainActivity.cs");
        // The base activity's [Activity(...)] text is kept and pasted into the new activity, so
        // settings such as its theme and launcher flags carry over unchanged.
        var activity = ActivityAttribute().Match(File.ReadAllText(androidActivity));
        // With no attribute there would be nothing to put in place of __ACTIVITY__, so the step
        // stops here; the manifest has already been rewritten by then.
        if (activity is null || !activity.Success)
            throw new InvalidDataException("The template's MainActivity has no [Activity] attribute.");
        // __NAMESPACE__ is filled in first, then __ACTIVITY__ is swapped for the matched attribute
        // text exactly as the base template wrote it.
        Write(androidActivity, MauiActivity.Replace("__NAMESPACE__", ns).Replace("__ACTIVITY__", activity.Value));
        // SoftKeys.cs sits at the project root, where both MainPage and the Android MainActivity
        // can reach it in the shared namespace.
        Write(Path.Combine(directory, "SoftKeys.cs"), MauiSoftKeys.Replace("__NAMESPACE__", ns));
        // The name goes into a XAML attribute, so it is escaped first: "A&B" becomes "A&amp;B" and
        // a quote becomes "&quot;".
        Write(Path.Combine(directory, "MainPage.xaml"), MauiPage.Replace("__NAMESPACE__", ns).Replace("__TITLE__", SecurityElement.Escape(name)));
        // The code-behind is written last among the page files; its field names (Status,
        // FirstItem, ItemList, OptionsMenu, ClearOption) match the x:Name values in MainPage.xaml.
        Write(page, MauiPageCode.Replace("__NAMESPACE__", ns));
        // Runs last, so a base App.xaml.cs that doesn't open AppShell is only found after every
        // other file has been written.
        WithoutShell(directory);
    }

    /// <summary>
    /// A keypad phone's screen is a page on its own: App.xaml.cs opens the page instead of the
    /// shell, and the base template's AppShell files go.
    /// </summary>
    internal static void WithoutShell(string directory)
    {
        // App.xaml.cs has to name MainPage instead of AppShell, or it would still refer to the
        // AppShell files deleted below.
        var startup = Path.Combine(directory, "App.xaml.cs");
        var code = File.ReadAllText(startup);
        // Requires the exact text "new AppShell()"; any other way of creating the shell counts as
        // absent and is rejected.
        if (!code.Contains("new AppShell()", StringComparison.Ordinal))
            throw new InvalidDataException("The template's App.xaml.cs doesn't open AppShell.");
        // Replaces every occurrence, and keeps the file's own line endings by writing it directly.
        File.WriteAllText(startup, code.Replace("new AppShell()", "new MainPage()"));

        // Each file is deleted only if present, so a base template without one of them is not an
        // error.
        foreach (var gone in new[] { "AppShell.xaml", "AppShell.xaml.cs" }.Select(f => Path.Combine(directory, f)))
            if (File.Exists(gone))
                File.Delete(gone);
    }

    /// <summary>
    /// Used for every file generated from a constant here; the files that are edited in place (the
    /// manifest and App.xaml.cs) go through File.WriteAllText instead.
    /// </summary>
    private static void Write(string path, string text)
    {
        // Creates folders the base template may not have, such as Resources/color or
        // Resources/values, before writing into them.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Line endings become LF, trailing newlines collapse to exactly one, and the text is
        // written as UTF-8 without a byte-order mark. Example: "a\r\nb\n\n" is written as
        // "a\nb\n".
        File.WriteAllText(path, text.ReplaceLineEndings("\n").TrimEnd('\n') + "\n", new UTF8Encoding(false));
    }

    /// <summary>
    /// \b ends the match at the element name. "&lt;application android:label=" matches, while
    /// "&lt;applications" does not.
    /// </summary>
    [GeneratedRegex("<application\\b")]
    private static partial Regex ApplicationElement();

    /// <summary>
    /// Multiline makes ^ match at each line start, so the declaration can follow usings or
    /// comments. Example: "  namespace Foo.Bar ;" captures "Foo.Bar".
    /// </summary>
    [GeneratedRegex(@"^\s*namespace\s+([\w.]+)\s*;", RegexOptions.Multiline)]
    private static partial Regex FileScopedNamespace();

    [GeneratedRegex(@"\[Activity\(.*\)\]")]
    private static partial Regex ActivityAttribute();
}
