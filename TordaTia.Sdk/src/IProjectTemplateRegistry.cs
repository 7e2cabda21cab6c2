/*
 * Collects project templates by Register and lists them back through Templates.
 */
namespace TordaTia.Sdk;

public interface IProjectTemplateRegistry
{
    void Register(ProjectTemplate template);
    IReadOnlyList<ProjectTemplate> Templates { get; }
}
