/*
 * Tests the git features in two groups. GitLinkTests follows the request path between controller
 * and remote. In the first test a request that raises a credential prompt is answered through the
 * relay and then completes. In the second, a real git run against a local HTTP server prompts
 * through GitAskPassSession, using the example program as its askpass helper. GitDataTests runs
 * git in temporary repositories to feed the history and graph parsers, checks lane and colour
 * assignment on a hand-built graph, and checks publish state, clone address and folder-name rules
 * and controller acceptance. Repository locates the checkout root for the helper, and Git is the
 * shared process runner.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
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
            // A prompt reply comes back as authResponse and goes to the relay to finish the
            // pending Ask; any other wire is treated as a new request.
            if (wire.Op == "authResponse") { relay.Receive(wire); return; }
            // The prompt runs on its own task because Ask waits for an authResponse that must
            // travel back through this same callback.
            _ = Task.Run(async () =>
            {
                var prompt = new GitWire { Op = "authPrompt", RequestID = wire.RequestID, PromptID = Guid.NewGuid().ToString(), Prompt = "Password for origin:" };
                // Ask delivers the prompt through client.Receive, which reaches the prompt handler
                // passed to Request; its answer returns as authResponse.
                var secret = await relay.Ask(prompt, sent => { client.Receive(sent); return Task.CompletedTask; }, CancellationToken.None);
                // The reply reuses the request id, which is how the client pairs it with the
                // pending Request.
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
        // After Disconnect a new request fails with IOException.
        await Assert.ThrowsAsync<IOException>(() => client.Request(new GitWire { Op = "status" }));
    }

    [Fact]
    public async Task GitPromptsReachTheHandlerThroughTheSessionAndHelper()
    {
        // git reads a dumb-http repository whose server wants a user name and password; git runs
        // the example program as its askpass helper, as a host app runs its own program.
        var folder = Directory.CreateTempSubdirectory().FullName;
        GitDataTests.Git(folder, "init", "-q", "--bare", "repo.git");
        GitDataTests.Git(Path.Combine(folder, "repo.git"), "update-server-info");
        // Port 0 lets the system choose a free port, which is released and then used in
        // HttpListener's fixed prefix.
        var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        using var server = new HttpListener { Prefixes = { $"http://localhost:{port}/" } };
        server.Start();
        _ = Task.Run(async () =>
        {
            // Serves files from the temporary folder as a dumb-http repository; a request without
            // the expected Basic credentials gets 401 with a challenge, which makes git ask for a
            // user name and password.
            while (await server.GetContextAsync() is { } context)
            {
                var file = Path.Combine(folder, context.Request.Url!.AbsolutePath.TrimStart('/'));
                if (context.Request.Headers["Authorization"] != "Basic " + Convert.ToBase64String("ada:s3cret"u8.ToArray()))
                    (context.Response.StatusCode, context.Response.Headers["WWW-Authenticate"]) = (401, "Basic realm=\"git\"");
                else if (File.Exists(file)) context.Response.OutputStream.Write(File.ReadAllBytes(file));
                else context.Response.StatusCode = 404;
                context.Response.Close();
            }
        });
        // The helper is the built example program found anywhere under example/bin, with its .dll
        // extension removed.
        var helper = Path.ChangeExtension(Directory.GetFiles(Path.Combine(Repository.Root, "example", "bin"), "DrariLia.Example.dll", SearchOption.AllDirectories).First(), null);
        async Task<(int Exit, bool Cancelled, List<string?> Prompts)> LsRemote(string? password)
        {
            var info = new ProcessStartInfo("git") { ArgumentList = { "ls-remote", $"http://localhost:{port}/repo.git" } };
            // With git's terminal prompt turned off, the askpass helper is the only place git can
            // get credentials.
            info.Environment["GIT_TERMINAL_PROMPT"] = "0";
            using var operation = new CancellationTokenSource();
            List<string?> prompts = [];
            // The session is created before Process.Start and given info, so whatever it sets on
            // info applies to this git run.
            using var session = new GitAskPassSession(info, helper, "request-1", (wire, _) =>
            {
                prompts.Add(wire.Prompt);
                // User name prompts get the fixed user, and other prompts get the test's password,
                // which may be null.
                return Task.FromResult(wire.Prompt!.StartsWith("Username") ? "ada" : password);
            }, operation);
            using var process = Process.Start(info)!;
            await process.WaitForExitAsync();
            return (process.ExitCode, session.Cancelled, prompts);
        }
        var (exit, cancelled, asked) = await LsRemote("s3cret");
        Assert.Equal(0, exit);
        Assert.False(cancelled);
        // git asks for the user name first, then for the password with that user placed in the
        // URL.
        Assert.Equal([$"Username for 'http://localhost:{port}': ", $"Password for 'http://ada@localhost:{port}': "], asked);
        // A prompt answered with nothing cancels the operation, and git gives up.
        (exit, cancelled, _) = await LsRemote(null);
        Assert.NotEqual(0, exit);
        Assert.True(cancelled);
        // TryRun returns false when its argument is not a pipe it can use.
        Assert.False(GitAskPass.TryRun(["no pipe here"]));
    }
}

static class Repository
{
    public static string Root { get; } = Find(AppContext.BaseDirectory);
    /// <summary>
    /// Climbs from the test binary folder until it finds a folder holding both example and src;
    /// trimming the trailing slash makes GetDirectoryName step up one level.
    /// </summary>
    static string Find(string folder) => Directory.Exists(Path.Combine(folder, "example")) && Directory.Exists(Path.Combine(folder, "src")) ? folder : Find(Path.GetDirectoryName(folder.TrimEnd('/'))!);
}

public class GitDataTests
{
    internal static string Git(string folder, params string[] args)
    {
        // A fixed author and committer identity lets commits succeed without user configuration
        // and gives the history a known author; stdout is read to the end before WaitForExit, so a
        // full pipe cannot stall git.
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
        // main and feature each get a commit, then a no-ff merge, giving four commits with the
        // merge having two parents.
        Git(folder, "init", "-q", "-b", "main");
        Git(folder, "commit", "-q", "--allow-empty", "-m", "first");
        Git(folder, "checkout", "-q", "-b", "feature");
        Git(folder, "commit", "-q", "--allow-empty", "-m", "on feature");
        Git(folder, "checkout", "-q", "main");
        Git(folder, "commit", "-q", "--allow-empty", "-m", "on main");
        Git(folder, "merge", "-q", "--no-ff", "-m", "merge feature", "feature");
        // -z and %x00 separate records and fields with NUL; the fields are full hash, short hash,
        // subject, author, commit time and relative time.
        var history = GitHistory.Parse(Git(folder, "log", "-z", "--format=%H%x00%h%x00%s%x00%an%x00%ct%x00%cr"));
        Assert.Equal(["merge feature", "on main", "on feature", "first"], history.Select(c => c.Subject));
        Assert.Equal("Ada · Lovelace", history[0].Author);
        // After a round trip through the legacy text, the short hash comes back as Hash, so the
        // full hash is not compared.
        var legacy = GitHistory.From(new GitWire { Op = "log", Text = GitHistory.LegacyText(history) });
        Assert.Equal(history.Select(c => (c.ShortHash, c.Subject, c.Author, c.RelativeTime)), legacy.Select(c => (c.Hash, c.Subject, c.Author, c.RelativeTime)));

        // %P adds the parent hashes, and --date-order keeps each child before its parents.
        var graph = GitHistory.ParseGraph(Git(folder, "log", "-z", "--date-order", "--format=%H%x00%h%x00%s%x00%an%x00%ct%x00%cr%x00%P"));
        Assert.Equal(2, graph[0].Parents!.Length);
        // The first row is marked HEAD with ref main and the feature commit gets ref feature; the
        // merge's second parent opens column 1 with colour 2, and the oldest commit ends in column
        // 0.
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
        // m merges b and the HEAD commit h, and t is an unnamed tip listed before h; HEAD keeps
        // colour 0 and origin/main colour 1, so main takes 2 and the unnamed tip 3.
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
        // A branch without upstream needs publishing only while no origin branch of the same name
        // is listed and Unpublished is left at its default.
        Assert.True(new GitSnapshot("topic", [], local, Sync: new("noUpstream")).NeedsPublish);
        Assert.False(new GitSnapshot("topic", [], [.. local, new("origin/topic", false, true, "", "")], Sync: new("noUpstream")).NeedsPublish);
        Assert.False(new GitSnapshot("topic", [], local, Sync: new("noUpstream", Unpublished: false)).NeedsPublish);
        Assert.True(new GitSync("diverged", Ahead: 1, Behind: 2).Diverged);
        Assert.False(new GitSync("ahead", Ahead: 1).Diverged);

        // ValidateRemote trims surrounding spaces and accepts an scp-style address; a repository
        // named after a reserved Windows device name gives no suggested folder.
        Assert.Equal("git@github.com:owner/repo.git", GitCloneLocation.ValidateRemote(" git@github.com:owner/repo.git "));
        Assert.Equal("repo", GitCloneLocation.SuggestedDirectoryName("https://example.com/owner/repo.git"));
        Assert.Equal("", GitCloneLocation.SuggestedDirectoryName("https://example.com/owner/NUL.git"));
        // Refused remotes: a leading dash that git would read as an option, an unsupported scheme,
        // a URL with no repository path, and plain text.
        foreach (var bad in new[] { "-uhelper", "ftp://example.com/x", "https://example.com/", "not a url" })
            Assert.Throws<IOException>(() => GitCloneLocation.ValidateRemote(bad));
        foreach (var bad in new[] { "..", ".git", "a/b", "COM1.txt", "name.", "-x" })
            Assert.Throws<IOException>(() => GitCloneLocation.ValidateDirectoryName(bad));

        // The platform name is compared case-sensitively, and a missing capability list is
        // refused.
        Assert.True(GitWire.AcceptsController("ios", [GitWire.Capability]));
        Assert.False(GitWire.AcceptsController("iOS", [GitWire.Capability]));
        Assert.False(GitWire.AcceptsController("android", null));
    }
}
