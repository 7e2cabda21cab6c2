/*
 * A named output pane that takes text through Write or WriteLine, with Clear and Activate.
 */
namespace TordaTia.Sdk;

public interface IOutputPane
{
    string Name { get; }
    void Write(string text);
    void WriteLine(string text = "");
    void Clear();
    void Activate();
}
