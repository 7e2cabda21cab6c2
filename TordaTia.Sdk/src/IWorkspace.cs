/*
 * Holds a root path and raises events when the root or its files change.
 */
namespace TordaTia.Sdk;

public interface IWorkspace
{
    string RootPath { get; }
    event EventHandler RootChanged;
    event EventHandler FilesChanged;
    void NotifyFilesChanged();
}
