using System.ComponentModel;
using System.Diagnostics;
using System.Text;

namespace TordaTia.Studio.Services.Git;

/// <summary>What one run of the git command line gave back.</summary>
internal sealed record GitResult(int ExitCode, string Output, string Error)
{
    public bool Succeeded => ExitCode == 0;

    /// <summary>The text to show the user: git's own complaint, else what it printed.</summary>
    public string Message => Error.Trim() is { Length: > 0 } error ? error
        : Output.Trim() is { Length: > 0 } output ? output
        : Succeeded ? "Done." : $"Git failed (exit code {ExitCode}).";
}

/// <summary>A branch as <c>git branch</c> lists it; a remote one is named with its remote ("origin/main").</summary>
internal sealed record GitBranch(string Name, bool Remote);

/// <summary>The change one letter in a status pair stands for.</summary>
internal enum GitChangeKind { Modified, Added, Deleted, Renamed, Copied, TypeChanged, Untracked, Conflicted }

/// <summary>How a file or folder stands with Git, for the explorer's letters and colours.</summary>
internal enum GitFileState { None, Modified, Added, Untracked, Deleted, Conflicted, Ignored, ContainsChanges }

/// <summary>
/// The open folder's repository, through the git command line: its status (kept current while files change),
/// the contents of files at a revision, history and blame, and the commands of the Git Changes window and the
/// Git menu. Every command returns null when git can't be started at all.
/// </summary>
internal sealed class GitService : IDisposable
{
    private string? _folder;
    private FolderWatcher? _watcher;
    private Timer? _refreshSoon;
    private readonly SemaphoreSlim _refreshing = new(1, 1);
    private SynchronizationContext? _context;

    /// <summary>The repository's status, or null when the folder isn't in a repository (see <see cref="Unavailable"/>).</summary>
    public GitStatus? Status { get; private set; }

    /// <summary>Why there is no status, for the Git Changes window; null when there is one or no folder is open.</summary>
    public string? Unavailable { get; private set; }

    /// <summary>True while a fetch, pull or push talks to the remote.</summary>
    public bool IsSyncing { get; private set; }

    public event Action? StatusChanged;

    /// <summary>Points the service at a folder (or at nothing) and reads its status.</summary>
    public void SetFolder(string? folder)
    {
        _folder = folder;
        _watcher?.Dispose();
        _watcher = null;
        Status = null;
        Unavailable = null;
        _context = SynchronizationContext.Current;
        if (folder is not null)
            _watcher = FolderWatcher.TryStart(folder, NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite,
                e => { if (Matters(e.FullPath)) RefreshSoon(); }, RefreshSoon);
        _ = RefreshAsync();
    }

    /// <summary>Inside .git only the current branch, the index and the refs change what the status says.</summary>
    private static bool Matters(string path)
    {
        var parts = path.Split(Path.DirectorySeparatorChar);
        var git = Array.IndexOf(parts, ".git");
        if (git < 0) return true;
        var inside = parts[(git + 1)..];
        return inside is ["HEAD"] or ["index"] || inside is ["refs", ..] && !path.EndsWith(".lock", StringComparison.Ordinal);
    }

    /// <summary>Changes arrive in bursts, so the status is read again once they have settled.</summary>
    private void RefreshSoon()
    {
        var context = _context;
        _refreshSoon?.Dispose();
        _refreshSoon = new Timer(_ =>
        {
            if (context is null) _ = RefreshAsync();
            else context.Post(_ => _ = RefreshAsync(), null);
        }, null, 500, Timeout.Infinite);
    }

    /// <summary>Reads the status again and raises <see cref="StatusChanged"/>.</summary>
    public async Task RefreshAsync()
    {
        var folder = _folder;
        if (folder is null)
        {
            Status = null;
            Unavailable = null;
            StatusChanged?.Invoke();
            return;
        }
        // One read at a time, each after the one before, so the last to finish saw the latest state.
        await _refreshing.WaitAsync();
        try
        {
            var top = await RunAsync(folder, ["rev-parse", "--show-toplevel"]);
            if (folder != _folder) return;
            if (top is null)
            {
                Status = null;
                Unavailable = "Git isn't installed, or couldn't be started.";
            }
            else if (!top.Succeeded)
            {
                Status = null;
                Unavailable = Path.GetFileName(folder.TrimEnd(Path.DirectorySeparatorChar)) + " isn't in a Git repository.";
            }
            else
            {
                var root = Path.GetFullPath(top.Output.Trim());
                var status = await RunAsync(root, ["--no-optional-locks", "status", "--porcelain=v2", "-z", "--branch", "--ignored"]);
                if (folder != _folder) return;
                Status = status is { Succeeded: true } ? GitStatus.Parse(root, status.Output) : null;
                Unavailable = Status is null ? status?.Message ?? "Git couldn't be started." : null;
            }
            StatusChanged?.Invoke();
        }
        finally
        {
            _refreshing.Release();
        }
    }

    /// <summary>Whether a path is inside the repository.</summary>
    public bool Contains(string path) => RelativePath(path) is not null;

    /// <summary>A path relative to the repository root, with '/' separators; null outside it.</summary>
    public string? RelativePath(string path)
    {
        if (Status?.Root is not { } root) return null;
        var relative = Path.GetRelativePath(root, Path.GetFullPath(path));
        return relative == "." || relative.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(relative)
            ? null
            : relative.Replace(Path.DirectorySeparatorChar, '/');
    }

    /// <summary>A file's text at a revision; "" names the index. Null when that revision has no such file.</summary>
    public Task<string?> ShowAsync(string revision, string path) =>
        RelativePath(path) is { } relative ? ShowRelativeAsync(revision, relative) : Task.FromResult<string?>(null);

    /// <summary>Like <see cref="ShowAsync"/>, with the path already relative to the root.</summary>
    public async Task<string?> ShowRelativeAsync(string revision, string relativePath)
    {
        if (Status?.Root is not { } root) return null;
        var result = await RunAsync(root, ["show", revision + ":" + relativePath]);
        return result is { Succeeded: true } ? result.Output : null;
    }

    /// <summary>The commits that changed a file, newest first, following renames.</summary>
    public async Task<List<GitCommit>> HistoryAsync(string path, int max)
    {
        if (Status?.Root is not { } root || RelativePath(path) is not { } relative) return [];
        var result = await RunAsync(root, ["log", "--max-count=" + max, "--follow", "--name-status",
            "--format=%x1E%H%x1F%h%x1F%an%x1F%ae%x1F%at%x1F%s", "--", relative]);
        return result is { Succeeded: true } ? GitCommit.ParseLog(result.Output) : [];
    }

    /// <summary>Who last changed each line of the given text (the editor's, saved or not); null when git can't tell.</summary>
    public async Task<IReadOnlyList<GitBlameLine>?> BlameAsync(string path, string text)
    {
        if (Status?.Root is not { } root || RelativePath(path) is not { } relative) return null;
        var result = await RunAsync(root, ["blame", "--porcelain", "--contents", "-", "--", relative], input: text);
        return result is { Succeeded: true } ? GitBlameLine.Parse(result.Output) : null;
    }

    public Task<GitResult?> StageAsync(IEnumerable<string> paths) => RunAndRefreshAsync(["add", "-A", "--", .. paths]);

    public Task<GitResult?> UnstageAsync(IEnumerable<string> paths) => Status is { HasCommits: false }
        ? RunAndRefreshAsync(["rm", "--cached", "-r", "-q", "--", .. paths])
        : RunAndRefreshAsync(["reset", "-q", "HEAD", "--", .. paths]);

    public Task<GitResult?> StageAllAsync() => RunAndRefreshAsync(["add", "-A"]);

    public Task<GitResult?> UnstageAllAsync() => Status is { HasCommits: false }
        ? RunAndRefreshAsync(["rm", "--cached", "-r", "-q", "."])
        : RunAndRefreshAsync(["reset", "-q"]);

    /// <summary>Puts tracked files back as the index has them.</summary>
    public Task<GitResult?> DiscardAsync(IEnumerable<string> paths) => RunAndRefreshAsync(["checkout", "-q", "--", .. paths]);

    /// <summary>Commits the staged changes; the message goes through stdin so its lines stay as typed.</summary>
    public Task<GitResult?> CommitAsync(string message, bool amend) =>
        RunAndRefreshAsync(amend ? ["commit", "--amend", "-F", "-"] : ["commit", "-F", "-"], input: message);

    public async Task<string?> LastCommitMessageAsync()
    {
        if (Status?.Root is not { } root) return null;
        var result = await RunAsync(root, ["log", "-1", "--format=%B"]);
        return result is { Succeeded: true } ? result.Output.TrimEnd() : null;
    }

    /// <summary>Makes the open folder a repository.</summary>
    public async Task<GitResult?> InitializeAsync()
    {
        if (_folder is not { } folder) return null;
        var result = await RunAsync(folder, ["init"]);
        await RefreshAsync();
        return result;
    }

    /// <summary>The local branches, then the remote ones.</summary>
    public async Task<IReadOnlyList<GitBranch>> BranchesAsync()
    {
        if (Status?.Root is not { } root) return [];
        var result = await RunAsync(root, ["for-each-ref", "--format=%(refname)", "refs/heads", "refs/remotes"]);
        if (result is not { Succeeded: true }) return [];
        var branches = new List<GitBranch>();
        foreach (var line in result.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (line.StartsWith("refs/heads/", StringComparison.Ordinal))
                branches.Add(new GitBranch(line["refs/heads/".Length..], false));
            // A remote's HEAD only points at one of its branches.
            else if (line.StartsWith("refs/remotes/", StringComparison.Ordinal) && !line.EndsWith("/HEAD", StringComparison.Ordinal))
                branches.Add(new GitBranch(line["refs/remotes/".Length..], true));
        }
        return branches;
    }

    /// <summary>Switches to a branch; a remote one gets a local branch tracking it.</summary>
    public Task<GitResult?> SwitchAsync(string name, bool remote) =>
        RunAndRefreshAsync(remote ? ["switch", "--track", name] : ["switch", name]);

    /// <summary>Creates a branch at the current commit and switches to it.</summary>
    public Task<GitResult?> CreateBranchAsync(string name) => RunAndRefreshAsync(["switch", "-c", name]);

    public async Task<IReadOnlyList<string>> RemotesAsync()
    {
        if (Status?.Root is not { } root) return [];
        var result = await RunAsync(root, ["remote"]);
        return result is { Succeeded: true }
            ? result.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            : [];
    }

    public Task<GitResult?> FetchAsync() => SyncAsync(["fetch"]);

    public Task<GitResult?> PullAsync() => SyncAsync(["pull"]);

    /// <summary>Pushes the branch; with a remote, publishes it there and tracks it.</summary>
    public Task<GitResult?> PushAsync(string? remote) => remote is null || Status?.Branch is not { } branch
        ? SyncAsync(["push"])
        : SyncAsync(["push", "-u", remote, branch]);

    private async Task<GitResult?> SyncAsync(string[] arguments)
    {
        IsSyncing = true;
        StatusChanged?.Invoke();
        try
        {
            return await RunAndRefreshAsync(arguments);
        }
        finally
        {
            IsSyncing = false;
            StatusChanged?.Invoke();
        }
    }

    /// <summary>A plain-words reading of a failed remote command, or null when there's nothing to add to git's message.</summary>
    public static string? Explain(GitResult result)
    {
        var text = result.Error + "\n" + result.Output;
        bool Has(string phrase) => text.Contains(phrase, StringComparison.OrdinalIgnoreCase);
        if (Has("Authentication failed") || Has("could not read Username") || Has("Permission denied"))
            return "The remote didn't accept your credentials. Sign in to it from the Terminal (or set up an SSH key), then try again.";
        if (Has("Could not resolve host") || Has("unable to access") || Has("Connection refused") || Has("timed out"))
            return "The remote couldn't be reached. Check the network and the remote's address.";
        if (Has("non-fast-forward") || Has("[rejected]") || Has("fetch first"))
            return "The remote has commits you don't have yet. Pull first, then push.";
        if (Has("divergent branches") || Has("Need to specify how to reconcile"))
            return "Your branch and the remote's have both moved on. Merge or rebase them in the Terminal.";
        if (Has("would be overwritten") || Has("Please commit your changes or stash them"))
            return "You have changes that the command would overwrite. Commit them first.";
        if (Has("CONFLICT"))
            return "The changes conflict. Resolve the conflicted files, stage them and commit.";
        if (Has("does not appear to be a git repository") || Has("No such remote"))
            return "The remote isn't a Git repository, or isn't there.";
        return null;
    }

    /// <summary>How a path stands: its change, a folder holding changes, or ignored.</summary>
    public GitFileState StateOf(string path)
    {
        if (Status is not { } status) return GitFileState.None;
        var comparison = OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        var full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
        var changes = status.Unstaged.Concat(status.Staged).ToList();
        // A conflict outranks anything else on the same file, and the working tree's state outranks the index's.
        if (changes.FirstOrDefault(c => string.Equals(c.Path, full, comparison)) is { } change)
        {
            var kind = changes.Any(c => c.Kind == GitChangeKind.Conflicted && string.Equals(c.Path, full, comparison))
                ? GitChangeKind.Conflicted : change.Kind;
            return kind switch
            {
                GitChangeKind.Added or GitChangeKind.Copied => GitFileState.Added,
                GitChangeKind.Untracked => GitFileState.Untracked,
                GitChangeKind.Deleted => GitFileState.Deleted,
                GitChangeKind.Conflicted => GitFileState.Conflicted,
                _ => GitFileState.Modified,
            };
        }
        var prefix = full + Path.DirectorySeparatorChar;
        if (status.Ignored.Any(i => string.Equals(i, full, comparison) || i.EndsWith(Path.DirectorySeparatorChar) && full.StartsWith(i, comparison) || string.Equals(i, prefix, comparison)))
            return GitFileState.Ignored;
        if (changes.Any(c => c.Path.StartsWith(prefix, comparison)))
            return GitFileState.ContainsChanges;
        return GitFileState.None;
    }

    private async Task<GitResult?> RunAndRefreshAsync(string[] arguments, string? input = null)
    {
        if ((Status?.Root ?? _folder) is not { } directory) return null;
        var result = await RunAsync(directory, arguments, input);
        await RefreshAsync();
        return result;
    }

    /// <summary>Runs git with the arguments in a directory; null when git can't be started.</summary>
    internal static async Task<GitResult?> RunAsync(string directory, IReadOnlyList<string> arguments, string? input = null)
    {
        var start = new ProcessStartInfo("git")
        {
            WorkingDirectory = directory,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        // Nothing may stop to ask for a password: there's no terminal to ask in.
        start.Environment["GIT_TERMINAL_PROMPT"] = "0";
        start.Environment["LC_ALL"] = "C";
        Process process;
        try
        {
            process = Process.Start(start)!;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            return null;
        }
        using (process)
        {
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            try
            {
                if (input is not null) await process.StandardInput.WriteAsync(input);
                process.StandardInput.Close();
            }
            catch (IOException)
            {
                // git finished without reading all of it; its exit code says how it went.
            }
            await process.WaitForExitAsync();
            return new GitResult(process.ExitCode, await output, await error);
        }
    }

    public void Dispose()
    {
        _watcher?.Dispose();
        _refreshSoon?.Dispose();
    }
}
