/*
 * Tests for the feature-phone plug-in, driven through the context that the shell's loader
 * activated. System and Builder look up the registered project systems and build providers by id.
 * The tests then open a KaiOS app folder, build it into bin/application.zip and clean it, create a
 * Cloud Phone widget from a template, and read the build pane's diagnostics. Each test writes its
 * own files into a TempFolder, so no test sees another's output.
 */
using System.IO.Compression;
using TordaTia.Sdk;
using TordaTia.Tests;

namespace TordaTia.Plugin.FeaturePhone.Tests;

/// <summary>The jobs, through the plug-in the shell's loader made and activated.</summary>
public sealed class PluginTests
{
    /// <summary>
    /// xUnit makes a new instance of the class for each test, so every test gets a freshly loaded
    /// and activated plug-in and its own recorded registrations.
    /// </summary>
    readonly RecordingPluginContext _context = Loaded.Activate();

    /// <summary>
    /// Single throws when no registration has the id, and also when two do, so a duplicate id fails
    /// the test as well.
    /// </summary>
    IProjectSystem System(string id) => _context.All<IProjectSystem>().Single(s => s.Id == id);
    IBuildProvider Builder(string id) => _context.All<IBuildProvider>().Single(b => b.Id == id);

    [Fact]
    public void The_plugin_registers_its_project_systems_builds_debugging_and_templates()
    {
        // Assert.Equal on sequences compares them element by element, so these lines also fix the
        // order in which the systems and builders are registered.
        Assert.Equal(["featurephone.kaios", "featurephone.cloudphone"], _context.All<IProjectSystem>().Select(s => s.Id));
        Assert.Equal(["featurephone.kaios", "featurephone.cloudphone"], _context.All<IBuildProvider>().Select(b => b.Id));
        // Only the KaiOS side registers a debug provider; Assert.Single fails if a Cloud Phone one
        // appears.
        Assert.Equal("featurephone.kaios", Assert.Single(_context.All<IDebugProvider>()).Id);
        Assert.Equal(["featurephone.cloudphone.plain", "featurephone.cloudphone.react", "featurephone.cloudphone.vue", "featurephone.cloudphone.svelte"],
            _context.All<ProjectTemplate>().Select(t => t.Id));
    }

    [Fact]
    public async Task A_KaiOS_app_folder_opens_as_a_project()
    {
        using var app = new TempFolder();
        Apps.WriteKaiOs2(app);
        var system = System("featurephone.kaios");

        Assert.True(system.CanLoad(app.Path));
        // The node's Name comes from the manifest's name. Its Path is the manifest.webapp file,
        // not the folder that CanLoad was given.
        var node = await system.LoadAsync(app.Path, CancellationToken.None);

        Assert.Equal("My Cool App!", node.Name);
        Assert.Equal("KaiOS 2.5 app", node.Detail);
        Assert.Equal(Path.Combine(app.Path, "manifest.webapp"), node.Path);
        Assert.True(node.IsRunnable);
    }

    [Fact]
    public async Task A_KaiOS_app_builds_into_application_zip_with_its_warnings_said()
    {
        using var app = new TempFolder();
        // The script uses optional chaining. Column 41 in the expected warning is where "?."
        // starts: "var title = " is 12 characters and "document.querySelector('h1')" is 28 more,
        // so 40 characters come before it.
        Apps.WriteKaiOs2(app, "var title = document.querySelector('h1')?.textContent;\n");
        // A build that stopped midway left its temporary zip behind.
        app.Write("bin/application.zip.tmp", "left by a build that stopped midway");
        var output = new RecordingPane();

        var code = await Builder("featurephone.kaios").BuildAsync(Loaded.Folder(app.Path), output, CancellationToken.None);

        // Warnings alone leave the exit code at 0, and the leftover .tmp file does not stop the
        // build.
        Assert.Equal(0, code);
        Assert.Contains("app.js(1,41): warning KO302:", output.Text);
        using var zip = ZipFile.OpenRead(Path.Combine(app.Path, "bin", "application.zip"));
        // Order() sorts the names, so the check does not depend on the order the entries were
        // written in. Neither the .tmp leftover nor anything else under bin is packaged.
        Assert.Equal(["app.js", "icons/112.png", "icons/56.png", "index.html", "manifest.webapp"], zip.Entries.Select(e => e.FullName).Order());
    }

    [Fact]
    public async Task A_KaiOS_app_with_an_error_is_not_packaged_and_clean_deletes_the_package()
    {
        using var app = new TempFolder();
        Apps.WriteKaiOs2(app);
        var builder = Builder("featurephone.kaios");
        // The first build makes a package so that Clean has something to delete.
        Assert.Equal(0, await builder.BuildAsync(Loaded.Folder(app.Path), new RecordingPane(), CancellationToken.None));
        var package = Path.Combine(app.Path, "bin", "application.zip");
        Assert.True(File.Exists(package));

        Assert.Equal(0, await builder.CleanAsync(Loaded.Folder(app.Path), new RecordingPane(), CancellationToken.None));
        Assert.False(File.Exists(package));

        // KO102: without a description KaiOS 2.5 won't install it.
        File.WriteAllText(Path.Combine(app.Path, "manifest.webapp"),
            File.ReadAllText(Path.Combine(app.Path, "manifest.webapp")).Replace("\"description\": \"A test app\",", ""));
        var output = new RecordingPane();
        // An error turns the exit code into 1.
        Assert.Equal(1, await builder.BuildAsync(Loaded.Folder(app.Path), output, CancellationToken.None));
        Assert.Contains("error KO102: manifest.webapp needs a description.", output.Text);
        // Clean removed the package above, so its absence here shows that the failed build wrote
        // none.
        Assert.False(File.Exists(package));
    }

    [Fact]
    public async Task The_plain_widget_template_makes_a_widget_that_opens_and_checks_clean()
    {
        using var parent = new TempFolder();
        // The angle brackets test escaping: the HTML title must hold &lt; and &gt;, while the
        // loaded node keeps the raw name.
        var folder = Path.Combine(parent.Path, "Weather <1>");
        var template = _context.All<ProjectTemplate>().Single(t => t.Id == "featurephone.cloudphone.plain");

        var result = await template.Create(new ProjectTemplateRequest("Weather <1>", folder, null, parent.Path), new RecordingPane(), CancellationToken.None);

        Assert.True(result.Succeeded);
        Assert.Equal(Path.Combine(folder, "app.js"), result.FileToOpen);
        Assert.Contains("<title>Weather &lt;1&gt;</title>", File.ReadAllText(Path.Combine(folder, "index.html")));
        // Png.SizeOf reads the width and height from the file; the template writes an 80 by 80
        // icon.
        Assert.Equal((80, 80), Png.SizeOf(Path.Combine(folder, "icon.png")));

        var system = System("featurephone.cloudphone");
        Assert.True(system.CanLoad(folder));
        var node = await system.LoadAsync(folder, CancellationToken.None);
        Assert.Equal("Weather <1>", node.Name);

        // Only the reminder that it has no URL yet: the soft keys, the icon and the rest pass.
        var output = new RecordingPane();
        // The exit code is 0 and the summary counts no errors or warnings. CP122 appears only as a
        // message, because this widget has no URL at all.
        Assert.Equal(0, await Builder("featurephone.cloudphone").BuildAsync(Loaded.Folder(folder), output, CancellationToken.None));
        Assert.Contains("0 error(s), 0 warning(s).", output.Text);
        Assert.Contains("message CP122:", output.Text);
    }

    [Fact]
    public async Task A_widget_check_reports_what_Cloud_Phone_lacks_and_an_http_url_stops_the_build()
    {
        using var widget = new TempFolder();
        // An http URL, as opposed to a missing one, is what turns CP122 into an error.
        widget.Write("cloudphone.json", """{ "name": "Beeper", "url": "http://example.com/" }""");
        widget.Write("index.html", "<script src=\"app.js\"></script>\n");
        widget.Write("app.js", "var sound = new AudioContext();\ndocument.addEventListener('keydown', e => { if (e.key === 'SoftLeft') beep(); });\n");
        var output = new RecordingPane();

        // The build returns 1 because of the CP122 error; the two warnings on their own would not
        // fail it.
        Assert.Equal(1, await Builder("featurephone.cloudphone").BuildAsync(Loaded.Folder(widget.Path), output, CancellationToken.None));

        // Column 17 is AudioContext, since "var sound = new " is 16 characters.
        Assert.Contains("app.js(1,17): warning CP101:", output.Text);
        // Column 59 is 'SoftLeft': "document.addEventListener(" is 26 characters, "'keydown', " 11
        // more, "e => { " 7, "if (" 4 and "e.key === " 10, which makes 58.
        Assert.Contains("app.js(2,59): warning CP109:", output.Text);
        Assert.Contains("warning CP120:", output.Text);
        Assert.Contains("error CP122: The widget's URL (http://example.com/) has to be HTTPS", output.Text);
    }
}
