/*
 * Exercises the shell services that need no window: SettingsStore persistence, CrashReporter's
 * detection of unclean sessions, the build, completion and UI-framework registries,
 * PluginManager's staged install and uninstall, and LicenseRules' trial and reminder arithmetic.
 * Each test takes fresh temp directories from Folder(), so stores and logs from different tests
 * never meet. The registry tests use small fake providers declared here with fixed answers, so
 * each expected value follows directly from what was registered.
 */
using System.Diagnostics;
using System.IO.Compression;
using TordaTia.Core;
using TordaTia.Core.Registration;
using TordaTia.Sdk;
using TordaTia.Studio.Services;
using Xunit;

namespace TordaTia.Studio.Tests;

/// <summary>The shell's own rules: settings, crash reports, registries, plug-in installs and the licence.</summary>
public sealed class ShellTests
{
    /// <summary>
    /// Each call gives a new, empty, uniquely named directory.
    /// </summary>
    private static string Folder() => Directory.CreateTempSubdirectory("studio-shell").FullName;

    [Fact]
    public void SettingsRoundTripAndSurviveUnknownMissingOrBrokenFiles()
    {
        var folder = Folder();
        var store = new SettingsStore(folder);
        // Loading a folder that has no settings file yet leaves the defaults: the System theme
        // with update checks on.
        store.Load();
        Assert.Equal("System", store.Current.Theme);
        Assert.True(store.Current.CheckForAppUpdates);

        store.Current.Theme = "Dark";
        store.Current.Editor.TabSize = 2;
        store.AddRecentWorkspace("/a");
        store.AddRecentWorkspace("/b");
        // Re-adding "/a" leaves one entry for it, which gives the ["/a", "/b"] expected below.
        store.AddRecentWorkspace("/a");
        // Breakpoints are keyed by workspace root, then by file, and each file holds a list of
        // breakpoints, each with a line and an optional condition.
        store.Current.BreakpointDetails["/root"] = new() { ["/root/x.cs"] = [new Breakpoint { Line = 3, Condition = "i > 1" }] };
        store.Save();

        // A field a later version wrote is ignored.
        var text = File.ReadAllText(store.FilePath);
        // Splices an unknown property in right after the opening brace, so the JSON stays valid.
        File.WriteAllText(store.FilePath, text.Insert(text.IndexOf('{') + 1, "\"fromTheFuture\": 1,"));
        var again = new SettingsStore(folder);
        again.Load();
        Assert.Equal("Dark", again.Current.Theme);
        Assert.Equal(2, again.Current.Editor.TabSize);
        Assert.Equal(["/a", "/b"], again.Current.RecentWorkspaces);
        Assert.Equal("i > 1", again.Current.BreakpointDetails["/root"]["/root/x.cs"][0].Condition);

        // Malformed JSON must not make Load throw; the store falls back to the defaults, as the
        // System theme shows.
        File.WriteAllText(store.FilePath, "{ not json");
        again.Load();
        Assert.Equal("System", again.Current.Theme);
    }

    [Fact]
    public void CrashReporterNoticesASessionThatNeverEnded()
    {
        var logs = Path.Combine(Folder(), "logs");
        // A process that has already exited stands for the session that crashed.
        using var gone = Process.Start(new ProcessStartInfo("true") { UseShellExecute = false })!;
        gone.WaitForExit();
        // A fresh logs folder has no earlier session, so this reporter's BeginSession finds
        // nothing unclean.
        var crashed = new CrashReporter(logs, gone.Id);
        Assert.Null(crashed.BeginSession());
        var report = crashed.Write(new InvalidOperationException("boom"), "Fatal error");
        Assert.Contains("boom", File.ReadAllText(report!));

        // The current process id stands for the next start. The earlier session's process is gone
        // and it never called EndSession, so BeginSession reports it, pointing at the report
        // written above.
        var next = new CrashReporter(logs, Environment.ProcessId);
        var unclean = next.BeginSession();
        Assert.NotNull(unclean);
        Assert.Equal(report, unclean.ReportPath);

        // A clean end leaves nothing for the start after it.
        next.EndSession();
        // After EndSession, a fresh reporter on the same folder finds no unclean session, even
        // with the same process id.
        Assert.Null(new CrashReporter(logs, Environment.ProcessId).BeginSession());
    }

    /// <summary>
    /// Fake build provider whose affinity for every context is the fixed number it was given;
    /// building and running complete at once with exit code 0.
    /// </summary>
    private sealed class Builder(string id, int affinity) : IBuildProvider
    {
        public string Id => id;
        public string DisplayName => id;
        public int GetAffinity(BuildContext context) => affinity;
        public Task<int> BuildAsync(BuildContext context, IOutputPane output, CancellationToken cancellationToken) => Task.FromResult(0);
        public Task<int> RunAsync(BuildContext context, IOutputPane output, CancellationToken cancellationToken) => Task.FromResult(0);
    }

    /// <summary>
    /// Fake completion provider that claims exactly the language ids it was given and returns no
    /// items.
    /// </summary>
    private sealed class Completer(params string[] languages) : ICompletionProvider
    {
        public IReadOnlyList<string> LanguageIds => languages;
        public Task<IReadOnlyList<CompletionItem>> GetCompletionsAsync(CompletionRequest request, CancellationToken cancellationToken)
            => Task.FromResult<IReadOnlyList<CompletionItem>>([]);
    }

    /// <summary>
    /// Fake UI framework. A ".form" file is its own design file, and for "x.form.cs" dropping the
    /// last three characters gives "x.form"; any other path has none. Parse throws, since only
    /// design-file lookup is tested.
    /// </summary>
    private sealed class Forms : IUiFramework
    {
        public string Id => "forms";
        public string DisplayName => "Forms";
        public string? FindDesignFile(string path)
            => path.EndsWith(".form", StringComparison.Ordinal) ? path
               : path.EndsWith(".form.cs", StringComparison.Ordinal) ? path[..^3] : null;
        public DesignDocument Parse(string designFile, string text) => throw new NotSupportedException();
    }

    [Fact]
    public void RegistriesFindTheBestProviderTheLanguagesProvidersAndTheDesign()
    {
        var builds = new BuildProviderRegistry();
        var context = new BuildContext("/w", "/w/a.cs");
        // An empty registry has no best provider.
        Assert.Null(builds.FindBest(context));
        builds.Register(new Builder("none", 0));
        // Affinity 0 counts as unable to build, so with only that provider FindBest still gives
        // null.
        Assert.Null(builds.FindBest(context));
        builds.Register(new Builder("some", 5));
        builds.Register(new Builder("more", 9));
        // "more" and "tie" both have affinity 9, and the one registered first is expected to win.
        builds.Register(new Builder("tie", 9));
        Assert.Equal("more", builds.FindBest(context)!.Id);

        var completions = new CompletionProviderRegistry();
        completions.Register(new Completer("python"));
        // Ids match without regard to case: "Python" here and "python" above both answer
        // For("python"), giving 2.
        completions.Register(new Completer("sql", "Python"));
        Assert.Equal(2, completions.For("python").Count);
        Assert.Empty(completions.For("java"));
        // A null language id matches no provider.
        Assert.Empty(completions.For(null));

        var frameworks = new UiFrameworkRegistry();
        frameworks.Register(new Forms());
        // The code-behind "main.form.cs" resolves through Forms.FindDesignFile to its design file,
        // "main.form".
        Assert.Equal("/p/main.form", frameworks.Find("/p/main.form.cs")!.Value.DesignFile);
        Assert.Null(frameworks.Find("/p/readme.md"));
    }

    /// <summary>
    /// Writes a minimal plug-in package: a zip holding a plugin.json manifest and a placeholder
    /// assembly whose bytes are plain text. The package is named id-version with the plug-in
    /// extension.
    /// </summary>
    private static string Package(string folder, string id, string version)
    {
        var path = Path.Combine(folder, $"{id}-{version}.tordatia-plugin");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        using (var writer = new StreamWriter(zip.CreateEntry("plugin.json").Open()))
            writer.Write($$"""{ "id": "{{id}}", "name": "Sample", "assembly": "Sample.dll", "version": "{{version}}", "minSdkVersion": "1.0" }""");
        using (var writer = new StreamWriter(zip.CreateEntry("Sample.dll").Open()))
            writer.Write("not code");
        return path;
    }

    [Fact]
    public async Task PluginInstallsFromAFileWaitsWhileInUseAndUninstalls()
    {
        var data = Folder();
        var settings = new SettingsStore(data);
        var inUse = true;
        var answers = new Queue<string?>();
        var plugins = new List<LoadedPlugin>();
        // Declared before it is assigned, so the apply callback below can reach manager.Installer
        // once the manager exists.
        PluginManager manager = null!;
        // The callbacks in order are: the loaded plug-ins list, a three-argument prompt answered
        // from the answers queue, an action that does nothing, and an apply step. The apply step
        // succeeds only while inUse is false and applying the pending change touched something.
        manager = new PluginManager(settings, () => plugins,
            (_, _, _) => Task.FromResult(answers.Dequeue()), _ => { },
            // Like the IDE: a plugin whose code is in use keeps its change pending.
            id => Task.FromResult(!inUse && manager.Installer.ApplyPending(id).Count > 0));

        // While inUse is true the change can't be applied now. It is therefore staged as a pending
        // Install of version 1.2.0 with a restart flagged, and nothing is installed yet.
        Assert.True(await manager.InstallFromFileAsync(Package(Folder(), "sample.plugin", "1.2.0")));
        Assert.Equal(new PendingChange(PendingKind.Install, "1.2.0"), manager.PendingFor("sample.plugin"));
        Assert.True(manager.RestartNeeded);
        Assert.Null(manager.Installer.InstalledDirectory("sample.plugin"));

        // The next start applies what waits.
        Assert.Single(manager.Installer.ApplyPending(null));
        var installed = manager.Installer.InstalledDirectory("sample.plugin")!;
        Assert.True(File.Exists(Path.Combine(installed, "Sample.dll")));
        Assert.Null(manager.PendingFor("sample.plugin"));

        var plugin = new LoadedPlugin(PluginManifests.Parse(File.ReadAllText(Path.Combine(installed, "plugin.json"))), installed, PluginState.Disabled);
        plugins.Add(plugin);
        // A plug-in installed from a file counts as third-party.
        Assert.True(manager.IsThirdParty(plugin));

        // Not a package: refused with a message, nothing staged.
        var bogus = Path.Combine(Folder(), "bogus.tordatia-plugin");
        File.WriteAllText(bogus, "not a zip");
        // One answer is queued for the message shown for the unreadable package, because Dequeue
        // on an empty queue would throw.
        answers.Enqueue("OK");
        Assert.False(await manager.InstallFromFileAsync(bogus));

        // Cancelling the uninstall prompt leaves the plug-in in place and returns false.
        answers.Enqueue("Cancel");
        Assert.False(await manager.UninstallAsync(plugin));
        // With the plug-in no longer in use, the confirmed uninstall applies at once: its
        // directory is gone and nothing stays pending.
        inUse = false;
        answers.Enqueue("Uninstall");
        Assert.True(await manager.UninstallAsync(plugin));
        Assert.False(Directory.Exists(installed));
        Assert.Null(manager.PendingFor("sample.plugin"));
    }

    /// <summary>
    /// Builds a service status with the given state and an optional trial start recorded by the
    /// service; the other fields are fixed.
    /// </summary>
    private static SubscriptionStatus Status(string state, DateTimeOffset? trialStarted = null)
        => new("me@example.org", ProductIds.Studio, state, DateTimeOffset.UnixEpoch, TrialStarted: trialStarted);

    [Fact]
    public void LicenceRulesDecideTrialExpiryAndLapse()
    {
        var start = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
        var studio = ProductIds.Studio;

        // dbexplorer is free, so with no status it is Unregistered rather than on a trial.
        Assert.Equal(LicenseState.Unregistered, LicenseRules.Decide("dbexplorer", null, null, start, null).State);
        // Only the named free products are free: an unknown one is on the trial.
        Assert.Equal(LicenseState.Trial, LicenseRules.Decide("unknown", null, null, start, null).State);
        // With no recorded trial start the trial counts from now, which gives the full 30 days.
        Assert.Equal(new LicenseDecision(LicenseState.Trial, ExpiredReason.None, 30), LicenseRules.Decide(studio, null, null, start, null));
        // 30 days minus the 10 elapsed leaves 20.
        Assert.Equal(20, LicenseRules.Decide(studio, null, start, start.AddDays(10), null).TrialDaysLeft);
        // At exactly 30 days the trial is over: Expired, with reason TrialEnded and 0 days left.
        Assert.Equal(new LicenseDecision(LicenseState.Expired, ExpiredReason.TrialEnded, 0), LicenseRules.Decide(studio, null, start, start.AddDays(30), null));
        // An active subscription is Active however long ago the local trial started.
        Assert.Equal(LicenseState.Active, LicenseRules.Decide(studio, Status("active"), start, start.AddDays(400), null).State);
        // The service's earlier trial start counts, so registering elsewhere doesn't restart it.
        Assert.Equal(LicenseState.Expired, LicenseRules.Decide(studio, Status("none", start.AddDays(-40)), start, start.AddDays(1), null).State);

        // A lapse found gives the days again from when it was found, then expires as a lapse.
        var lapsed = Status("lapsed");
        // The lapse was found at day 95 and now is day 100, so 30 minus 5 leaves 25, whatever the
        // trial start.
        Assert.Equal(25, LicenseRules.Decide(studio, lapsed, start, start.AddDays(100), start.AddDays(95)).TrialDaysLeft);
        // Day 130 is 35 days after the lapse was found, past 30, so the state is Expired with
        // reason Lapsed.
        Assert.Equal(new LicenseDecision(LicenseState.Expired, ExpiredReason.Lapsed, 0), LicenseRules.Decide(studio, lapsed, start, start.AddDays(130), start.AddDays(95)));

        // Reminders: the latest day passed that wasn't shown, each once.
        Assert.Null(LicenseRules.ReminderDue(start, start.AddDays(10), 0));
        // At day 24, with none shown, day 23 is the latest reminder day passed, so it is due.
        Assert.Equal(23, LicenseRules.ReminderDue(start, start.AddDays(24), 0));
        // At day 25, day 23 was already shown and no later reminder day has passed, so nothing is
        // due.
        Assert.Null(LicenseRules.ReminderDue(start, start.AddDays(25), 23));
        // At day 29.5 the latest day passed is 29, above the 23 shown, so 29 is due; any days in
        // between are not shown one by one.
        Assert.Equal(29, LicenseRules.ReminderDue(start, start.AddDays(29.5), 23));
    }
}
