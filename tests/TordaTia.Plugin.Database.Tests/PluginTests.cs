/*
 * Activates the database plug-in in a test host, checks part of what it registers, and creates a
 * PostgreSQL project from its template. It then loads the folder through the "database" project
 * system and checks the project node's name, detail and command titles. The plug-in's data folder
 * and the project folder are separate temp folders.
 */
using TordaTia.Sdk;
using TordaTia.Tests;

namespace TordaTia.Plugin.Database.Tests;

/// <summary>The plug-in as the shell activates it: what it registers, a project made from its template, and the
/// commands its project system offers on that project.</summary>
public sealed class PluginTests
{
    [Fact]
    public async Task TemplateMakesAProjectWhoseNodeOffersPublishCompareAndImport()
    {
        var context = Host.Context(Servers.TempDirectory());
        new DatabasePlugin().Activate(context);
        var registered = context.Registered;
        Assert.Contains(registered, r => r is ToolWindowDefinition { Id: "databaseExplorer" });
        Assert.Contains(registered, r => r is CommandDefinition { Id: "database.connect" });
        // Seven templates are expected; the test uses only the PostgreSQL one.
        Assert.Equal(7, registered.OfType<ProjectTemplate>().Count());

        var folder = Servers.TempDirectory();
        var template = registered.OfType<ProjectTemplate>().Single(t => t.Id == "database.postgresql");
        var made = await template.Create(new ProjectTemplateRequest("Shop", Path.Combine(folder, "Shop"), "Shop", folder), new RecordingPane(), CancellationToken.None);
        Assert.True(made.Succeeded);

        var system = registered.OfType<IProjectSystem>().Single(s => s.Id == "database");
        // CanLoad and LoadAsync are given the parent folder, and the project node is found among
        // the root's children.
        Assert.True(system.CanLoad(folder));
        var root = await system.LoadAsync(folder, CancellationToken.None);
        var project = root.Children.Single(n => n.Kind == ProjectNodeKind.Project);
        Assert.Equal(("Shop", "PostgreSQL"), (project.Name, project.Detail));
        Assert.Equal(["Publish…", "Schema Compare…", "Import Database…"], system.GetCommands(project).Select(c => c.Title));
    }
}
