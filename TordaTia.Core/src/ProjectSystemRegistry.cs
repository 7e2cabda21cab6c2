using TordaTia.Sdk;

namespace TordaTia.Core;

/// <summary>
/// Holds the project systems plugins have registered, in the order they were registered, and finds the one that loads a folder.
/// </summary>
public sealed class ProjectSystemRegistry : IProjectSystemRegistry
{
	/// <summary>The project systems plugins have registered, in the order they were registered.</summary>
	public IReadOnlyList<IProjectSystem> Systems => _systems;

	readonly List<IProjectSystem> _systems = [];

	/// <summary>Registers a project system.</summary>
	public void Register(IProjectSystem system)
	{
		// A duplicate id throws before anything is added, so ids stay unique.
		if (_systems.Any(s => s.Id == system.Id))
			throw new InvalidOperationException($"A project system with id '{system.Id}' is already registered.");
		// Appended last. FindFor takes the first system that claims a folder, so an earlier system
		// keeps a folder over this one.
		_systems.Add(system);
	}

	/// <summary>Removes a project system.</summary>
	public void Unregister(IProjectSystem system) => _systems.Remove(system);

	/// <summary>The project system that loads a folder, taking the first in the order they were registered, or null when none claims it.</summary>
	public IProjectSystem? FindFor(string folder) => _systems.FirstOrDefault(s => s.CanLoad(folder));
}
