/*
 * Tests WorkspaceHost, which turns controller requests such as create, ready, activate, remove and
 * stop into capture calls and answers each one with a WorkspaceWire state snapshot. It also tests
 * the WorkspacePresentation tile model and the app action host and matcher. The host builds
 * captures through a factory that dequeues prepared FakeCapture objects, and every snapshot goes
 * to a callback that appends to states, so states[^1] is the latest reply. Assertions on each
 * fake's Log show which host calls reached which capture.
 */
using DrariLia.Core;

namespace DrariLia.Core.Tests;

/// <summary>
/// Records start, stop, each message type, restore, arrange and dispose in Log. StartVideo keeps
/// the failure callback in Fail so a test can end a capture's video as if it had failed.
/// </summary>
sealed class FakeCapture(string name, int? processID = null) : IWorkspaceCapture
{
    public List<string> Log { get; } = [];
    public Action<string>? Fail { get; private set; }
    public IWorkspaceCapture[] Panels { get; set; } = [];
    public string Name => name;
    public int? ProcessID => processID;
    public DeskSize Size => new(1280, 800);
    public EncodingInfo Encoding => new("h264", 1280, 800, 4_000_000);
    public Action? OnLayoutChange { get; set; }
    public Task Prepare(CancellationToken cancel) => Task.CompletedTask;
    public void StartVideo(uint generation, Action<string> failed) { Log.Add("start"); Fail = failed; }
    public Task StopVideo() { Log.Add("stop"); return Task.CompletedTask; }
    public void Handle(DeskMessage message) => Log.Add(message.Type);
    public void RestoreWindows() => Log.Add("restore");
    public void CloseDisplay() { }
    public Task Reconcile(CancellationToken cancel) => Task.CompletedTask;
    public IWorkspaceCapture[] PanelCaptures() => Panels;
    public Task ArrangePanels(CancellationToken cancel) { Log.Add("arrange"); return Task.CompletedTask; }
    public void Dispose() => Log.Add("dispose");
}

public class WorkspaceHostTests
{
    /// <summary>
    /// Locked because the publish callback may also run off the test's own flow, as after a capture
    /// failure.
    /// </summary>
    readonly List<WorkspaceWire> states = [];
    /// <summary>
    /// Captures come out in enqueue order, so a test must enqueue one fake per capture it expects
    /// the host to build.
    /// </summary>
    readonly Queue<FakeCapture> made = [];

    WorkspaceHost Host(bool simultaneous = true, bool panels = false) =>
        new(simultaneous, 4, _ => made.Dequeue(), wire => { lock (states) states.Add(wire); return Task.CompletedTask; }, supportsPanels: panels);

    static SessionConfiguration App(uint window) => new() { Selection = "application", WindowID = window };

    [Fact]
    public async Task CreateReadyInputRemoveAndStop()
    {
        var host = Host();
        FakeCapture first = new("Notes", 10), second = new("Mail", 20);
        made.Enqueue(first); made.Enqueue(second);
        await host.Receive(new() { Op = "create", RequestID = "r1", Configuration = App(1) });
        var state = states[^1];
        var id = state.ActiveID!;
        var input = new DeskMessage { Type = "pointer", WorkspaceID = id, StreamGeneration = state.Generation };
        // Input waits for the controller's "ready" for this focus generation.
        await host.Handle(input);
        Assert.DoesNotContain("pointer", first.Log);
        // With a zero wait and no ready capture, WithReadyCapture returns null without running the
        // delegate.
        Assert.Null(await host.WithReadyCapture(input, c => Task.FromResult(c.Name), TimeSpan.Zero));
        // "ready" must name both the workspace and the generation it acknowledges.
        await host.Receive(new() { Op = "ready", RequestID = "r1", Id = id, Generation = state.Generation });
        await host.Handle(input);
        Assert.Contains("pointer", first.Log);
        Assert.Equal("Notes", await host.WithReadyCapture(input, c => Task.FromResult(c.Name), TimeSpan.Zero));
        Assert.True(await host.HasActiveVideo());

        // Creating a second workspace moves focus to it, and the first capture receives
        // "releaseInput".
        await host.Receive(new() { Op = "create", RequestID = "r2", Configuration = App(2) });
        Assert.Equal(2, states[^1].Workspaces!.Length);
        Assert.Contains("releaseInput", first.Log);
        // Removing a workspace disposes its capture and drops it from the next snapshot.
        await host.Receive(new() { Op = "remove", RequestID = "r3", Id = id });
        Assert.Equal(["Mail"], states[^1].Workspaces!.Select(w => w.Name));
        Assert.Contains("dispose", first.Log);
        // Stop disposes every remaining capture, empties the list and clears ActiveID.
        await host.Receive(new() { Op = "stop", RequestID = "r4" });
        Assert.Empty(states[^1].Workspaces!);
        Assert.Null(states[^1].ActiveID);
        Assert.Contains("dispose", second.Log);
    }

    [Fact]
    public async Task RequestsThatFailGetAStateReplyWithTheirError()
    {
        var host = Host(simultaneous: false);
        made.Enqueue(new("Notes", 10)); made.Enqueue(new("Notes again", 10));
        await host.Receive(new() { Op = "create", RequestID = "r1", Configuration = App(1) });
        var active = states[^1].ActiveID;
        // The second create uses the same window, and its fake has the same process ID as the
        // first. It is refused, the message is in Text, and focus stays on the existing workspace.
        await host.Receive(new() { Op = "create", RequestID = "r2", Configuration = App(1) });
        Assert.Equal("This app is already connected. Switch to its existing workspace.", states[^1].Text);
        Assert.Equal(active, states[^1].ActiveID);
        await host.Receive(new() { Op = "activate", RequestID = "r3", Id = "missing" });
        Assert.Equal("App removed.", states[^1].Text);
        // This host was built without panel support, so a panel request is refused whatever its
        // size.
        await host.Receive(new() { Op = "create", RequestID = "r4", Configuration = new() { Selection = "appPanels", WindowID = 3, Size = new(2400, 1280) } });
        Assert.Equal("App Windows is only supported with iOS and Android controllers.", states[^1].Text);
        // A request with an empty RequestID gets no reply: states keeps exactly the four replies
        // to r1–r4.
        await host.Receive(new() { Op = "dialogs", RequestID = "" });
        Assert.Equal(4, states.Count);
    }

    /// <summary>Creates a three-panel group and then "Mail", and fails a panel: the group's
    /// streams stop but its entries stay.</summary>
    async Task<(FakeCapture Group, RemoteWorkspace[] Panels, string Window)> StoppedPanelGroup(WorkspaceHost host)
    {
        FakeCapture group = new("ChatGPT", 30), middle = new("ChatGPT middle"), right = new("ChatGPT right"), other = new("Mail", 20);
        group.Panels = [new FakeCapture("unused"), middle, right];
        made.Enqueue(group); made.Enqueue(other);
        // One panel request yields three workspace entries, one per panel capture.
        await host.Receive(new() { Op = "create", RequestID = "r1", Configuration = new() { Selection = "appPanels", WindowID = 3, Size = new(2400, 1280) } });
        var panels = states[^1].Workspaces!;
        Assert.Equal(3, panels.Length);
        // Focus starts on the middle panel, the entry at index 1.
        Assert.Equal(panels[1].Id, states[^1].ActiveID);
        await host.Receive(new() { Op = "create", RequestID = "r2", Configuration = App(2) });
        var window = states[^1].ActiveID!;
        // Failing one panel stops the streams of every panel in its group, shown by null
        // StreamGeneration, but keeps their entries. Focus stays on "Mail".
        middle.Fail!("The capture stopped.");
        // Gives the host's asynchronous failure handling time to publish its snapshot.
        await Task.Delay(200);
        Assert.Equal("The capture stopped.", states[^1].Text);
        Assert.All(states[^1].Workspaces!.Where(w => w.GroupID is not null), w => Assert.Null(w.StreamGeneration));
        Assert.Equal(window, states[^1].ActiveID);
        return (group, panels, window);
    }

    [Fact]
    public async Task ActivatingAStoppedPanelGroupFocusesTheActivatedPanel()
    {
        var host = Host(panels: true);
        var (group, panels, _) = await StoppedPanelGroup(host);

        // Activating any panel of the stopped group rearranges it, restarts every stream, clears
        // the error text and focuses that panel.
        await host.Receive(new() { Op = "activate", RequestID = "r3", Id = panels[2].Id });
        Assert.Null(states[^1].Text);
        Assert.Equal(panels[2].Id, states[^1].ActiveID);
        Assert.Contains("arrange", group.Log);
        Assert.All(states[^1].Workspaces!, w => Assert.NotNull(w.StreamGeneration));
        // A relayout keeps the panel that is active.
        group.OnLayoutChange!();
        await Task.Delay(200);
        Assert.Equal(panels[2].Id, states[^1].ActiveID);
    }

    [Fact]
    public async Task RemovingAWorkspaceRestartsTheStoppedGroupItFocuses()
    {
        var host = Host(panels: true);
        var (group, panels, window) = await StoppedPanelGroup(host);
        var arranged = group.Log.Count(e => e == "arrange");
        // Removing the focused "Mail" moves focus to the group's first panel and rearranges the
        // group exactly once more.
        await host.Receive(new() { Op = "remove", RequestID = "r3", Id = window });
        Assert.Equal(panels[0].Id, states[^1].ActiveID);
        Assert.Equal(arranged + 1, group.Log.Count(e => e == "arrange"));
        Assert.Equal(3, states[^1].Workspaces!.Length);
        // Every entry now has a generation that is neither null nor any generation from before the
        // failure.
        Assert.All(states[^1].Workspaces!, w => Assert.DoesNotContain(w.StreamGeneration, panels.Select(p => p.StreamGeneration).Append(null)));
    }
}

public class PresentationTests
{
    [Fact]
    public void TilesFollowOrderSelectionDetachAndLayout()
    {
        var tiles = new WorkspacePresentation();
        // Sync keeps at most four tiles, so "e" is dropped, and the first tile is selected.
        tiles.Sync(["a", "b", "c", "d", "e"]);
        Assert.Equal(["a", "b", "c", "d"], tiles.Order);
        Assert.Equal(["a"], tiles.Visible);
        tiles.Layout = WorkspaceLayout.Horizontal;
        // In the horizontal layout, selecting "c" shows it beside "a".
        tiles.Select("c");
        Assert.Equal(["a", "c"], tiles.Visible);
        tiles.Layout = WorkspaceLayout.Grid;
        Assert.Equal(["a", "b", "c", "d"], tiles.Visible);
        // Detaching the selected tile removes it from Visible and moves selection to the first
        // docked tile.
        tiles.Detach("c");
        Assert.True(tiles.IsDetached("c"));
        Assert.Equal("a", tiles.Selected);
        Assert.Equal(["a", "b", "d"], tiles.Visible);
        // Docking inserts the tile before the named one and selects it.
        tiles.Dock("c", before: "a");
        Assert.Equal(["c", "a", "b", "d"], tiles.Order);
        Assert.Equal("c", tiles.Selected);
        // Sync drops tiles that are no longer listed, including detached "c", and selection falls
        // to the first remaining tile.
        tiles.Sync(["b", "x"]);
        Assert.Equal(["b", "x"], tiles.Order);
        Assert.Equal("b", tiles.Selected);
        tiles.Detach("b"); tiles.Detach("x");
        // With every tile detached nothing is selected, and Tabs shows nothing.
        Assert.Null(tiles.Selected);
        tiles.Layout = WorkspaceLayout.Tabs;
        Assert.Empty(tiles.Visible);
    }
}

public class AppActionsTests
{
    /// <summary>
    /// Press counts each call and returns the injected press result, or else the host's isCurrent
    /// check.
    /// </summary>
    sealed class Target(string operation, Func<bool>? press = null) : IAppActionTarget
    {
        public int Presses;
        public RemoteAppAction Action { get; } = new(operation, true);
        public string Identity => operation;
        public bool Press(Func<bool> isCurrent) { Presses++; return (press ?? isCurrent)(); }
    }

    [Fact]
    public async Task ListInvokeThenStale()
    {
        // Test-controlled clock for the host; a listing made at one time is stale four units
        // later.
        double now = 100;
        var host = new AppActionsHost(() => now);
        var dictation = new Target("startDictation");
        IAppActionTarget[] Discover() => [dictation, new Target("endVoiceChat")];
        var list = await host.Handle(new() { Op = "list", Id = Guid.NewGuid().ToString() }, Discover, _ => true);
        Assert.Equal("snapshot", list!.Op);
        // Target operations "startDictation" and "endVoiceChat" are listed under the IDs
        // "dictation" and "voiceChat".
        Assert.Equal(["dictation", "voiceChat"], list.Actions!.Select(a => a.Id));
        var invoke = new AppActionsWire { Op = "invoke", Id = Guid.NewGuid().ToString(), Revision = list.Revision, ActionID = "dictation" };
        Assert.Equal("sent", (await host.Handle(invoke, Discover, _ => true))!.Status);
        Assert.Equal(1, dictation.Presses);
        // One listing allows one press.
        Assert.Equal("stale", (await host.Handle(invoke, Discover, _ => true))!.Status);
        now += 2;
        var again = await host.Handle(new() { Op = "list", Id = Guid.NewGuid().ToString() }, Discover, _ => true);
        now += 4;
        // The fresh revision is refused once the clock has moved on past its listing.
        Assert.Equal("stale", (await host.Handle(invoke with { Revision = again!.Revision }, Discover, _ => true))!.Status);
        // An unknown op gets no reply at all.
        Assert.Null(await host.Handle(new() { Op = "other", Id = Guid.NewGuid().ToString() }, Discover, _ => true));
    }

    [Fact]
    public async Task MicrophoneAndOverlapAreRefused()
    {
        var release = new ManualResetEventSlim();
        var host = new AppActionsHost();
        // The press blocks until release is set, or for up to 5 seconds.
        IAppActionTarget[] Discover() => [new Target("startVoiceChat", () => release.Wait(5000))];
        var list = await host.Handle(new() { Op = "list", Id = Guid.NewGuid().ToString() }, Discover, _ => true);
        var invoke = new AppActionsWire { Op = "invoke", Id = Guid.NewGuid().ToString(), Revision = list!.Revision, ActionID = "voiceChat" };
        // The filter refuses actions that need the microphone, and the reply says so instead of
        // pressing.
        Assert.Equal("microphoneUnavailable", (await host.Handle(invoke, Discover, a => !a.RequiresMicrophone))!.Status);
        list = await host.Handle(new() { Op = "list", Id = Guid.NewGuid().ToString() }, Discover, _ => true);
        // Not awaited, so this press is still running when the next invoke arrives.
        var pressing = host.Handle(invoke with { Revision = list!.Revision }, Discover, _ => true);
        await Task.Delay(100);
        // A second invoke while a press is running is answered "busy".
        Assert.Equal("busy", (await host.Handle(invoke, Discover, _ => true))!.Status);
        release.Set();
        Assert.Equal("sent", (await pressing)!.Status);
    }

    [Fact]
    public void MatcherNamesOneActionOrNone()
    {
        Assert.Equal(VoiceApplication.ChatGPT, AppVoiceActionMatcher.Application("ChatGPT"));
        Assert.Null(AppVoiceActionMatcher.Application("notepad"));
        // Padding, case and the hyphen in the label do not stop a match.
        Assert.Equal("startDictation", AppVoiceActionMatcher.Match(VoiceApplication.ChatGPT, [" Start-dictation "]));
        // Labels that name no single action, or more than one, give null.
        Assert.Null(AppVoiceActionMatcher.Match(VoiceApplication.ChatGPT, ["Dictate", "End voice chat"]));
        Assert.Null(AppVoiceActionMatcher.Match(VoiceApplication.Claude, ["Stop"]));
        Assert.True(AppVoiceActionMatcher.ClaudeVoiceContext(["Audio settings", "Turn off microphone"]));
        // "Stop" only means ending the voice chat when the voice context is known to be present,
        // as the check above derives from these labels.
        Assert.Equal("endVoiceChat", AppVoiceActionMatcher.Match(VoiceApplication.Claude, ["Stop"], claudeVoiceContext: true));
    }
}
