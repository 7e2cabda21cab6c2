/*
 * Drives GitService against real repositories made with the git command line in temp folders.
 * RepositoryAsync first checks that a folder outside any repository has no status and an
 * explanation, then initialises one through the service and sets a local author so commits can be
 * made. The tests stage, commit, read history and blame, unstage and discard, create and switch
 * branches, and push to a bare repository added as a remote, disposing the service at the end. The
 * last test checks the static Explain and GitResult.Message helpers without running git.
 */
using TordaTia.Studio.Services.Git;
using Xunit;

namespace TordaTia.Studio.Tests;

public sealed class GitTests
{
    private static string Folder() => Path.GetFullPath(Directory.CreateTempSubdirectory("studio-git").FullName);

    /// <summary>A repository made through the service, with an author for its commits.</summary>
    private static async Task<(GitService Git, string Folder)> RepositoryAsync()
    {
        // Before initialising, a refresh leaves Status null and Unavailable explains why.
        var folder = Folder();
        var git = new GitService();
        git.SetFolder(folder);
        await git.RefreshAsync();
        Assert.Null(git.Status);
        Assert.Contains("isn't in a Git repository", git.Unavailable);

        var init = await git.InitializeAsync();
        Assert.True(init is { Succeeded: true }, init?.Message);
        // The author is set in the repository's own config, so commits don't depend on the
        // machine's global git settings.
        await GitService.RunAsync(folder, ["config", "user.name", "Tester"]);
        await GitService.RunAsync(folder, ["config", "user.email", "tester@example.invalid"]);
        // Status is filled in as soon as InitializeAsync returns, though there are no commits yet.
        Assert.NotNull(git.Status);
        Assert.False(git.Status.HasCommits);
        return (git, folder);
    }

    [Fact]
    public async Task StatusStageCommitHistoryAndBlame()
    {
        var (git, folder) = await RepositoryAsync();
        using var _ = git;
        var file = Path.Combine(folder, "a.txt");
        File.WriteAllText(file, "one\ntwo\n");
        File.WriteAllText(Path.Combine(folder, ".gitignore"), "*.log\n");
        File.WriteAllText(Path.Combine(folder, "build.log"), "");
        File.WriteAllText(Path.Combine(folder, "build.log.bak"), "");
        await git.RefreshAsync();
        Assert.Equal(GitFileState.Untracked, git.StateOf(file));
        // .gitignore lists *.log, so build.log is ignored while build.log.bak is not.
        Assert.Equal(GitFileState.Ignored, git.StateOf(Path.Combine(folder, "build.log")));
        // An ignored file's name is no folder: a file whose name merely starts with it isn't ignored.
        Assert.Equal(GitFileState.Untracked, git.StateOf(Path.Combine(folder, "build.log.bak")));
        Assert.Equal("a.txt", git.RelativePath(file));
        // A path outside the repository has no relative path.
        Assert.Null(git.RelativePath(Path.GetTempPath()));

        Assert.True((await git.StageAsync([file, Path.Combine(folder, ".gitignore")]))!.Succeeded);
        Assert.Equal(GitFileState.Added, git.StateOf(file));
        // The message keeps its blank line and body, and LastCommitMessageAsync returns it
        // unchanged.
        Assert.True((await git.CommitAsync("First\n\nWith a body.", amend: false))!.Succeeded);
        Assert.True(git.Status!.HasCommits);
        Assert.Empty(git.Status.Staged);
        Assert.Equal("First\n\nWith a body.", await git.LastCommitMessageAsync());

        File.WriteAllText(file, "one\n2\n");
        await git.RefreshAsync();
        Assert.Equal(GitFileState.Modified, git.StateOf(file));
        // ShowAsync reads the version committed at HEAD, not the modified working copy.
        Assert.Equal("one\ntwo\n", await git.ShowAsync("HEAD", file));
        Assert.True((await git.StageAllAsync())!.Succeeded);
        Assert.True((await git.CommitAsync("Second", amend: false))!.Succeeded);

        var history = await git.HistoryAsync(file, 10);
        // History for the file comes newest first, capped at 10 entries.
        Assert.Equal(["Second", "First"], history.Select(c => c.Subject));
        Assert.Equal("Tester", history[0].Author);
        // ShowRelativeAsync takes a commit hash and a path relative to the repository.
        Assert.Equal("one\ntwo\n", await git.ShowRelativeAsync(history[1].Hash, "a.txt"));

        // Blame is of the text given, so an unsaved third line shows as not committed yet.
        var blame = await git.BlameAsync(file, "one\n2\nthree\n");
        // Line one dates from First and line two from Second, and the unsaved third line is marked
        // as uncommitted.
        Assert.Equal(["First", "Second"], blame!.Take(2).Select(l => l.Summary));
        Assert.True(blame[2].IsUncommitted);
    }

    [Fact]
    public async Task UnstageDiscardAndFailures()
    {
        var (git, folder) = await RepositoryAsync();
        using var _ = git;
        var file = Path.Combine(folder, "a.txt");
        File.WriteAllText(file, "kept\n");
        // Before the first commit there is no HEAD to unstage against.
        await git.StageAsync([file]);
        // Unstaging works even with no commit yet, and the file goes back to untracked.
        Assert.True((await git.UnstageAsync([file]))!.Succeeded);
        Assert.Equal(GitFileState.Untracked, git.StateOf(file));
        await git.StageAllAsync();
        await git.CommitAsync("Kept", false);

        File.WriteAllText(file, "lost\n");
        await git.StageAsync([file]);
        Assert.True((await git.UnstageAllAsync())!.Succeeded);
        Assert.Empty(git.Status!.Staged);
        Assert.Equal(GitChangeKind.Modified, Assert.Single(git.Status.Unstaged).Kind);
        // Discarding restores the committed content and drops the working-copy change.
        Assert.True((await git.DiscardAsync([file]))!.Succeeded);
        Assert.Equal("kept\n", File.ReadAllText(file));

        // Nothing staged: git refuses, and says why.
        var nothing = await git.CommitAsync("Empty", false);
        Assert.False(nothing!.Succeeded);
        // A failed git command comes back as a result with a nonzero exit code and git's own
        // message, not as an exception.
        Assert.NotEqual(0, nothing.ExitCode);
        Assert.Contains("nothing", nothing.Message, StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public async Task BranchesAndPushToABareRepository()
    {
        var (git, folder) = await RepositoryAsync();
        using var _ = git;
        File.WriteAllText(Path.Combine(folder, "a.txt"), "a\n");
        await git.StageAllAsync();
        await git.CommitAsync("Start", false);
        // The default branch name depends on git's configuration, so it is read from the status.
        var main = git.Status!.Branch!;

        // Creating a branch also switches to it.
        Assert.True((await git.CreateBranchAsync("feature"))!.Succeeded);
        Assert.Equal("feature", git.Status!.Branch);
        Assert.Equal(new[] { main, "feature" }.Order(), (await git.BranchesAsync()).Select(b => b.Name).Order());
        Assert.True((await git.SwitchAsync(main, remote: false))!.Succeeded);
        Assert.Equal(main, git.Status!.Branch);

        var bare = Folder();
        await GitService.RunAsync(bare, ["init", "--bare"]);
        Assert.Empty(await git.RemotesAsync());
        await GitService.RunAsync(folder, ["remote", "add", "origin", bare]);
        Assert.Equal(["origin"], await git.RemotesAsync());

        // Publishing pushes the branch and tracks it.
        var push = await git.PushAsync("origin");
        Assert.True(push!.Succeeded, push.Message);
        // IsSyncing is false again once the push has finished.
        Assert.False(git.IsSyncing);
        Assert.Equal("origin/" + main, git.Status!.Upstream);
        Assert.Contains(await git.BranchesAsync(), b => b is { Remote: true } && b.Name == "origin/" + main);
        Assert.True((await git.FetchAsync())!.Succeeded);
        // A fetch right after pushing leaves the branch 0 commits behind its upstream.
        Assert.Equal(0, git.Status!.Behind);

        // The remote's branch checked out as a local one tracking it.
        Assert.True((await git.SwitchAsync("feature", false))!.Succeeded);
        Assert.True((await git.PushAsync("origin"))!.Succeeded);
        await GitService.RunAsync(folder, ["switch", main]);
        await GitService.RunAsync(folder, ["branch", "-D", "feature"]);
        // With the local feature branch deleted, switching to origin/feature with remote set
        // creates a local feature branch that tracks it.
        Assert.True((await git.SwitchAsync("origin/feature", remote: true))!.Succeeded);
        Assert.Equal("feature", git.Status!.Branch);
        Assert.Equal("origin/feature", git.Status.Upstream);
    }

    [Fact]
    public void FailedRemoteCommandsAreExplained()
    {
        // Explain maps stderr from rejected pushes, failed authentication and unreachable hosts to
        // advice, and returns null for anything else.
        Assert.Contains("Pull first", GitService.Explain(new GitResult(1, "", " ! [rejected]        main -> main (fetch first)")));
        Assert.Contains("credentials", GitService.Explain(new GitResult(128, "", "fatal: Authentication failed for 'https://host/x.git/'")));
        Assert.Contains("couldn't be reached", GitService.Explain(new GitResult(128, "", "fatal: unable to access 'https://host/': Could not resolve host: host")));
        Assert.Null(GitService.Explain(new GitResult(1, "", "fatal: something else")));
        // Message is stderr with its trailing newline trimmed.
        Assert.Equal("fatal: something else", new GitResult(1, "", "fatal: something else\n").Message);
    }
}
