namespace TordaTia.Sdk;

/// <summary>
/// Somewhere for a plugin's preferences to go. One per plugin, given out however the host
/// keeps them.
/// </summary>
public interface IPluginSettings
{
    /// <summary>
    /// Put up a page of options for the options dialog.
    /// </summary>
    void RegisterPage(OptionsPage page);

    bool GetBool(string key);
    double GetNumber(string key);
    string? GetString(string key);
    event EventHandler<string>? Changed;

    /// <summary>
    /// A setting that belongs to the workspace rather than to the whole IDE. By default
    /// null, and setting one is ignored.
    /// </summary>
    string? GetWorkspaceValue(string key) => null;
    /// <summary>
    /// These defaults store nothing, so on a host that doesn't implement them GetWorkspaceValue
    /// stays null after a set.
    /// </summary>
    void SetWorkspaceValue(string key, string? value) { }
}
