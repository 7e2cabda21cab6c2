/*
 * Top-level menu names, given as strings, from File through Help.
 */
namespace TordaTia.Sdk;

public static class Menus
{
    public const string File = "File";
    public const string Edit = "Edit";
    public const string View = "View";
    public const string Git = "Git";
    public const string Query = "Query";
    public const string Build = "Build";
    public const string Debug = "Debug";
    public const string Test = "Test";
    public const string Targets = "Targets";
    /// <summary>
    /// Devices is an alias of Targets, so both names lead to the one Targets menu.
    /// </summary>
    public const string Devices = Targets;
    public const string Tools = "Tools";
    public const string Window = "Window";
    public const string Help = "Help";
}
