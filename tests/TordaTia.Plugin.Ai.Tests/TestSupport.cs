using TordaTia.Sdk;

// The tests change PATH and XDG_DATA_HOME, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TordaTia.Plugin.Ai.Tests;

/// <summary>A folder of its own for one test, removed afterwards.</summary>
sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("ai-tests-").FullName;

    public string Write(string relative, string text)
    {
        var file = System.IO.Path.Combine(Path, relative);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file)!);
        File.WriteAllText(file, text);
        return file;
    }

    public void Dispose()
    {
        try { Directory.Delete(Path, recursive: true); } catch (IOException) { }
    }
}

/// <summary>A clock the test moves by hand.</summary>
sealed class ManualClock : TimeProvider
{
    DateTimeOffset _now = new(2026, 1, 1, 12, 0, 0, TimeSpan.Zero);

    public override DateTimeOffset GetUtcNow() => _now;

    public void Advance(TimeSpan by) => _now += by;
}

static class Chat
{
    /// <summary>Sends one message and gathers what the session reports.</summary>
    public static async Task<List<ChatEvent>> SendAsync(IChatSession session, string message, string? root, AgentAbilities allowed = AgentAbilities.None)
    {
        var events = new List<ChatEvent>();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        await session.SendAsync(message, new ChatContext { ProjectRoot = root, Allowed = allowed }, e => { lock (events) events.Add(e); }, timeout.Token);
        return events;
    }

    public static string Text(IEnumerable<ChatEvent> events) => string.Concat(events.OfType<ChatEvent.Text>().Select(t => t.Delta));
}
