/*
 * Gives the output pane for a name, such as those in OutputPanes.
 */
namespace TordaTia.Sdk;

public interface IOutputService
{
    IOutputPane GetPane(string name);
}
