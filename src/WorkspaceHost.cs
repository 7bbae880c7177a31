/*
 * Keeps a list of workspace entries, each wrapping a capture built by the injected factory, plus
 * one active entry whose focus generation every routed message must carry. Each public method, and
 * the encoder-failure handler, first takes a single-slot semaphore, so client commands, input,
 * readiness waits, failures and disposal run one at a time. Receive applies client commands and
 * ends by sending a "state" snapshot through the send callback; Failed sends the same snapshot
 * after an encoder failure. Input callers wait on a TaskCompletionSource that is replaced at every
 * readiness change. The three panels of an "appPanels" workspace share a GroupID and are stopped,
 * restarted and removed together.
 */
namespace DrariLia.Core;

/// <summary>
/// Manages the remote app workspaces of a session: creates and removes their captures, tracks
/// which one has focus and routes input and video messages to it.
/// </summary>
public sealed class WorkspaceHost : IAsyncDisposable
{
    /// <summary>
    /// When true, several entries keep video running at once, each with its own stream generation;
    /// when false only the active entry streams, and its stream generation equals the focus
    /// generation.
    /// </summary>
    private bool simultaneous;
    private Func<SessionConfiguration, IWorkspaceCapture> create;
    private Func<WorkspaceWire, Task> send;
    private bool supportsDisplay;
    private bool supportsPanels;
    /// <summary>
    /// One workspace. Id is a fresh GUID string, VideoGeneration is non-null only while its encoder
    /// has been started, and GroupID (the first panel's Id) links the panels of one appPanels
    /// workspace.
    /// </summary>
    private sealed class Entry(string id, SessionConfiguration configuration, IWorkspaceCapture capture)
    {
        public string Id { get; } = id;
        public SessionConfiguration Configuration { get; set; } = configuration;
        public IWorkspaceCapture Capture { get; } = capture;
        public uint? VideoGeneration { get; set; }
        public string? GroupID { get; set; }
        /// <summary>
        /// The stream generation is reported only in simultaneous mode, and the encoding only when
        /// that mode is on and video is running.
        /// </summary>
        public RemoteWorkspace Summary(bool concurrent) =>
            new(
                Id,
                Capture.Name,
                Configuration,
                Capture.Size,
                Capture.ProcessID)
                {
                    StreamGeneration = concurrent ? VideoGeneration : null,
                    Encoding = concurrent && VideoGeneration.HasValue ? Capture.Encoding : null,
                    GroupID = GroupID
                };
    }

    /// <summary>
    /// Not reentrant: callbacks handed to captures call Failed or Receive and discard the task, so
    /// a callback raised while the gate is held waits for the release instead of blocking the
    /// holder.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly List<Entry> entries = [];
    /// <summary>
    /// Counts entries, with each panel counting as one. In simultaneous mode the limit is clamped,
    /// for example 0 becomes 1; otherwise the limit argument is ignored.
    /// </summary>
    private readonly int capacity;
    /// <summary>
    /// One counter feeds both focus generations and stream generations, so the two never collide.
    /// </summary>
    private uint sequence;
    /// <summary>
    /// Messages reach the active capture only when their StreamGeneration equals this value.
    /// </summary>
    private uint focusGeneration;
    private Entry? active;
    /// <summary>
    /// The last accepted request id; it is echoed in every state message and must match in a
    /// "ready" wire.
    /// </summary>
    private string? requestID;
    /// <summary>
    /// Set only by a matching "ready" wire and cleared by every Release.
    /// </summary>
    private bool inputReady;
    private bool ended;
    /// <summary>
    /// Completed and replaced at each readiness change; asynchronous continuations keep waiters
    /// from resuming inline while the gate is held.
    /// </summary>
    private TaskCompletionSource readinessChanged = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public WorkspaceHost(bool simultaneous, int limit, Func<SessionConfiguration, IWorkspaceCapture> create,
        Func<WorkspaceWire, Task> send, bool supportsDisplay = false, bool supportsPanels = false)
    {
        this.simultaneous = simultaneous;
        this.create = create;
        this.send = send;
        this.supportsDisplay = supportsDisplay;
        this.supportsPanels = supportsPanels;
        capacity = this.simultaneous ? Math.Clamp(limit, 1, RemoteWorkspaces.ExpandedLimit) : RemoteWorkspaces.Limit;
    }

    /// <summary>
    /// Invoked whenever focus is released, while the workspace gate is held.
    /// </summary>
    public Action? OnFocusChanged { get; set; }

    /// <summary>Whether the active workspace is ready for input and has produced video.</summary>
    public async Task<bool> HasActiveVideo()
    {
        await gate.WaitAsync();
        try
        {
            // Video counts only if the encoder was started, the capture reports output and a
            // "ready" wire was accepted for the current focus.
            return !ended && inputReady && active?.VideoGeneration is not null
                && active.Capture.HasProducedVideo;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Skips 0 on wraparound, so after uint.MaxValue the next generation is 1 and a generation is
    /// never 0.
    /// </summary>
    private uint NextGeneration()
    {
        sequence++;
        if (sequence == 0)
            sequence++;
        return sequence;
    }

    private WorkspaceWire State(string? text = null) => new()
    {
        Op = "state",
        RequestID = requestID,
        Workspaces = entries.Select(e => e.Summary(simultaneous)).ToArray(),
        ActiveID = active?.Id,
        Generation = active is null ? null : focusGeneration,
        Encoding = active?.Capture.Encoding,
        Text = text
    };

    private void SignalReadiness()
    {
        // The new source is installed before the old one completes, so a woken waiter that loops
        // back picks up the fresh task.
        var previous = readinessChanged;
        readinessChanged = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        previous.TrySetResult();
    }

    /// <summary>
    /// Drops focus and readiness and wakes every waiter in WithReadyCapture so it re-checks; all
    /// callers already hold the gate.
    /// </summary>
    private void Release()
    {
        active?.Capture.ReleaseFocus();
        inputReady = false;
        SignalReadiness();
        OnFocusChanged?.Invoke();
    }

    /// <summary>Waits until the active workspace is ready for input, then runs the action while holding
    /// the workspace gate. Returns null on timeout or when the message does not target the active stream.</summary>
    public async Task<T?> WithReadyCapture<T>(DeskMessage message, Func<IWorkspaceCapture, Task<T>> action, TimeSpan timeout,
        CancellationToken cancel = default) where T : class
    {
        // Uses the monotonic millisecond tick count; a 2 second timeout gives a deadline 2000 ms
        // from now, shared across loop turns.
        var deadline = Environment.TickCount64 + (long)timeout.TotalMilliseconds;
        while (true)
        {
            await gate.WaitAsync(cancel);
            Task changed;
            long remaining;
            try
            {
                if (ended || active is null || active.VideoGeneration is null
                    || message.WorkspaceID != active.Id
                    || message.StreamGeneration != focusGeneration)
                    return null;
                // The action runs with the gate still held, so no focus change can interleave with
                // it.
                if (inputReady)
                    return await action(active.Capture);
                // The task is read under the gate so a readiness change between releasing the gate
                // and waiting is not missed.
                changed = readinessChanged.Task;
            }
            finally
            {
                gate.Release();
            }
            remaining = deadline - Environment.TickCount64;
            if (remaining <= 0)
                return null;
            try
            {
                // Wakes on any readiness change, including a Release, then loops to re-check the
                // message against the new focus; cancellation throws out of the method.
                await changed.WaitAsync(TimeSpan.FromMilliseconds(remaining), cancel);
            }
            catch (TimeoutException)
            {
                return null;
            }
        }
    }

    /// <summary>Runs an encoder-lifecycle operation for the current active app while preventing an
    /// overlapping focus change or relayout from releasing the encoder being started.</summary>
    public async Task<T?> WithActiveCapture<T>(DeskMessage message, Func<IWorkspaceCapture, Task<T>> action) where T : class
    {
        await gate.WaitAsync();
        try
        {
            // Unlike WithReadyCapture this does not wait: it returns null at once unless input is
            // already ready.
            if (ended || !inputReady || active?.VideoGeneration is null
                || message.WorkspaceID != active.Id || message.StreamGeneration != focusGeneration)
                return null;
            return await action(active.Capture);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Order matters: focus is released first, and in single-stream mode the previous encoder is
    /// stopped before switching, so refocusing the same entry restarts its video under a new
    /// generation.
    /// </summary>
    private async Task Focus(Entry? next)
    {
        Release();
        if (!simultaneous)
        {
            var previous = active;
            if (previous is not null)
            {
                await previous.Capture.StopVideo();
                previous.VideoGeneration = null;
            }
        }
        active = next;
        // Bumped even when next is null, which invalidates every message stamped with the old
        // focus.
        focusGeneration = NextGeneration();
        if (next is not null && next.VideoGeneration is null)
            Start(next, simultaneous ? NextGeneration() : focusGeneration);
    }

    private void Start(Entry entry, uint generation)
    {
        // Set before StartVideo so the failure callback, which captures this generation, finds the
        // entry in Failed; a failure from an older generation no longer matches and is ignored.
        entry.VideoGeneration = generation;
        try
        {
            entry.Capture.StartVideo(generation, text => _ = Failed(entry.Id, generation, text));
        }
        catch
        {
            entry.VideoGeneration = null;
            throw;
        }
    }

    public async Task Receive(WorkspaceWire wire, CancellationToken cancel = default)
    {
        await gate.WaitAsync(cancel);
        try
        {
            if (ended)
                return;
            // Relayout is accepted only for grouped entries and takes the current request id, so
            // it passes the request-id check below.
            if (wire.Op == "relayout")
            {
                if (!entries.Any(e => e.Id == wire.Id && e.GroupID is not null))
                    return;
                wire = wire with { RequestID = requestID };
            }
            if (wire.Op == "ready")
            {
                // Readiness counts only for the current request, active workspace and focus
                // generation with video started; stale "ready" wires are dropped without a state
                // reply.
                if (wire.RequestID == requestID && wire.Id == active?.Id && wire.Generation == focusGeneration
                    && active?.VideoGeneration is not null)
                {
                    inputReady = true;
                    SignalReadiness();
                }
                return;
            }
            // Every other op needs a request id of 1 to 80 characters; anything else is dropped
            // silently.
            if (string.IsNullOrEmpty(wire.RequestID) || wire.RequestID.Length > 80)
                return;
            // Stored before the op runs, so even a failed op's state reply echoes it.
            requestID = wire.RequestID;
            var previousActive = active;
            string? focusText = null;
            try
            {
                switch (wire.Op)
                {
                    case "create":
                    {
                        var config = wire.Configuration ?? throw new ArgumentException("Select remote content.");
                        config.Validate();
                        if (config.Selection == "display" && !supportsDisplay)
                            throw new InvalidOperationException("The other device does not support the entire desktop. Update DrariLia.");
                        if (config.Selection == "appPanels" && (!supportsPanels || !simultaneous))
                            throw new InvalidOperationException("App Windows is only supported with iOS and Android controllers.");
                        // Example: with capacity 4 and 2 entries, an appPanels workspace needs 5
                        // slots and is rejected.
                        if (entries.Count + (config.Selection == "appPanels" ? 3 : 1) > capacity)
                            throw new InvalidOperationException($"The video stream limit of {capacity} has been reached. Remove a workspace first.");
                        IWorkspaceCapture? capture = create(config);
                        var added = new Entry(Guid.NewGuid().ToString(), config, capture);
                        try
                        {
                            // Release the previous workspace before Prepare.
                            if (capture.ProcessID is int pid && entries.Any(e => e.Capture.ProcessID == pid))
                                throw new InvalidOperationException("This app is already connected. Switch to its existing workspace.");
                            Release();
                            await capture.Prepare(cancel);
                            // Every existing capture is reconciled after the new one is prepared.
                            foreach (var old in entries)
                                await old.Capture.Reconcile(cancel);
                            if (config.Selection == "appPanels")
                            {
                                var panels = capture.PanelCaptures();
                                if (panels.Length != 3)
                                    throw new InvalidOperationException("ChatGPT's three columns have not finished arranging.");
                                // The first panel reuses the added entry, so its Id becomes the
                                // GroupID of all three.
                                var children = panels.Select((child, i) => i == 0
                                    ? added
                                    : new Entry(Guid.NewGuid().ToString(), config, child)).ToArray();
                                foreach (var child in children)
                                {
                                    child.GroupID = added.Id;
                                    entries.Add(child);
                                }
                                // A layout change queues a relayout through Receive, which waits
                                // for the gate.
                                capture.OnLayoutChange = () => _ = Receive(
                                    new WorkspaceWire { Op = "relayout", RequestID = requestID, Id = added.Id });
                                // Start every panel encoder before focusing the middle panel.
                                foreach (var child in children)
                                    Start(child, NextGeneration());
                                // Index 1 is the middle panel.
                                await Focus(children[1]);
                            }
                            else
                            {
                                entries.Add(added);
                                await Focus(added);
                            }
                        }
                        catch
                        {
                            // Clean up the whole group, or the failed workspace alone if it was never added.
                            var failed = entries.Where(e => e == added || e.GroupID == added.Id).ToArray();
                            // An entry that never joined the list, for example when Prepare
                            // throws, is still cleaned up on its own.
                            if (failed.Length == 0)
                                failed = [added];
                            foreach (var group in failed)
                                entries.Remove(group);
                            await Cleanup(failed);
                            // The outer catch turns this into a refocus and a state reply carrying
                            // the message.
                            throw;
                        }
                        break;
                    }
                    case "activate":
                    {
                        var entry = entries.FirstOrDefault(e => e.Id == wire.Id) ?? throw new InvalidOperationException("App removed.");
                        // A panel whose group was stopped restarts the whole group rather than
                        // focusing one stopped panel.
                        if (entry.GroupID is not null && entry.VideoGeneration is null)
                            await RestartPanels(entry, cancel, keepActive: false);
                        else
                            await Focus(entry);
                        break;
                    }
                    case "remove":
                    {
                        var removed = entries.FirstOrDefault(e => e.Id == wire.Id) ?? throw new InvalidOperationException("App removed.");
                        Release();
                        // Removing any panel removes its whole group.
                        var closed = removed.GroupID is null ? [removed] : entries.Where(e => e.GroupID == removed.GroupID).ToArray();
                        foreach (var c in closed) entries.Remove(c);
                        if (active is not null && closed.Contains(active)) active = null;
                        await Cleanup(closed);
                        foreach (var entry in entries)
                            await entry.Capture.Reconcile(cancel);
                        if (active is not null && closed.Contains(active))
                            active = null;
                        // With no entries left, Focus(null) clears the active workspace and still
                        // bumps the focus generation. A panel of a stopped group restarts its
                        // whole group, as in "activate".
                        var next = active ?? entries.FirstOrDefault();
                        if (next?.GroupID is not null && next.VideoGeneration is null)
                            await RestartPanels(next, cancel, keepActive: false);
                        else
                            await Focus(next);
                        break;
                    }
                    case "stop":
                        // Removes and cleans up every entry and leaves no active workspace.
                        await StopAll();
                        break;
                    case "dialogs":
                        if (active is null)
                            throw new InvalidOperationException("Choose an app first.");
                        if (active.GroupID is not null)
                        {
                            active.Capture.ShowDialogs();
                            await RestartPanels(active, cancel, arrange: false);
                        }
                        else
                        {
                            // For a single workspace, refocusing restarts its focus generation
                            // and, in single-stream mode, its video.
                            await Focus(active);
                        }
                        break;
                    case "relayout":
                    {
                        if (entries.FirstOrDefault(e => e.Id == wire.Id) is { } entry)
                            await RestartPanels(active?.GroupID == entry.GroupID ? active! : entry, cancel);
                        break;
                    }
                }
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested) { throw; }
            catch (Exception e)
            {
                focusText = e.Message;
                // Falls back to the previous active entry if it still exists, else the first entry
                // with running video, else null.
                var refocus = previousActive is not null && entries.Contains(previousActive) ? previousActive : entries.FirstOrDefault(e => e.VideoGeneration is not null);
                // If focusing fails, clear the active workspace and its input.
                try { await Focus(refocus); } catch { active = null; inputReady = false; }
            }
            // Every accepted non-ready op ends with a state reply, on success or failure.
            await send(State(focusText));
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>Stops and restarts every panel in the entry's group, then focuses the previously
    /// active panel or, when activating, the given one.</summary>
    private async Task RestartPanels(Entry entry, CancellationToken cancel, bool arrange = true, bool keepActive = true)
    {
        if (entry.GroupID is null)
            return;
        // List order is insertion order, so group[0] is the panel whose capture came from the
        // factory and owns ArrangePanels.
        var group = entries.Where(e => e.GroupID == entry.GroupID).ToArray();
        var previous = active;
        Release();
        foreach (var panel in group)
        {
            // The generation is cleared before stopping so late failure callbacks from the old
            // encoders are ignored.
            panel.VideoGeneration = null;
            await panel.Capture.StopVideo();
        }
        try
        {
            if (arrange)
                await group[0].Capture.ArrangePanels(cancel);
            foreach (var panel in group)
                Start(panel, NextGeneration());
            // After a rearrangement the previously active panel keeps focus, unless the given
            // entry is being activated. Otherwise the given entry is focused.
            await Focus(arrange && keepActive && previous is not null && entries.Contains(previous) ? previous : entry);
        }
        catch
        {
            // On failure the whole group is left stopped and unfocused, and the exception
            // propagates to the caller's handler.
            foreach (var panel in group)
            {
                panel.VideoGeneration = null;
                await panel.Capture.StopVideo();
            }
            if (active?.GroupID == entry.GroupID)
                active = null;
            throw;
        }
    }

    public async Task Handle(DeskMessage message)
    {
        await gate.WaitAsync();
        try
        {
            // Only message types in the scoped set are routed; the rest are dropped.
            if (ended || !RemoteWorkspaces.Scoped.Contains(message.Type))
                return;
            // In simultaneous mode a keyframe reaches any running entry whose stream generation it
            // names, not only the active one.
            if (simultaneous && message.Type == "keyframe")
            {
                var target = entries.FirstOrDefault(e => e.Id == message.WorkspaceID
                    && e.VideoGeneration is not null && e.VideoGeneration == message.StreamGeneration);
                if (target is not null)
                {
                    target.Capture.Handle(message);
                    return;
                }
            }
            if (active is null || message.WorkspaceID != active.Id || message.StreamGeneration != focusGeneration)
                return;
            // Before readiness only releaseInput and keyframe messages get through to the active
            // capture.
            if (inputReady || message.Type is "releaseInput" or "keyframe")
                active.Capture.Handle(message);
        }
        finally
        {
            gate.Release();
        }
    }

    private async Task Failed(string id, uint generation, string text)
    {
        var replying = false;
        await gate.WaitAsync();
        try
        {
            // Matching on the generation drops failures from encoders that have since been
            // restarted or removed.
            var failed = entries.FirstOrDefault(e => e.Id == id && e.VideoGeneration == generation);
            if (ended || failed is null)
                return;
            var group = failed.GroupID is null ? [failed] : entries.Where(e => e.GroupID == failed.GroupID).ToArray();
            // If any panel of the group never produced video, the group is removed entirely;
            // otherwise its entries stay listed with video stopped.
            if (failed.GroupID is not null && group.Any(c => !c.Capture.HasProducedVideo))
            {
                Release();
                if (active is not null && group.Contains(active))
                    active = null;
                foreach (var child in group)
                    entries.Remove(child);
                await Cleanup(group);
                foreach (var entry in entries)
                    await entry.Capture.Reconcile(CancellationToken.None);
                // active stays set only if it was outside the failed group; otherwise the first
                // entry with running video gets focus.
                await Focus(active ?? entries.FirstOrDefault(e => e.VideoGeneration is not null));
            }
            else
            {
                // The group stays listed with null generations, so a later "activate" restarts it.
                foreach (var child in group)
                {
                    await child.Capture.StopVideo();
                    child.VideoGeneration = null;
                }
                if (active is not null && group.Contains(active))
                    await Focus(entries.FirstOrDefault(e => e.VideoGeneration is not null));
            }
            // Marks that the reply is under way, so the catch does not send a second one.
            replying = true;
            await send(State(text));
        }
        // A failed cleanup, stop or refocus still gets the state reply, so the client does not keep
        // a stale view of the workspaces.
        catch { if (!replying) try { await send(State(text)); } catch { } }
        finally
        {
            gate.Release();
        }
    }

    private async Task StopAll()
    {
        Release();
        active = null;
        // The list is copied and cleared before cleanup, so a cleanup failure still leaves no
        // entries.
        var closed = entries.ToArray();
        entries.Clear();
        await Cleanup(closed);
    }

    /// <summary>Stops capture, restores every window, closes displays and disposes the captures,
    /// collecting failures and rethrowing them together.</summary>
    private static async Task Cleanup(Entry[] group)
    {
        // Each phase runs across the whole group before the next, and a failure in one capture
        // does not skip the rest.
        var failures = new List<Exception>();
        foreach (var child in group)
        {
            child.VideoGeneration = null;
            try { await child.Capture.StopVideo(); }
            catch (Exception e) { failures.Add(e); }
        }
        foreach (var child in group)
        {
            try { child.Capture.RestoreWindows(); }
            catch (Exception e) { failures.Add(e); }
        }
        foreach (var child in group)
        {
            try { child.Capture.CloseDisplay(); }
            catch (Exception e) { failures.Add(e); }
        }
        foreach (var child in group)
        {
            try { child.Capture.Dispose(); }
            catch (Exception e) { failures.Add(e); }
        }
        if (failures.Count != 0)
            throw new AggregateException("An error occurred while restoring the remote app.", failures);
    }

    /// <summary>
    /// The first call sets ended before StopAll, so later or queued calls return early even if
    /// cleanup throws; that exception propagates out of DisposeAsync.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await gate.WaitAsync();
        try
        {
            if (!ended)
            {
                ended = true;
                await StopAll();
            }
        }
        finally
        {
            gate.Release();
        }
    }
}
