using TordaTia.Sdk;

namespace TordaTia.Core;

/// <summary>
/// Holds the languages plugins have registered.
/// </summary>
public sealed class LanguageRegistry : ILanguageRegistry
{
	/// <summary>The languages plugins have registered.</summary>
	public IReadOnlyList<LanguageDefinition> Languages => _languages;

	readonly List<LanguageDefinition> _languages = [];

	/// <summary>Registers a language.</summary>
	public void Register(LanguageDefinition language)
	{
		// A duplicate id throws before anything is added, found by scanning every language.
		if (_languages.Any(l => l.Id == language.Id))
			throw new InvalidOperationException($"A language with id '{language.Id}' is already registered.");
		// Appended last, so it overrides earlier matches in FindForFile. Removing it hands its
		// files back to the earlier match.
		_languages.Add(language);
	}

	/// <summary>Removes a language.</summary>
	public void Unregister(string id) => _languages.RemoveAll(l => l.Id == id);

	/// <summary>The language for a file, or null. The most recently registered one wins, so a plugin can take a file from another.</summary>
	public LanguageDefinition? FindForFile(string filePath) => _languages.LastOrDefault(l => l.Matches(filePath));
}
