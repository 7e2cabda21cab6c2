namespace TordaTia.Studio.Views;

/// <summary>One Ctrl+T switcher entry: opens a file, sets the active project, ….</summary>
internal sealed record SwitcherEntry(string Title, string Detail, Action Activate);
