/*
 * String names of two toolbar menus, New and Open.
 */
namespace TordaTia.Sdk;

public static class ToolbarMenus
{
    public const string New = "New";
    public const string Open = "Open";
}
