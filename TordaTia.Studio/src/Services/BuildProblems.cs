using TordaTia.Sdk;

namespace TordaTia.Studio.Services;

/// <summary>
/// The problems found by the last build — clickable in the Problems view, which
/// jumps to the source line the way an IDE's error list does.
/// </summary>
internal sealed class BuildProblems
{
    private readonly List<BuildProblem> _problems = [];
    /// <summary>
    /// Mirrors _problems so that a problem reported again, by equality, is listed only once.
    /// </summary>
    private readonly HashSet<BuildProblem> _seen = [];

    public IReadOnlyList<BuildProblem> Problems => _problems;

    /// <summary>Raised whenever <see cref="Problems"/> changes.</summary>
    public event Action? Changed;

    /// <summary>Forgets all problems (the start of a new build).</summary>
    public void Clear()
    {
        // Clearing an already empty list raises no Changed.
        if (_problems.Count == 0)
        {
            return;
        }

        _problems.Clear();
        _seen.Clear();
        Changed?.Invoke();
    }

    /// <summary>Adds problems parsed off the build output.</summary>
    public void Add(IEnumerable<BuildProblem> problems)
    {
        bool any = false;
        foreach (var problem in problems)
        {
            if (_seen.Add(problem))
            {
                _problems.Add(problem);
                any = true;
            }
        }

        // Changed fires once per batch, and only when something new was added.
        if (any)
        {
            Changed?.Invoke();
        }
    }

    /// <summary>Drops a file's problems.</summary>
    public void ForgetFile(string path)
    {
        // Problems without a path are never dropped here.
        if (_problems.RemoveAll(p => p.Path is not null
                && string.Equals(p.Path, path, DocumentService.PathComparison)) > 0)
        {
            // Rebuilt from what remains, so a later build can add this file's problems again.
            _seen.Clear();
            _seen.UnionWith(_problems);
            Changed?.Invoke();
        }
    }
}
