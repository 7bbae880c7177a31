using System.Diagnostics;
using DrariLia.Core;

namespace DrariLia.Core.Tests;

public class GitLinkTests
{
    [Fact]
    public async Task RequestWithAPromptRelayedBothWays()
    {
        var client = new GitRemoteClient();
        var relay = new GitAuthenticationRelay();
        // The remote computer asks the controller for a password through the relay, then answers
        // the request with what it was given.
        client.Connect(async wire =>
        {
            if (wire.Op == "authResponse") { relay.Receive(wire); return; }
            _ = Task.Run(async () =>
            {
                var prompt = new GitWire { Op = "authPrompt", RequestID = wire.RequestID, PromptID = Guid.NewGuid().ToString(), Prompt = "Password for origin:" };
                var secret = await relay.Ask(prompt, sent => { client.Receive(sent); return Task.CompletedTask; }, CancellationToken.None);
                client.Receive(new GitWire { Op = "pull", RequestID = wire.RequestID, Text = "pulled with " + secret });
            });
            await Task.CompletedTask;
        });
        string? asked = null;
        var response = await client.Request(new GitWire { Op = "pull", RepositoryID = "r" },
            (prompt, _) => { asked = prompt.Prompt; return Task.FromResult("hunter2"); });
        Assert.Equal("Password for origin:", asked);
        Assert.Equal("pulled with hunter2", response.Text);

        client.Disconnect();
        await Assert.ThrowsAsync<IOException>(() => client.Request(new GitWire { Op = "status" }));
    }

    [Fact]
    public async Task AskPassHelperAnswersThroughTheSession()
    {
        var helper = Directory.GetFiles(Path.Combine(Repository.Root, "example", "bin"), "DrariLia.Example.dll", SearchOption.AllDirectories).First();
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, ArgumentList = { helper, "Password", "for", "origin:" } };
        using var operation = new CancellationTokenSource();
        string? prompt = null;
        using var session = new GitAskPassSession(info, helper, "request-1", (wire, _) => { prompt = wire.Prompt; return Task.FromResult<string>("s3cret"); }, operation);
        Assert.Equal(helper, info.Environment["SSH_ASKPASS"]);
        using var process = Process.Start(info)!;
        var output = await process.StandardOutput.ReadToEndAsync();
        await process.WaitForExitAsync();
        Assert.Equal("s3cret", output.Trim());
        Assert.Equal("Password for origin:", prompt);
        Assert.False(GitAskPass.TryRun(["no pipe here"]));
    }
}

static class Repository
{
    public static string Root { get; } = Find(AppContext.BaseDirectory);
    static string Find(string folder) => Directory.Exists(Path.Combine(folder, "example")) && Directory.Exists(Path.Combine(folder, "src")) ? folder : Find(Path.GetDirectoryName(folder.TrimEnd('/'))!);
}

public class GitDataTests
{
    static string Git(string folder, params string[] args)
    {
        var info = new ProcessStartInfo("git") { WorkingDirectory = folder, RedirectStandardOutput = true };
        foreach (var arg in args) info.ArgumentList.Add(arg);
        info.Environment["GIT_AUTHOR_NAME"] = info.Environment["GIT_COMMITTER_NAME"] = "Ada · Lovelace";
        info.Environment["GIT_AUTHOR_EMAIL"] = info.Environment["GIT_COMMITTER_EMAIL"] = "ada@example.com";
        using var process = Process.Start(info)!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    [Fact]
    public void HistoryAndGraphFromRealGitLog()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        Git(folder, "init", "-q", "-b", "main");
        Git(folder, "commit", "-q", "--allow-empty", "-m", "first");
        Git(folder, "checkout", "-q", "-b", "feature");
        Git(folder, "commit", "-q", "--allow-empty", "-m", "on feature");
        Git(folder, "checkout", "-q", "main");
        Git(folder, "commit", "-q", "--allow-empty", "-m", "on main");
        Git(folder, "merge", "-q", "--no-ff", "-m", "merge feature", "feature");
        var history = GitHistory.Parse(Git(folder, "log", "-z", "--format=%H%x00%h%x00%s%x00%an%x00%ct%x00%cr"));
        Assert.Equal(["merge feature", "on main", "on feature", "first"], history.Select(c => c.Subject));
        Assert.Equal("Ada · Lovelace", history[0].Author);
        var legacy = GitHistory.From(new GitWire { Op = "log", Text = GitHistory.LegacyText(history) });
        Assert.Equal(history.Select(c => (c.ShortHash, c.Subject, c.Author, c.RelativeTime)), legacy.Select(c => (c.Hash, c.Subject, c.Author, c.RelativeTime)));

        var graph = GitHistory.ParseGraph(Git(folder, "log", "-z", "--date-order", "--format=%H%x00%h%x00%s%x00%an%x00%ct%x00%cr%x00%P"));
        Assert.Equal(2, graph[0].Parents!.Length);
        var lanes = new GitGraph([.. graph.Select((c, i) => c with { IsHead = i == 0, Refs = i == 0 ? ["main"] : c.Subject == "on feature" ? ["feature"] : [] })]);
        Assert.Equal(2, lanes.Columns);
        Assert.Equal([0, 2], lanes.Rows[0].ParentColors);
        Assert.Equal(1, lanes.Rows.Single(r => r.Color == 2).Column);
        Assert.Equal(0, lanes.Rows[^1].Column);
    }

    [Fact]
    public void ColoursStayOffTheOriginColourWhenHeadIsMerged()
    {
        // main merged the HEAD branch; a tip with no refs comes next in the log.
        GitCommit Commit(string hash, string[] parents, string[] refs, bool head = false) => new(hash, hash, hash, "a", 0, Parents: parents, Refs: refs, IsHead: head);
        var graph = new GitGraph([
            Commit("m", ["b", "h"], ["main"]),
            Commit("t", ["b"], []),
            Commit("h", ["b"], ["feature"], head: true),
            Commit("b", [], ["origin/main"])]);
        Assert.Equal(2, graph.Rows[0].Color);
        Assert.Equal(3, graph.Rows[1].Color);
        Assert.Equal(0, graph.Rows[2].Color);
        Assert.Equal(1, graph.ReferenceColor("origin/main"));
        Assert.Equal(0, graph.ReferenceColor("feature"));
    }

    [Fact]
    public void PublishStateCloneChecksAndControllers()
    {
        GitBranch[] local = [new("topic", true, false, "", "")];
        Assert.True(new GitSnapshot("topic", [], local, Sync: new("noUpstream")).NeedsPublish);
        Assert.False(new GitSnapshot("topic", [], [.. local, new("origin/topic", false, true, "", "")], Sync: new("noUpstream")).NeedsPublish);
        Assert.False(new GitSnapshot("topic", [], local, Sync: new("noUpstream", Unpublished: false)).NeedsPublish);
        Assert.True(new GitSync("diverged", Ahead: 1, Behind: 2).Diverged);
        Assert.False(new GitSync("ahead", Ahead: 1).Diverged);

        Assert.Equal("git@github.com:owner/repo.git", GitCloneLocation.ValidateRemote(" git@github.com:owner/repo.git "));
        Assert.Equal("repo", GitCloneLocation.SuggestedDirectoryName("https://example.com/owner/repo.git"));
        Assert.Equal("", GitCloneLocation.SuggestedDirectoryName("https://example.com/owner/NUL.git"));
        foreach (var bad in new[] { "-uhelper", "ftp://example.com/x", "https://example.com/", "not a url" })
            Assert.Throws<IOException>(() => GitCloneLocation.ValidateRemote(bad));
        foreach (var bad in new[] { "..", ".git", "a/b", "COM1.txt", "name.", "-x" })
            Assert.Throws<IOException>(() => GitCloneLocation.ValidateDirectoryName(bad));

        Assert.True(GitWire.AcceptsController("ios", [GitWire.Capability]));
        Assert.False(GitWire.AcceptsController("iOS", [GitWire.Capability]));
        Assert.False(GitWire.AcceptsController("android", null));
    }
}
