namespace TordaTia.Sdk;

/// <summary>
/// What Agent Explorer asks of the backend for one question: the tools it may use, running
/// them inside the project, and describing what each one does.
/// </summary>
public interface IAgentTools
{
    /// <summary>The open project the tools run in, or empty.</summary>
    string ProjectRoot { get; }

    /// <summary>What the user has allowed the agent to do beyond reading the project.</summary>
    AgentAbilities Allowed { get; }

    /// <summary>The tools a question may use, in the order the model should meet them.</summary>
    IReadOnlyList<AgentTool> Offered();

    /// <summary>Runs one tool, which may wait on the user to approve a change.</summary>
    AgentToolResult Run(string name, IReadOnlyDictionary<string, string> input, CancellationToken cancellationToken = default);

    /// <summary>How to show one step to the user: a short line, and the change when there is one.</summary>
    string Describe(string name, IReadOnlyDictionary<string, string> input);

    /// <summary>What came of one step, the way the model will meet it; may update the app too.</summary>
    string Outcome(string name, IReadOnlyDictionary<string, string> input, AgentToolResult result);
}
