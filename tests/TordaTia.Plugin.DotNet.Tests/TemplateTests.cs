using TordaTia.Sdk;
using TordaTia.Tests;

namespace TordaTia.Plugin.DotNet.Tests;

public sealed class TemplateTests
{
    [Fact]
    public async Task ConsoleTemplateMakesAProjectInItsSolution()
    {
        var context = new RecordingPluginContext("tordatia.dotnet");
        new DotNetPlugin().Activate(context);
        var template = context.All<ProjectTemplate>().Single(t => t.Id == "dotnet.vb.console");
        var folder = Directory.CreateTempSubdirectory("tordatia-template").FullName;
        try
        {
            var output = new RecordingPane();
            var result = await template.Create(new ProjectTemplateRequest("Hello", Path.Combine(folder, "Hello"), "Greetings", folder), output, TestContext.Current.CancellationToken);
            Assert.True(result.Succeeded, output.Text);
            Assert.Equal(Path.Combine(folder, "Hello", "Program.vb"), result.FileToOpen);
            Assert.True(File.Exists(result.FileToOpen));
            Assert.True(File.Exists(result.ProjectFile));
            var solution = Assert.Single(Directory.GetFiles(folder, "Greetings.sln*"));
            Assert.Equal(result.ProjectFile, Assert.Single(SolutionFile.Projects(SolutionFile.Read(solution))).Path);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
