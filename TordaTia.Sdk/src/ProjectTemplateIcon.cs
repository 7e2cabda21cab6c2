namespace TordaTia.Sdk;

/// <summary>The few templates icons the new item and new project dialogs know how to draw.</summary>
public enum ProjectTemplateIcon
{
    /// <summary>
    /// Console is 0, so a template that sets no icon gets the console icon.
    /// </summary>
    Console,
    Library,
    Web,
    Test,
    Window,
    Script,
    Database,
    Solution,
    Application,
    DotNet,
    Mobile,
    Module,
    Page,
    Powershell,
    Project,
    Avalonia,
    AvaloniaWindow,
    AvaloniaChart,
    AvaloniaDatabase,
    AvaloniaForms,
    AvaloniaSpreadsheet
}
