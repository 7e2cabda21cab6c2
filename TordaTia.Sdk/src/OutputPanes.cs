/*
 * String names of three output panes: General, Build and Run.
 */
namespace TordaTia.Sdk;

public static class OutputPanes
{
    public const string General = "General";
    public const string Build = "Build";
    public const string Run = "Run";
}
