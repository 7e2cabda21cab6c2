namespace TordaTia.Sdk;

/// <summary>
/// A node's properties, as shown and edited in the Properties tool window: what the open
/// project system says it has, and what to do with the developer's changes.
/// </summary>
public interface IProjectProperties
{
    /// <summary>The title of the properties window: the node's name.</summary>
    string Title { get; }

    /// <summary>The pages the properties window offers: General, and whatever the language adds.</summary>
    IReadOnlyList<OptionsPage> Pages { get; }

    /// <summary>The value shown for one setting, as the code holds it.</summary>
    object GetValue(string key);

    /// <summary>
    /// Asks the project system to apply the changed settings, which writes them to its project
    /// files unless a setting is short-lived.
    /// </summary>
    Task SaveAsync(IReadOnlyDictionary<string, object> changes, CancellationToken cancellationToken);
}
