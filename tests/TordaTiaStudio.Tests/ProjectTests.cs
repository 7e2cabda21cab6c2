/*
 * Tests ProjectService, BuildTargets and UserTemplates with a fake project system. FakeProjects
 * claims any folder holding app.proj and loads it as a solution with two projects: a runnable app
 * offering Debug and Release, and a library offering Debug only. It also counts loads and lets a
 * test raise TreeChanged. The build-target tests check that choices are saved per folder through
 * SettingsStore and fall back when the loaded projects don't offer them. The last test exports a
 * folder as a template and creates a renamed project from it.
 */
using TordaTia.Core;
using TordaTia.Sdk;
using TordaTia.Studio.Services;
using Xunit;

namespace TordaTia.Studio.Tests;

public sealed class ProjectTests
{
    /// <summary>A project system that reads any folder holding an app.proj: the folder as a solution with two projects.</summary>
    private sealed class FakeProjects : IProjectSystem
    {
        public string Id => "fake";
        public string DisplayName => "Fake";
        /// <summary>
        /// Incremented with Interlocked so that loads running at the same time are all counted.
        /// </summary>
        public int Loads;
        public event Action<string>? TreeChanged;
        public bool CanLoad(string folder) => File.Exists(Path.Combine(folder, "app.proj"));
        public bool IsProjectFile(string path) => path.EndsWith(".proj", StringComparison.Ordinal);
        /// <summary>
        /// Raises TreeChanged as the system would when its files change.
        /// </summary>
        public void Touch(string folder) => TreeChanged?.Invoke(folder);

        public Task<ProjectNode> LoadAsync(string folder, CancellationToken cancellationToken)
        {
            Interlocked.Increment(ref Loads);
            var app = new ProjectNode("app", ProjectNodeKind.Project)
            {
                Path = Path.Combine(folder, "app.proj"), IsRunnable = true, Configurations = ["Debug", "Release"],
            };
            var library = new ProjectNode("lib", ProjectNodeKind.Project) { Path = Path.Combine(folder, "lib.proj"), Configurations = ["Debug"] };
            return Task.FromResult(new ProjectNode("folder", ProjectNodeKind.Solution) { Path = folder, Children = [app, library] });
        }
    }

    private static string Folder(bool project)
    {
        var folder = Directory.CreateTempSubdirectory("studio-projects").FullName;
        if (project)
            File.WriteAllText(Path.Combine(folder, "app.proj"), "<Project><PropertyGroup><TargetFrameworks>net10.0;net10.0-android</TargetFrameworks></PropertyGroup></Project>");
        return folder;
    }

    /// <summary>Opens a folder and waits for the tree that loading it brings.</summary>
    private static async Task OpenAsync(ProjectService projects, string? folder)
    {
        var loaded = new TaskCompletionSource();
        // Changed can fire while loading is still under way; a null Status is taken to mean the
        // load is done.
        void OnChanged() { if (projects.Status is null) loaded.TrySetResult(); }
        projects.Changed += OnChanged;
        projects.Open(folder);
        // The timeout makes a load that never finishes fail the test instead of hanging it.
        await loaded.Task.WaitAsync(TimeSpan.FromSeconds(10));
        projects.Changed -= OnChanged;
    }

    [Fact]
    public async Task FolderOpensWithTheSystemThatClaimsIt()
    {
        var registry = new ProjectSystemRegistry();
        var system = new FakeProjects();
        registry.Register(system);
        var projects = new ProjectService(registry, null);

        var folder = Folder(project: true);
        await OpenAsync(projects, folder);
        Assert.Same(system, projects.System);
        Assert.Equal(["app", "lib"], projects.Tree!.Children.Select(c => c.Name));

        // The system saying its files changed loads the folder again.
        var first = projects.Tree;
        var reloaded = new TaskCompletionSource();
        // Completes only on a new, non-null tree, so the tree from the first load doesn't count.
        projects.Changed += () => { if (projects.Tree is not null && projects.Tree != first) reloaded.TrySetResult(); };
        system.Touch(folder);
        await reloaded.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // The first open and the reload make two loads.
        Assert.Equal(2, system.Loads);

        // A folder no system claims has no projects.
        await OpenAsync(projects, Folder(project: false));
        Assert.Null(projects.System);
        Assert.Null(projects.Tree);
    }

    [Fact]
    public async Task BuildTargetsAreKeptPerFolder()
    {
        var registry = new ProjectSystemRegistry();
        registry.Register(new FakeProjects());
        var data = Directory.CreateTempSubdirectory("studio-settings").FullName;
        var settings = new SettingsStore(data);
        var projects = new ProjectService(registry, null);
        var targets = new BuildTargets(projects, settings);
        var folder = Folder(project: true);
        var app = Path.Combine(folder, "app.proj");

        targets.SetRoot(folder);
        await OpenAsync(projects, folder);
        // The configurations come from the loaded projects, with Debug as the default. app is the
        // only runnable project, and no startup project is chosen yet, which
        // IsStartupProject(null) confirms.
        Assert.Equal(["Debug", "Release"], targets.Configurations);
        Assert.Equal("Debug", targets.Configuration);
        Assert.Equal([("app", app)], targets.RunnableProjects);
        Assert.Null(targets.StartupProject);
        Assert.True(targets.IsStartupProject(null));

        targets.SetConfiguration("Release");
        targets.SetStartupProject(app);
        Assert.Equal(["net10.0", "net10.0-android"], targets.TargetFrameworks);
        targets.SetTargetFramework("net10.0-android");
        // The run configuration is stored against the project's path.
        targets.SetRunConfiguration(app, new RunConfiguration
        {
            Arguments = "--port 8080", WorkingDirectory = "data", Environment = new() { ["MODE"] = "test" }, ContextPath = "/shop",
        });

        // Another start of the IDE reads them back for the same folder, and not for another.
        var reloaded = new SettingsStore(data);
        // Load reads what the first store saved in the same data folder.
        reloaded.Load();
        var again = new BuildTargets(projects, reloaded);
        again.SetRoot(folder);
        Assert.Equal("Release", again.Configuration);
        Assert.Equal(app, again.StartupProject);
        Assert.Equal("net10.0-android", again.TargetFramework);
        var run = again.RunSettings;
        // The arguments are split at spaces, and the relative working directory resolves against
        // the folder root.
        Assert.Equal(["--port", "8080"], run.ArgumentList);
        Assert.Equal(Path.Combine(folder, "data"), run.WorkingDirectory);
        Assert.Equal("test", run.Environment["MODE"]);
        Assert.Equal("/shop", run.ContextPath);

        // A different root has nothing saved, so there is no startup project and RunSettings is
        // the shared Empty instance.
        again.SetRoot(Folder(project: false));
        Assert.Null(again.StartupProject);
        Assert.Same(RunSettings.Empty, again.RunSettings);
    }

    [Fact]
    public async Task ChoicesTheProjectsNoLongerOfferFallBack()
    {
        var registry = new ProjectSystemRegistry();
        registry.Register(new FakeProjects());
        var settings = new SettingsStore(Directory.CreateTempSubdirectory("studio-settings").FullName);
        var projects = new ProjectService(registry, null);
        var targets = new BuildTargets(projects, settings);
        var folder = Folder(project: true);
        targets.SetRoot(folder);
        await OpenAsync(projects, folder);

        // Profile isn't offered and lib isn't runnable, so the configuration falls back to Debug,
        // no startup project is chosen and no frameworks are offered.
        targets.SetConfiguration("Profile");
        targets.SetStartupProject(Path.Combine(folder, "lib.proj")); // not runnable
        Assert.Equal("Debug", targets.Configuration);
        Assert.Null(targets.StartupProject);
        Assert.Empty(targets.TargetFrameworks);

        // A framework the startup project doesn't declare leaves the choice to the build provider.
        targets.SetStartupProject(Path.Combine(folder, "app.proj"));
        targets.SetTargetFramework("net8.0");
        Assert.Null(targets.TargetFramework);
    }

    /// <summary>
    /// Discards all output; template creation needs a pane, but the test reads nothing from it.
    /// </summary>
    private sealed class Pane : IOutputPane
    {
        public string Name => "test";
        public void Write(string text) { }
        public void WriteLine(string text = "") { }
        public void Clear() { }
        public void Activate() { }
    }

    [Fact]
    public async Task ExportedTemplateMakesARenamedProject()
    {
        var source = Path.Combine(Directory.CreateTempSubdirectory("studio-template").FullName, "Sample1");
        // obj holds build output that Export must leave behind.
        Directory.CreateDirectory(Path.Combine(source, "obj"));
        File.WriteAllText(Path.Combine(source, "Sample1.proj"), "<Project Name=\"Sample1\" Package=\"sample1\" />");
        File.WriteAllText(Path.Combine(source, "obj", "junk.bin"), "build output");
        var templates = new UserTemplates(Directory.CreateTempSubdirectory("studio-templates").FullName);

        // Export copies the project into the template folder and returns how many files it copied;
        // SourceName is the text to replace when a project is created.
        var copied = templates.Export(source, new UserTemplateInfo
        {
            Name = "Mine", Category = "Other", SourceName = "Sample1", FileToOpen = "Sample1.proj",
        });
        Assert.Equal(1, copied); // the build output stays behind

        var template = Assert.Single(templates.Load());
        // The default name drops the trailing digit of the source name: Sample1 becomes Sample.
        Assert.Equal("Sample", template.DefaultName);
        var target = Directory.CreateTempSubdirectory("studio-new").FullName;
        // Creating "Demo" renames Sample1.proj to Demo.proj and replaces both Sample1 and sample1
        // in its content.
        var result = await template.Create(new ProjectTemplateRequest("Demo", target, null, target), new Pane(), CancellationToken.None);

        Assert.True(result.Succeeded);
        Assert.Equal(Path.Combine(target, "Demo.proj"), result.FileToOpen);
        Assert.Equal("<Project Name=\"Demo\" Package=\"demo\" />", File.ReadAllText(result.FileToOpen!));
        // A new name holding the old one in lower case is written once, not renamed again.
        Assert.Equal("<Project Name=\"sample1Demo\" Package=\"sample1demo\" />", UserTemplates.Rename("<Project Name=\"Sample1\" Package=\"sample1\" />", "Sample1", "sample1Demo"));
    }
}
