/*
 * Creates projects through the Java plug-in's registered new-project templates, then checks that
 * the plug-in's own providers take them: a Maven application, a Maven web app, a Gradle Spring
 * Boot app and a MIDlet. CreateAsync finds a template by id, builds into a folder named after that
 * id under the context's work directory, and fails the test unless creation succeeded. Open wraps
 * a folder and a file as a BuildContext for the providers. The JavaTestContext is disposed after
 * each test.
 */
using TordaTia.Sdk;
using TordaTia.Tests;

namespace TordaTia.Plugin.Java.Tests;

/// <summary>The new-project templates make projects that the plug-in's own providers then take.</summary>
public sealed class TemplateTests : IDisposable
{
    readonly JavaTestContext _context = new();

    public void Dispose() => _context.Dispose();

    async Task<(ProjectTemplateResult Result, string Directory, RecordingPane Pane)> CreateAsync(string id, string name)
    {
        var directory = Path.Combine(_context.Work, id);
        var pane = new RecordingPane();
        // Single fails the test if the id matches no template or more than one.
        var template = _context.Recording.All<ProjectTemplate>().Single(t => t.Id == id);
        var result = await template.Create(new ProjectTemplateRequest(name, directory, null, directory), pane, default);
        Assert.True(result.Succeeded);
        return (result, directory, pane);
    }

    BuildContext Open(string directory, string file) => new(directory, Path.Combine(directory, file));

    [Fact]
    public async Task AMavenApplicationIsMadeWithItsMainClassAndATest()
    {
        // The name "My App" becomes the artifact my-app and the package com.example.myapp.
        var (result, directory, _) = await CreateAsync("java.maven", "My App");
        var main = Path.Combine(directory, "src", "main", "java", "com", "example", "myapp", "App.java");
        Assert.Equal(main, result.FileToOpen);
        Assert.True(File.Exists(Path.Combine(directory, "src", "test", "java", "com", "example", "myapp", "AppTest.java")));
        var pom = MavenPom.Read(Path.Combine(directory, "pom.xml"));
        Assert.Equal(("my-app", "com.example.myapp.App", "com.example"), (pom.ArtifactId, pom.MainClass, pom.GroupId));
        // 110 is the affinity the maven provider gives this folder, judged from the new main
        // class.
        Assert.Equal(110, _context.Get<IBuildProvider>("maven").GetAffinity(new BuildContext(directory, main)));
    }

    [Fact]
    public async Task WebAndSpringBootProjectsAreTakenByTheirProviders()
    {
        var (web, webDirectory, _) = await CreateAsync("java.web.maven", "Shop");
        Assert.Equal(130, _context.Get<IBuildProvider>("java-web").GetAffinity(Open(webDirectory, web.FileToOpen!)));
        // The context path comes from the project name, "Shop" giving /shop.
        Assert.Equal("/shop", WebAppProvider.Target(Open(webDirectory, web.FileToOpen!))!.ContextPath);
        Assert.True(File.Exists(Path.Combine(webDirectory, "src", "main", "webapp", "WEB-INF", "web.xml")));

        var (boot, bootDirectory, pane) = await CreateAsync("java.springboot.gradle", "Demo");
        Assert.EndsWith("Application.java", boot.FileToOpen);
        var app = SpringBootProvider.Target(Open(bootDirectory, boot.FileToOpen!))!;
        // The generated app uses the Spring Boot version fixed in JavaTemplates.
        Assert.Equal(JavaTemplates.SpringBoot, app.Version);
        Assert.Contains("Made Demo (com.example.demo).", pane.Text);
    }

    [Fact]
    public async Task AMidletProjectIsMadeWithItsDescriptorFormAndMidlet()
    {
        var (result, directory, _) = await CreateAsync("java.midlet", "Space Game");
        // The JAD's file name replaces the space in "Space Game" with an underscore.
        var project = MidletProject.Load(Path.Combine(directory, "Space_Game.jad"));
        Assert.Equal(["com.example.spacegame.HelloMIDlet"], project.Midlets.Select(m => m.ClassName));
        var package = Path.Combine(directory, "src", "com", "example", "spacegame");
        Assert.Equal(Path.Combine(package, "HelloMIDlet.java"), result.FileToOpen);
        Assert.True(File.Exists(Path.Combine(package, "HelloForm.form")));
    }
}
