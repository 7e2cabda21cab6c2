// Stand-in for RedCedar's AppMode: how the application was started (development or normal run).
namespace RedCedar;

public static class AppMode
{
    /// <summary>The identity given to <see cref="Initialize"/>; null before it runs.</summary>
    public static AppIdentity? Identity { get; private set; }

    /// <summary>True when the program was started with "--dev" (exact case).</summary>
    public static bool IsDevelopment { get; private set; }

    public static void Initialize(AppIdentity identity, string[] args)
    {
        Identity = identity;
        IsDevelopment = args.Contains("--dev");
    }
}
