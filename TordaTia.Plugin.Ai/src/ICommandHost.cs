namespace TordaTia.Plugin.Ai;

// What the tools need from the host: confirming a command before it runs, and reporting output.
internal interface ICommandHost
{
    /// <summary>
    /// Called before a command runs. The folder is where it would run.
    /// </summary>
    bool Confirm(string command, string folder);
    void Output(string line);

    // Returns false unless a host provides its own answer.
    bool Allow(string agentAction) => false;
}
