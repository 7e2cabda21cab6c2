/*
 * Checks that FileNode, built over a project node, shows a folder that exists only in the project
 * system's grouping ("Targets") as a non-directory node with that folder's children. It also
 * checks that the real files in the project's content directory appear beside it.
 */
using TordaTia.Sdk;
using TordaTia.Studio.Views;
using Xunit;

namespace TordaTia.Studio.Tests;

public sealed class ProjectTreeTests
{
    [Fact]
    public void AFolderAProjectSystemOnlyGroupsUnderIsShownWithItsChildren()
    {
        var root = Directory.CreateTempSubdirectory("tree").FullName;
        try
        {
            // This file on disk is the real file the tree should list from ContentDirectory, next
            // to the grouping.
            File.WriteAllText(Path.Combine(root, "CMakeLists.txt"), "");
            var project = new ProjectNode("Hello", ProjectNodeKind.Project)
            {
                Path = Path.Combine(root, "CMakeLists.txt"), ContentDirectory = root, IsExpanded = true,
                Children = [new ProjectNode("Targets", ProjectNodeKind.Folder)
                {
                    IsExpanded = true,
                    Children = [new ProjectNode("Hello", ProjectNodeKind.Project) { Path = Path.Combine(root, "CMakeLists.txt") + "::Hello" }],
                }],
            };

            var node = new FileNode(project, null!, []);

            var targets = Assert.Single(node.Children, c => c.Name == "Targets");
            // Targets is a grouping and not a folder on disk, so it must not be flagged as a
            // directory.
            Assert.False(targets.IsDirectory);
            Assert.Equal(["Hello"], targets.Children.Select(c => c.Name));
            Assert.Contains(node.Children, c => c.Name == "CMakeLists.txt");
        }
        finally
        {
            // The recursive delete in finally removes the temp folder even when an assertion
            // fails.
            Directory.Delete(root, true);
        }
    }
}
