using TordaTia.Sdk;

namespace TordaTia.Core;

/// <summary>
/// Holds the project templates plugins have registered, in the order they were registered.
/// </summary>
public sealed class ProjectTemplateRegistry : IProjectTemplateRegistry
{
	/// <summary>The project templates plugins have registered, in the order they were registered.</summary>
	public IReadOnlyList<ProjectTemplate> Templates => _templates;

	readonly List<ProjectTemplate> _templates = [];

	/// <summary>Registers a project template.</summary>
	public void Register(ProjectTemplate template)
	{
		// A duplicate id throws and leaves the list unchanged.
		if (_templates.Any(t => t.Id == template.Id))
			throw new InvalidOperationException($"A project template with id '{template.Id}' is already registered.");
		// Registration order is kept. Unregister matches by the template passed, not by id.
		_templates.Add(template);
	}

	/// <summary>Removes a project template.</summary>
	public void Unregister(ProjectTemplate template) => _templates.Remove(template);
}
