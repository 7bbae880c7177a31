/*
 * Keeps one text note on disk and syncs it with a single connected peer using a chunked message
 * exchange. SharedNoteStore owns the persisted document under a lock. It writes each accepted
 * revision to a temporary file, moves that file over the target and then raises Changed.
 * SharedNoteSession subscribes to that event and pushes connection changes, incoming messages,
 * timer checks and delayed sends into one queue, which a single background task runs in order.
 * Each transfer goes out as begin, chunks and end, and the receiver replies with ack or error.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;

namespace DrariLia.Core;

/// <summary>Locally protected live note replica. Every mutation is durably published before its UI mutation is sent.</summary>
public sealed class SharedNoteStore
{
    /// <summary>
    /// File holding the serialized Saved record; temporary files are created next to it.
    /// </summary>
    private readonly string path;
    /// <summary>
    /// Guards author, document and error; Reload, Save and Accept run one at a time, and Changed
    /// handlers run while the lock is held.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Stamped on local revisions; starts as a fresh GUID and is replaced by the saved author on
    /// Reload, so identity persists once written.
    /// </summary>
    private string author = Guid.NewGuid().ToString();
    private SharedNoteDocument document = SharedNoteDocument.Empty;
    /// <summary>
    /// Set by a failed Reload; Save and Accept then refuse writes until a later Reload succeeds.
    /// </summary>
    private string? error;

    public SharedNoteDocument Document { get { lock (gate) return document; } }
    public string? Error { get { lock (gate) return error; } }
    public event Action<SharedNoteDocument>? Changed;

    /// <summary>
    /// Loading happens at once; a read failure leaves the Empty document and sets Error instead of
    /// throwing.
    /// </summary>
    public SharedNoteStore(string path) { this.path = path; Reload(); }

    public void Reload()
    {
        lock (gate)
        {
            try
            {
                // With no file yet, the current document is written, which creates the file with a
                // fresh author.
                if (File.Exists(path))
                {
                    // 2097152 bytes is 2 MiB, checked before the file is read into memory.
                    if (new FileInfo(path).Length > 2097152L) throw new IOException("Invalid saved note.");
                    var saved = JsonSerializer.Deserialize<Saved>(File.ReadAllBytes(path), DeskProtocol.Json);
                    // A saved note counts as corrupt unless the document is valid and the author
                    // parses as a GUID; in-memory state is then left untouched.
                    if (saved?.Document?.Valid != true || !Guid.TryParse(saved.Author, out _))
                        throw new IOException("Invalid saved note.");
                    // Lower-casing matches the form the session's begin check requires of wire
                    // authors.
                    author = saved.Author.ToLowerInvariant();
                    document = saved.Document;
                }
                else Persist(document);
                error = null;
                Changed?.Invoke(document);
            }
            catch (Exception exception) { error = "Could not read the saved note: " + exception.Message; }
        }
    }

    public void Save(string text, long? now = null)
    {
        lock (gate)
        {
            if (error is not null) throw new IOException(error);
            if (SharedNoteDocument.Utf8.GetByteCount(text) > SharedNoteDocument.MaximumBytes) throw new IOException(
                "128 KB limit reached. Original text kept.");
            // Identical text is a no-op: no clock bump, no write, no event.
            if (text == document.Text) return;
            // The clock is a strict total order.  At the last legal safe integer, preserving
            // another revision would either wrap (JSON would corrupt it) or tie the previous one.
            if (document.Clock >= SharedNoteDocument.MaximumClock) throw new IOException("Invalid note revision.");
            // Callers may pass a fixed timestamp instead of the wall clock.
            var timestamp = now ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // The clock keeps rising even if wall time goes back: previous clock 5000 and now 4000
            // give clock 5001 with SavedAt 4000.
            var revision = new SharedNoteDocument(text, Math.Max(timestamp, document.Clock + 1), author, timestamp);
            if (!revision.Valid) throw new IOException("Invalid note revision.");
            // Written before assignment, so if Persist throws, memory keeps the old revision and
            // no event fires.
            Persist(revision);
            document = revision;
            Changed?.Invoke(document);
        }
    }

    public void Accept(SharedNoteDocument incoming)
    {
        lock (gate)
        {
            if (error is not null) throw new IOException(error);
            if (!incoming.Valid) throw new IOException("Invalid note data.");
            // Stale or equal revisions are ignored without error; IsNewer decides the order.
            if (!incoming.IsNewer(document)) return;
            Persist(incoming); document = incoming; Changed?.Invoke(document);
        }
    }

    /// <summary>
    /// On-disk shape, storing the author alongside the document.
    /// </summary>
    private sealed record Saved(string Author, SharedNoteDocument Document);
    private void Persist(SharedNoteDocument value)
    {
        // GetFullPath ensures a relative path still yields a parent directory to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // A unique name in the same directory as the target, so the move stays within one
        // directory.
        var temporary = path + ".tmp-" + Guid.NewGuid();
        // The finally block removes the temporary file if any step failed; after a successful move
        // it no longer exists.
        try
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(new Saved(author, value), DeskProtocol.Json);
            // CreateNew fails instead of overwriting, and Flush(true) pushes the bytes to disk
            // before the move.
            using (var file = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                file.Write(bytes);
                file.Flush(true);
            }
            // The target is replaced by a fully written file rather than being rewritten in place.
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}

/// <summary>
/// Immutable view for the UI; the session derives each new one with a with-expression.
/// </summary>
public sealed record SharedNoteSnapshot(SharedNoteDocument Document, SharedNoteState State = SharedNoteState.Disconnected, bool Available = false, bool Ready = false, string PeerName = "Remote computer", string? Error = null, string? Notice = null)
{
    /// <summary>
    /// Editing needs a supported peer and at least one completed incoming transfer, since only the
    /// end handler sets Ready.
    /// </summary>
    public bool CanEdit => Available && Ready;
    public string Status => State switch
    {
        SharedNoteState.Disconnected => "Connect a computer",
        SharedNoteState.Unsupported => "Update the other device",
        SharedNoteState.Local => "Saved locally",
        SharedNoteState.Syncing => "Syncing…",
        SharedNoteState.Synced => "Synced",
        _ => "Sync failed"
    };
}

/// <summary>One session per connection; scheduled sends for a stale connection are generation-fenced.</summary>
public sealed class SharedNoteSession : IDisposable
{
    private readonly SharedNoteStore store;
    /// <summary>
    /// Every session state change runs as an action on one consumer; an exception in an action
    /// becomes a Fail.
    /// </summary>
    private readonly BlockingCollection<Action> work = new();
    /// <summary>
    /// Fires every 3 seconds to check for an unconfirmed sync.
    /// </summary>
    private readonly Timer timer;
    private Action<SharedNoteWire>? transport;
    /// <summary>
    /// active means sync was opened on this connection, locally or by the peer; applying is true
    /// while store.Accept runs on the worker.
    /// </summary>
    private bool active, applying;
    /// <summary>
    /// Id of the consumer thread, used to recognise re-entrant change events.
    /// </summary>
    private int workerThread;
    /// <summary>
    /// Revision the peer last confirmed; the state is Synced only while this equals the store's
    /// current revision.
    /// </summary>
    private string? acknowledged;
    /// <summary>
    /// Time of the last send or receive activity, read by the timeout check.
    /// </summary>
    private DateTime touched;
    /// <summary>
    /// Header and bytes collected so far for the transfer in progress.
    /// </summary>
    private SharedNoteWire? incoming;
    private MemoryStream? bytes;
    /// <summary>
    /// Incremented by Reset; delayed sends capture it and are dropped if the connection has
    /// changed.
    /// </summary>
    private long generation;
    private int disposed;
    /// <summary>
    /// Cancels a pending delayed send when another change or a reset arrives.
    /// </summary>
    private CancellationTokenSource? outgoing;
    private SharedNoteSnapshot snapshot;

    public SharedNoteSnapshot Snapshot
    {
        get
        {
            // If the store already holds a newer document than the published one, it is returned,
            // and editable sessions show Syncing until the queued DocumentChanged runs.
            var published = Volatile.Read(ref snapshot);
            var current = store.Document;
            return ReferenceEquals(published.Document, current)
                ? published
                : published with { Document = current, State = published.Available && published.Ready ? SharedNoteState.Syncing : published.State };
        }
    }

    public event Action<SharedNoteSnapshot>? Changed;

    public SharedNoteSession(SharedNoteStore store)
    {
        this.store = store;
        snapshot = new(store.Document);
        store.Changed += DocumentChanged;
        // The loop runs until Dispose calls CompleteAdding.
        _ = Task.Run(() => {
            workerThread = Environment.CurrentManagedThreadId;
            foreach (var action in work.GetConsumingEnumerable())
                try { action(); } catch (Exception exception) { Fail(exception.Message); }
        });
        // The callback only enqueues, so the check runs on the worker alongside all other state
        // changes.
        timer = new(_ => Enqueue(() => {
            // Fails when more than 15 seconds pass in Syncing without any send or receive
            // activity.
            if (active && snapshot.State == SharedNoteState.Syncing && DateTime.UtcNow - touched > TimeSpan.FromSeconds(15))
            {
                ResetIncoming();
                Fail("The other device did not confirm the note. Retry to sync.");
            }
        }), null, 3000, 3000);
    }

    private void Enqueue(Action action)
    {
        // After Dispose, work is dropped; the catch covers an Add that races with CompleteAdding.
        if (Volatile.Read(ref disposed) != 0) return;
        try { work.Add(action); }
        catch (InvalidOperationException) { }
    }

    public void Connect(string peerName, bool supported, Action<SharedNoteWire>? send) => Enqueue(() =>
    {
        // Reset comes first so the previous connection is fenced off; an unsupported peer gets no
        // transport, so Emit sends nothing.
        Reset(); transport = supported ? send : null;
        Publish(snapshot with { PeerName = peerName, Available = supported, State = supported ? SharedNoteState.Local : SharedNoteState.Unsupported, Error = store.Error });
    });
    public void Disconnect() => Enqueue(Reset);
    /// <summary>
    /// Starts sync only once per connection, unlike Retry.
    /// </summary>
    public void Open() => Enqueue(() => { if (snapshot.Available && !active) RetryCore(); });
    public void Retry() => Enqueue(RetryCore);

    private void RetryCore()
    {
        if (!snapshot.Available) return;
        // A failed store is reloaded before retrying.
        if (store.Error is not null) store.Reload();
        if (store.Error is { } failure) { Fail(failure); return; }
        active = true; acknowledged = null; touched = DateTime.UtcNow;
        Publish(snapshot with { State = SharedNoteState.Syncing, Error = null });
        // Announces open, then sends the full local note.
        Emit(new() { Op = "open" }); Transmit();
    }

    public bool Edit(string text)
    {
        // Runs on the caller's thread; the store then raises Changed, which queues a delayed send
        // through DocumentChanged.
        if (!Snapshot.CanEdit || store.Error is not null) return false;
        try { store.Save(text); Enqueue(() => Publish(snapshot with { Error = null })); return true; }
        catch (Exception exception) { Enqueue(() => Publish(snapshot with { Error = exception.Message })); return false; }
    }
    public void ReportInputError() => Enqueue(() =>
        Publish(snapshot with { Error = "128 KB limit reached. Original text kept." }));

    private void DocumentChanged(SharedNoteDocument value)
    {
        // Re-entrant call from ReceiveCore's Accept: publishes at once and skips ScheduleSend, so
        // the received revision is not echoed back.
        if (applying && Environment.CurrentManagedThreadId == workerThread) { Publish(snapshot with { Document = value }); return; }
        Enqueue(() =>
        {
            // A local change clears any earlier acknowledgement.
            acknowledged = null;
            Publish(snapshot with { Document = value, State = active && snapshot.Available ? SharedNoteState.Syncing : snapshot.State });
            if (active && snapshot.Available) ScheduleSend();
        });
    }

    private void ScheduleSend()
    {
        touched = DateTime.UtcNow;
        // Each change cancels the pending send, so only the last change within 180 ms is
        // transmitted.
        outgoing?.Cancel(); outgoing?.Dispose();
        var source = outgoing = new();
        var token = source.Token; var expected = generation;
        _ = Task.Run(async () => {
            // Dropped if Reset bumped the generation or the send was superseded in the meantime.
            try { await Task.Delay(180, token); Enqueue(() => { if (expected == generation && !token.IsCancellationRequested) Transmit(); }); }
            catch (OperationCanceledException) { }
        });
    }

    public void Receive(SharedNoteWire wire) => Enqueue(() => ReceiveCore(wire));
    private void ReceiveCore(SharedNoteWire wire)
    {
        // Messages are ignored while no supported peer is connected.
        if (!snapshot.Available) return;
        touched = DateTime.UtcNow;
        switch (wire.Op)
        {
            // The peer opened sync, so this side becomes active and replies with its own copy.
            case "open": active = true; Publish(snapshot with { State = SharedNoteState.Syncing, Error = null }); Transmit(); break;
            case "begin":
                // Accepts only D-format GUIDs, a clock and SavedAt within 0..MaximumClock, a
                // lower-case author, a size within the limit and a 64-character lower-case hex
                // hash; a valid begin discards any unfinished transfer.
                if (active && Guid.TryParseExact(wire.Id, "D", out _) && wire.Clock is >= 0 and <= SharedNoteDocument.MaximumClock &&
                    wire.SavedAt is >= 0 and <= SharedNoteDocument.MaximumClock && Guid.TryParseExact(wire.Author, "D", out _) &&
                    wire.Author == wire.Author?.ToLowerInvariant() && wire.Size is >= 0 and <= SharedNoteDocument.MaximumBytes &&
                    wire.Hash?.Length == 64 && wire.Hash.All(c => "0123456789abcdef".Contains(c))) { ResetIncoming(); incoming = wire; bytes = new(); }
                else Reject();
                break;
            case "chunk":
                // A chunk must match the transfer id, start at the byte count so far and have at
                // most 24576 Base64 characters (at most 18432 bytes); decoded, it must be 1 to
                // 16384 bytes and stay within the declared size.
                if (incoming is not null && incoming.Id == wire.Id && bytes is not null && wire.Offset == bytes.Length && wire.Data is
                    { Length: <= 24576 })
                {
                    byte[] chunk;
                    try { chunk = Convert.FromBase64String(wire.Data); }
                    catch (FormatException) { Reject(); break; }
                    if (chunk.Length is < 1 or > 16384 || chunk.Length + bytes.Length > incoming.Size) Reject();
                    else bytes.Write(chunk);
                }
                else Reject();
                break;
            case "end":
                // End requires exactly the declared number of bytes.
                if (incoming is not null && incoming.Id == wire.Id && bytes is not null && bytes.Length == incoming.Size)
                {
                    // Transfer state is cleared before checking, so a failure leaves nothing
                    // partial behind.
                    var complete = incoming; var receivedBytes = bytes.ToArray(); ResetIncoming();
                    if (SharedNoteDocument.Digest(receivedBytes) != complete.Hash) { Reject(); break; }
                    string text;
                    try { text = SharedNoteDocument.Utf8.GetString(receivedBytes); }
                    catch (DecoderFallbackException) { Reject(); break; }
                    var received = new SharedNoteDocument(text, complete.Clock!.Value, complete.Author!, complete.SavedAt!.Value);
                    // If the save fails, the failure is shown locally and the peer is told.
                    try
                    {
                        // Computed before Accept, because afterwards the store may already hold
                        // the received revision.
                        var wasUpdated = received.IsNewer(store.Document);
                        applying = true; try { store.Accept(received); } finally { applying = false; }
                        // Set only if the received revision became current; when the local copy is
                        // newer, acknowledged is left as it was.
                        if (store.Document.Revision == received.Revision) acknowledged = received.Revision;
                        Publish(snapshot with { Document = store.Document, Ready = true, Error = null,
                            Notice = wasUpdated ? "Updated from " + snapshot.PeerName : snapshot.Notice });
                        // The ack carries this side's current revision, which may differ from the
                        // one received.
                        Emit(new() { Op = "ack", Revision = store.Document.Revision });
                        // When the local copy wins, it is sent back so the peer converges.
                        if (store.Document.IsNewer(received)) Transmit();
                        RefreshState();
                    }
                    catch (Exception exception) { Fail(exception.Message); Emit(new() { Op = "error", Error = "The note could not be saved on the other device." }); }
                }
                else Reject();
                break;
            case "ack":
                // Acks for any revision other than the current one are ignored.
                if (active && wire.Revision == store.Document.Revision) { acknowledged = wire.Revision; RefreshState(); }
                break;
            case "error":
                // The peer's message, or a default when missing, is cut to 256 characters.
                Fail((wire.Error ?? "The other device could not save the note.")[..Math.Min(256, (wire.Error ?? "The other device could not save the note.").Length)]); break;
        }
    }

    private void Transmit()
    {
        if (!active || !snapshot.Available) return;
        if (store.Error is { } failure) { Fail(failure); return; }
        // Every send carries the full text, not a difference.
        var current = store.Document; var data = SharedNoteDocument.Utf8.GetBytes(current.Text);
        // A fresh id per transfer lets the receiver reject chunks from a superseded one.
        var id = Guid.NewGuid().ToString(); touched = DateTime.UtcNow;
        Publish(snapshot with { Document = current, State = SharedNoteState.Syncing });
        Emit(new() { Op = "begin", Id = id, Clock = current.Clock, Author = current.Author, SavedAt = current.SavedAt, Size = data.Length, Hash = current.Hash });
        // A 40000-byte note is sent as chunks at offsets 0, 16384 and 32768 of 16384, 16384 and
        // 7232 bytes; an empty note sends only begin and end.
        for (var offset = 0; offset < data.Length; offset += 16384)
            Emit(new() { Op = "chunk", Id = id, Offset = offset, Data = Convert.ToBase64String(data, offset, Math.Min(16384, data.Length - offset)) });
        Emit(new() { Op = "end", Id = id });
    }
    private void Emit(SharedNoteWire wire) => transport?.Invoke(wire);
    private void RefreshState() => Publish(snapshot with {
        State = snapshot.Ready && acknowledged == store.Document.Revision ? SharedNoteState.Synced : SharedNoteState.Local });
    private void Publish(SharedNoteSnapshot value) { Volatile.Write(ref snapshot, value); Changed?.Invoke(value); }
    private void Fail(string error) => Publish(snapshot with { State = SharedNoteState.Failed, Error = error });
    /// <summary>
    /// Drops the transfer, fails locally and sends the same message to the peer.
    /// </summary>
    private void Reject() { ResetIncoming(); Fail("Invalid or incomplete note received. Original text kept."); Emit(new() { Op = "error", Error = "Invalid or incomplete note received. Original text kept." }); }
    private void ResetIncoming() { incoming = null; bytes?.Dispose(); bytes = null; }
    private void Reset()
    {
        // Fences off delayed sends, drops transport and transfer state, then publishes a default
        // snapshot: Disconnected, unavailable and not ready.
        generation++; outgoing?.Cancel(); ResetIncoming(); active = false; transport = null; acknowledged = null;
        Publish(new(store.Document));
    }
    public void Dispose()
    {
        // Runs only once; CompleteAdding lets the worker finish already queued actions and then
        // exit.
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        store.Changed -= DocumentChanged; timer.Dispose(); outgoing?.Cancel(); work.CompleteAdding();
    }
}
