namespace TordaTia.Sdk;

// Build providers are intentionally small. The host owns solution, output and
// terminal behavior; a provider only builds, runs and cleans what it's handed.
public interface IBuildProvider
{
    string Id { get; }
    string DisplayName { get; }

    int GetAffinity(BuildContext context);
    Task<int> BuildAsync(BuildContext context, IOutputPane output, CancellationToken cancellationToken);
    Task<int> RunAsync(BuildContext context, IOutputPane output, CancellationToken cancellationToken);

    // Optional: by default there is nothing to clean and no output parser.
    Task<int> CleanAsync(BuildContext context, IOutputPane output, CancellationToken cancellationToken)
    {
        // Returns 0, so cleaning with a provider that has nothing to clean counts as success.
        output.WriteLine(DisplayName + " has nothing to clean.");
        return Task.FromResult(0);
    }
    IBuildOutputParser? CreateOutputParser(BuildContext context) => null;
}
