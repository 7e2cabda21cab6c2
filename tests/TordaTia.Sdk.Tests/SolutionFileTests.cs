/*
 * Tests SolutionFile reading .sln text and .slnx XML into a tree of folder, project and item
 * entries, with paths made absolute under a root. It also checks the configuration names each
 * format declares and that Read chooses the parser from the file extension.
 */
using TordaTia.Sdk;
using Xunit;

namespace TordaTia.Sdk.Tests;

public class SolutionFileTests
{
    /// <summary>
    /// Made a full path so the expected entry paths compare equal with those the parser builds.
    /// </summary>
    private static readonly string Root = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "sln"));

    [Fact]
    public void Sln_nests_projects_and_items_under_their_folders()
    {
        // The "src" entry carries a SolutionItems section and is expected to become a folder. The
        // NestedProjects section moves App under it by its braced id, while Tests, not nested,
        // stays at the top level.
        const string text = """
            Microsoft Visual Studio Solution File, Format Version 12.00
            Project("{2150E333-8FDC-42A3-9474-1A3956D46DE8}") = "src", "src", "{11111111-1111-1111-1111-111111111111}"
            	ProjectSection(SolutionItems) = preProject
            		global.json = global.json
            	EndProjectSection
            EndProject
            Project("{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}") = "App", "src\App\App.csproj", "{22222222-2222-2222-2222-222222222222}"
            EndProject
            Project("{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}") = "Tests", "Tests\Tests.csproj", "{33333333-3333-3333-3333-333333333333}"
            EndProject
            Global
            	GlobalSection(SolutionConfigurationPlatforms) = preSolution
            		Debug|Any CPU = Debug|Any CPU
            		Release|Any CPU = Release|Any CPU
            	EndGlobalSection
            	GlobalSection(NestedProjects) = preSolution
            		{22222222-2222-2222-2222-222222222222} = {11111111-1111-1111-1111-111111111111}
            	EndGlobalSection
            EndGlobal
            """;

        var entries = SolutionFile.ParseSln(text, Root);

        var folder = Assert.IsType<SolutionFolderEntry>(entries[0]);
        Assert.Equal("src", folder.Name);
        // Inside the folder, its solution items come before the projects nested into it.
        Assert.Equal(new SolutionItemEntry("global.json", Path.Combine(Root, "global.json")), folder.Children[0]);
        Assert.Equal(new SolutionProjectEntry("App", Path.Combine(Root, "src", "App", "App.csproj")), folder.Children[1]);
        // Backslash paths in the text are turned into platform paths under Root.
        Assert.Equal(new SolutionProjectEntry("Tests", Path.Combine(Root, "Tests", "Tests.csproj")), entries[1]);
        // Only the part before "|" is kept, once per configuration.
        Assert.Equal(["Debug", "Release"], SolutionFile.SlnConfigurations(text));
    }

    [Fact]
    public void Slnx_builds_folders_from_their_paths()
    {
        // The folder name "/lib/core/" is a path, so it is expected to give a lib folder holding a
        // core folder.
        const string xml = """
            <Solution>
              <Configurations><Platform Name="x64" /></Configurations>
              <Folder Name="/lib/core/">
                <Project Path="lib/Core/Core.csproj" />
                <File Path="lib/README.md" />
              </Folder>
              <Project Path="App/App.csproj" />
            </Solution>
            """;

        var entries = SolutionFile.ParseSlnx(xml, Root);

        var lib = Assert.IsType<SolutionFolderEntry>(entries[0]);
        var core = Assert.IsType<SolutionFolderEntry>(Assert.Single(lib.Children));
        Assert.Equal("core", core.Name);
        // A project's name is its file name without the extension.
        Assert.Equal(new SolutionProjectEntry("Core", Path.Combine(Root, "lib", "Core", "Core.csproj")), core.Children[0]);
        Assert.Equal(new SolutionItemEntry("README.md", Path.Combine(Root, "lib", "README.md")), core.Children[1]);
        Assert.Equal(new SolutionProjectEntry("App", Path.Combine(Root, "App", "App.csproj")), entries[1]);
        // With only x64 declared, the default Debug and Release names are each paired with it.
        Assert.Equal(["Debug|x64", "Release|x64"], SolutionFile.SlnxConfigurations(xml));
    }

    [Fact]
    public void Read_picks_the_format_by_extension()
    {
        // A real folder is needed because Read opens the file from disk; the finally block deletes
        // it even when an assertion fails.
        var folder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var path = Path.Combine(folder, "a.slnx");
            File.WriteAllText(path, """<Solution><Project Path="A/A.csproj" /></Solution>""");
            var project = Assert.IsType<SolutionProjectEntry>(Assert.Single(SolutionFile.Read(path)));
            // The relative project path is resolved against the folder holding the solution file.
            Assert.Equal(Path.Combine(folder, "A", "A.csproj"), project.Path);
        }
        finally { Directory.Delete(folder, true); }
    }
}
