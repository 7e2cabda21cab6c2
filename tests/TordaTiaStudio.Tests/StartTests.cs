/*
 * Starts each product through App as the desktop host would, on Avalonia's headless platform, and
 * checks what appears. The checks cover the terms window first, the main window's menus, tool
 * windows and start page, the command palette, where overflowing tool tabs are saved, and the
 * explorer products' layouts. Start points the data root at a new temp folder and sets
 * Product.Current, so each start sees fresh settings. Open, filled by class-wide window events, is
 * how tests find windows that App opened. Settle pumps the UI dispatcher so posted work lands
 * before assertions.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Dock.Avalonia.Controls;
using Dock.Model.Core;
using TordaTia.Core;
using TordaTia.Studio.Views;
using Xunit;

namespace TordaTia.Studio.Tests;

/// <summary>The products start as App starts them: terms first, then the IDE in its window.</summary>
public sealed class StartTests
{
    /// <summary>
    /// Every window currently open, kept by the class handlers registered in the static
    /// constructor. It is static because those handlers apply to all windows.
    /// </summary>
    private static readonly List<Window> Open = [];
    /// <summary>
    /// Lifetimes whose Exit event has fired, so a test can tell which start quit.
    /// </summary>
    private static readonly List<IClassicDesktopStyleApplicationLifetime> Exited = [];

    static StartTests()
    {
        Window.WindowOpenedEvent.AddClassHandler<Window>((window, _) => Open.Add(window));
        Window.WindowClosedEvent.AddClassHandler<Window>((window, _) => Open.Remove(window));
    }

    /// <summary>Starts a product on a fresh data folder, with its terms already accepted when asked.</summary>
    private static (ClassicDesktopStyleApplicationLifetime Lifetime, string Data) Start(Product product, bool termsAccepted, params string[] args)
    {
        var data = Directory.CreateTempSubdirectory("studio-start").FullName;
        // SettingsStore() with no folder resolves under this root, as the folder read back in the
        // terms test shows, so each start gets its own settings.
        Environment.SetEnvironmentVariable(Product.DataRootVariable, data);
        Product.Current = product;
        if (termsAccepted)
        {
            var settings = new SettingsStore();
            // Saving the current terms version as accepted lets App skip the terms window.
            settings.Current.Terms = new TermsAcceptance { Version = Services.LegalTerms.Current.Version, Accepted = DateTimeOffset.Now };
            settings.Save();
        }
        // Closes windows left by an earlier start. ToList copies Open first because each close
        // removes the window from it.
        foreach (var window in Open.ToList())
            window.Close();
        var lifetime = new ClassicDesktopStyleApplicationLifetime { Args = args };
        lifetime.Exit += (_, _) => Exited.Add(lifetime);
        var app = new App { ApplicationLifetime = lifetime };
        app.OnFrameworkInitializationCompleted();
        // The desktop lifetime shows its main window once it has been assigned.
        if (lifetime.MainWindow is { IsVisible: false } main)
            main.Show();
        Settle();
        return (lifetime, data);
    }

    /// <summary>
    /// Twenty rounds of running queued UI jobs with a 10 ms sleep, about 200 ms in all, give async
    /// work that posts back to the dispatcher time to finish.
    /// </summary>
    private static void Settle()
    {
        for (var i = 0; i < 20; i++)
        {
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(10);
        }
    }

    private static void Click(Window window, string text)
    {
        // Finds a button by its visible text, whether its content is AccessText with an access key
        // such as "_Accept" or a plain string.
        var button = window.GetLogicalDescendants().OfType<Button>()
            .First(b => b.Content is AccessText { Text: var t } && t == text || b.Content as string == text);
        // Raising ClickEvent directly runs the button's handlers without any pointer input.
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Settle();
    }

    /// <summary>
    /// Flattens the dock tree depth first, with each dock listed before its children; only
    /// VisibleDockables is walked.
    /// </summary>
    private static IEnumerable<IDockable> Dockables(IDockable dockable)
        => dockable is IDock { VisibleDockables: { } children }
            ? children.SelectMany(Dockables).Prepend(dockable)
            : [dockable];

    private static List<IDockable> Layout(MainWindow window)
        => Dockables(((DockControl)window.DockArea.Content!).Layout!).ToList();

    [AvaloniaFact]
    public void TermsComeFirstAcceptingStartsTheIdeAndDecliningQuits()
    {
        // Without accepted terms only the terms window opens, and no main window is set until
        // Accept.
        var (accepted, data) = Start(Product.Studio, termsAccepted: false);
        var terms = Assert.Single(Open);
        Assert.Null(accepted.MainWindow);
        Click(terms, "_Accept");
        var window = Assert.IsType<MainWindow>(accepted.MainWindow);
        Assert.True(window.IsVisible);
        // Reads settings back from the product's data folder under the temp root to confirm the
        // acceptance was saved.
        var settings = new SettingsStore(Path.Combine(data, Product.Studio.DataFolder));
        settings.Load();
        Assert.True(Services.LegalTerms.Current.IsAcceptedBy(settings.Current.Terms));
        window.Close();
        Settle();

        // Declining exits this lifetime without a main window, while the earlier, accepted
        // lifetime stays out of Exited.
        var (declined, _) = Start(Product.Studio, termsAccepted: false);
        Click(Assert.Single(Open), "_Decline");
        Assert.Contains(declined, Exited);
        Assert.Null(declined.MainWindow);
        Assert.DoesNotContain(accepted, Exited);
    }

    [AvaloniaFact]
    public void MainWindowOpensWithMenusToolWindowsStartPageAndTheFolderGiven()
    {
        var folder = Directory.CreateTempSubdirectory("studio-folder").FullName;
        File.WriteAllText(Path.Combine(folder, "readme.md"), "# Hello\n");
        var (lifetime, _) = Start(Product.Studio, termsAccepted: true, folder);
        var window = Assert.IsType<MainWindow>(lifetime.MainWindow);

        var menus = window.MainMenu.Items.OfType<MenuItem>().Select(m => m.Header as string).ToList();
        // File, Edit and View must lead the menu bar; Help only has to be present somewhere.
        Assert.Equal(["_File", "_Edit", "_View"], menus.Take(3));
        Assert.Contains("_Help", menus);

        var layout = Layout(window);
        Assert.Contains(layout, d => d.Id == "projectExplorer");
        Assert.Contains(layout, d => d.Id == "output");
        var start = Assert.IsType<StartPage>(layout.OfType<Dock.Model.Avalonia.Controls.Document>().Single(d => d.Title == "Start Page").Content);
        Assert.Contains(start.GetLogicalDescendants().OfType<Button>(), b => b.IsVisible && b.Content as string == "Command Palette…");

        // The folder given on the command line is the Project Explorer's root.
        var explorer = layout.OfType<Dock.Model.Avalonia.Controls.Tool>().Single(t => t.Id == "projectExplorer").Content as ProjectExplorerView;
        // The tree's single root item is the folder passed as the command-line argument.
        var root = Assert.IsType<FileNode>(Assert.Single(explorer!.GetLogicalDescendants().OfType<TreeView>().First().ItemsSource!.Cast<object>()));
        Assert.Equal(folder, root.FullPath);
        Assert.Contains(Path.GetFileName(folder), window.Title);

        // The command palette runs what is picked in it: here, the Error List tool window.
        var palette = window.MainMenu.GetLogicalDescendants().OfType<MenuItem>().First(m => m.Header as string == "Command _Palette…");
        // Executes the menu item's command directly, which should put a QuickPick into the palette
        // host.
        palette.Command!.Execute(null);
        Settle();
        var pick = Assert.IsType<QuickPick>(window.PaletteHost.Content);
        pick.GetLogicalDescendants().OfType<TextBox>().First().Text = "Error List";
        Settle();
        pick.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
        Settle();
        var errors = Layout(window).Single(d => d.Id == "errorList");
        // The Error List must be present and also the active dockable of the dock that owns it.
        Assert.Same(errors, ((IDock)errors.Owner!).ActiveDockable);
        window.Close();
    }

    [AvaloniaFact]
    public void ToolTabsPinnedForWantOfRoomAreSavedInTheirPlace()
    {
        // The dock's own theme draws the tab strips whose width the overflow follows.
        var theme = new Dock.Avalonia.Themes.Fluent.DockFluentTheme();
        Avalonia.Application.Current!.Styles.Add(theme);
        try
        {
            var (lifetime, _) = Start(Product.Studio, termsAccepted: true);
            var window = Assert.IsType<MainWindow>(lifetime.MainWindow);
            // At 800 px wide the left strip can't hold every tab, so some are taken out of the
            // visible layout.
            window.Width = 800;
            Settle();
            // Reaches the dock host through the layout's factory to read the captured tool-window
            // state.
            var host = ((Services.DockHost.TordaTiaDockFactory)((DockControl)window.DockArea.Content!).Layout!.Factory!).Host;
            var left = host.CaptureState().ToolWindows.Where(t => t.Value is { Location: "Left", Hidden: false }).ToList();
            // At least one visible left tool window is missing from the laid-out dockables,
            // meaning it was moved aside for room.
            Assert.Contains(left, t => Layout(window).All(d => d.Id != t.Key));
            // Attach lays the tabs out by their saved index, and shows the first.
            Assert.Equal(["projectExplorer", "gitChanges", "toolbox", "outline", "testExplorer"], left.OrderBy(t => t.Value.Index).Select(t => t.Key));
            // The saved indexes are 0 to 4 with no gaps or repeats.
            Assert.Equal([0, 1, 2, 3, 4], left.Select(t => t.Value.Index).Order());
            // Being moved aside for room is not saved as a pin the user made.
            Assert.All(left, t => Assert.False(t.Value.Pinned));
            window.Close();
        }
        finally
        {
            Avalonia.Application.Current.Styles.Remove(theme);
        }
    }

    [AvaloniaTheory]
    [InlineData("dbexplorer", "databaseExplorer")]
    [InlineData("cacheexplorer", "cacheExplorer")]
    public void ExplorersStartWithTheirOwnToolWindow(string product, string toolWindow)
    {
        // Any product other than "dbexplorer" maps to CacheExplorer, which covers both data rows.
        var explorer = product == "dbexplorer" ? Product.DbExplorer : Product.CacheExplorer;
        try
        {
            var (lifetime, _) = Start(explorer, termsAccepted: true);
            var window = Assert.IsType<MainWindow>(lifetime.MainWindow);
            Assert.Equal(explorer.Name, window.Title);
            var layout = Layout(window);
            Assert.Contains(layout, d => d.Id == toolWindow);
            Assert.DoesNotContain(layout, d => d.Id == "terminal");
            window.Close();
        }
        finally
        {
            // Product.Current is static, so Studio is restored for the other tests.
            Product.Current = Product.Studio;
        }
    }
}
