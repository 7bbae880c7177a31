/*
 * Keeps a clipboard in step with a peer over a control channel. Text is sent as a begin, chunk and
 * commit sequence, and the receiver writes it only if the size and SHA-256 hash match. On the
 * non-controller side, files or an image are offered by name; the controller shows a download
 * prompt, and confirming it sends a fetch that triggers the upload. On the controller, Paste sends
 * text and runs its action only after the peer answers "applied" within 3 seconds. Connect must
 * run first, and Poll must be called repeatedly to notice changes and expire timers.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace DrariLia.Core;

/// <summary>Immutable plain-text, file or image clipboard contents.</summary>
public sealed record ClipboardContent(string? Text = null, string[]? Files = null, bool Image = false);

/// <summary>A bounded pending clipboard instruction shared by both visible prompts.</summary>
public sealed record ClipboardPrompt(string Id, bool Downloading, string[] Names, DateTime Expires);

/// <summary>Small platform-independent state machine for optional desktop clipboard sync.</summary>
public sealed class DesktopClipboardSession
{
    /// <summary>
    /// A full 256 KiB text needs 11 chunks. Base64 of one 24 KiB chunk is exactly 32768 characters,
    /// the limit checked in Receive.
    /// </summary>
    public const int TextLimit = 256 * 1024, ChunkSize = 24 * 1024, MaximumFiles = 64;
    readonly Func<ClipboardContent> read;
    readonly Func<long> version;
    readonly Action<string> write;
    readonly Func<DateTime>? clock;
    /// <summary>
    /// Strict UTF-8 without a BOM that throws on invalid bytes, which is why commit catches
    /// DecoderFallbackException.
    /// </summary>
    static readonly UTF8Encoding Utf8 = new(false, true);

    public const string Capability = "desktopClipboardV1";

    /// <summary>Whether a control link and active clipboard callbacks exist.</summary>
    public bool Available { get; private set; }
    /// <summary>The visible accept or fetch request, if one remains unexpired.</summary>
    public ClipboardPrompt? Prompt { get; private set; }
    /// <summary>Local UI-only error state; it is not transmitted.</summary>
    public string? Status { get; private set; }

    /// <summary>
    /// change is the last clipboard version already handled, so Poll reacts only to newer versions.
    /// </summary>
    bool controller; long change;
    Action<DeskMessage>? send; Action<ClipboardContent>? upload;
    (string Id, long Version, ClipboardContent Content)? offered;
    (string Id, DateTime Expires, Action Action)? paste;
    /// <summary>
    /// Reassembly state for one incoming text: its id, declared byte count and start time.
    /// </summary>
    string? receiving; int size; DateTime started;
    readonly MemoryStream bytes = new();
    DateTime Now => clock?.Invoke() ?? DateTime.UtcNow;

    public DesktopClipboardSession(Func<ClipboardContent> read, Func<long> version, Action<string> write, Func<DateTime>? clock = null)
    { this.read = read; this.version = version; this.write = write; this.clock = clock; }

    /// <summary>Enables sync over the control channel.</summary>
    public void Connect(bool controller, Action<DeskMessage> send, Action<ClipboardContent> upload)
    {
        // Recording the current version here stops the existing clipboard from being sent on the
        // first Poll.
        Disconnect(); this.controller = controller; this.send = send; this.upload = upload; Available = true; change = version();
    }

    /// <summary>Clears in-flight offers and buffers when the control channel ends.</summary>
    public void Disconnect()
    {
        Available = false;
        send = null;
        upload = null;
        offered = null;
        paste = null;
        Prompt = null;
        Status = null;
        ResetAssembly();
    }

    /// <summary>Checks clipboard changes and expires pending timers.</summary>
    public void Poll()
    {
        if (!Available) return;
        if (Prompt is { } p && Now >= p.Expires) Prompt = null;
        if (paste is { } pending && Now >= pending.Expires)
        {
            paste = null;
            Status = "Clipboard sync timed out. Please paste again.";
        }
        // The version is checked before and after read(). If it moved during the read, change
        // stays stale and the next Poll retries.
        if (change == version()) return;
        var before = version(); var content = read();
        if (before != version()) return;
        // Any earlier offer or prompt refers to old contents, so both are dropped.
        change = before; offered = null; Prompt = null;
        // Text wins over files. A controller with files, or empty content, emits "clear" so the
        // peer drops its download prompt.
        if (content.Text is { } text) SendText(text);
        else if (!controller && Names(content) is { } names)
        {
            var id = Guid.NewGuid().ToString();
            offered = (id, change, content);
            Emit(new ClipboardWire { Op = "files", Id = id, Names = names });
        }
        else Emit(new ClipboardWire { Op = "clear", Id = Guid.NewGuid().ToString() });
    }

    /// <summary>Controller-only paste path; first transmits text, otherwise offers files.</summary>
    public void Paste(Action action)
    {
        if (!Available || !controller) return;
        paste = null; Prompt = null; Status = null;
        var content = read();
        if (content.Text is { } text)
        {
            if (Utf8.GetByteCount(text) > TextLimit) { Status = "Text exceeds 256 KiB and was not synced."; return; }
            var id = Guid.NewGuid().ToString();
            // The action waits for an "applied" reply with this id. Without one within 3 seconds,
            // Poll sets the timeout status.
            paste = (id, Now.AddSeconds(3), action); SendText(text, id);
        }
        else if (Names(content) is { } names)
        {
            var id = Guid.NewGuid().ToString();
            // An upload prompt. The recorded version lets SendOffered refuse it if the clipboard
            // changes before confirmation.
            offered = (id, version(), content); Prompt = new ClipboardPrompt(id, false, names, Now.AddSeconds(3));
        }
        else Status = "The clipboard has no shareable text, or contains more than 64 files.";
    }

    /// <summary>
    /// An image becomes the single name "Clipboard.png". Between 1 and 64 files are reduced to leaf
    /// names; anything else yields null.
    /// </summary>
    static string[]? Names(ClipboardContent content) => content.Image ? ["Clipboard.png"] :
        content.Files is { Length: > 0 and <= MaximumFiles } files ? [.. files.Select(Path.GetFileName).Select(n => n!)] : null;

    /// <summary>Executes only a still-current prompt for this side.</summary>
    public void Confirm(string id)
    {
        // Also rejects a prompt that has expired but that Poll has not yet cleared.
        if (!Available || Prompt is not { } p || p.Id != id || Now >= p.Expires) return;
        Prompt = null;
        // A download prompt asks the peer to upload; an upload prompt sends the local offer.
        if (p.Downloading) Emit(new ClipboardWire { Op = "fetch", Id = id });
        else SendOffered(id);
    }

    /// <summary>Dismisses a local prompt without affecting the peer.</summary>
    public void Dismiss()
    {
        Prompt = null;
        Status = null;
    }

    void SendOffered(string id)
    {
        // Both the id and the clipboard version must match what was offered.
        if (offered is not { } item || item.Id != id || item.Version != version())
        {
            Status = "The clipboard has changed. Please copy the files again.";
            return;
        }
        offered = null;
        upload?.Invoke(item.Content);
    }

    /// <summary>Processes one control envelope; malformed or cross-sequence input is ignored.</summary>
    public void Receive(ClipboardWire wire)
    {
        // Ids must be 1 to 80 UTF-8 bytes.
        if (!Available || string.IsNullOrEmpty(wire.Id) || Encoding.UTF8.GetByteCount(wire.Id) > 80) return;
        switch (wire.Op)
        {
            // Every peer-supplied name must be a plain file name before it is shown.
            case "files" when controller && wire.Names is { Length: > 0 and <= MaximumFiles } names && names.All(FileTransfers.ValidName):
                Prompt = new ClipboardPrompt(wire.Id, true, names, Now.AddSeconds(3)); break;
            case "fetch" when !controller:
                SendOffered(wire.Id); break;
            // Only a download prompt can be cleared by the peer.
            case "clear" when Prompt?.Downloading == true:
                Prompt = null; break;
            case "applied" when paste is { } pending && pending.Id == wire.Id && Now < pending.Expires:
                paste = null; pending.Action(); break;
            case "begin":
                // A new begin always discards any partial text. An invalid size leaves nothing in
                // progress, so later chunks are ignored.
                ResetAssembly();
                if (wire.Size is { } length and >= 0 and <= TextLimit)
                { receiving = wire.Id; size = length; started = Now; }
                break;
            case "chunk" when receiving == wire.Id:
                // Chunks must arrive in order with no gaps: offsets 0, 24576, 49152 and so on, all
                // within 30 seconds.
                if (Now - started >= TimeSpan.FromSeconds(30) || wire.Offset != bytes.Length || wire.Data is not { Length: <= 32768 } d) { ResetAssembly(); break; }
                try
                {
                    var part = Convert.FromBase64String(d);
                    // An empty or oversized piece, or one that would pass the declared size,
                    // aborts the whole text.
                    if (part.Length is 0 or > ChunkSize || bytes.Length + part.Length > size) { ResetAssembly(); break; }
                    bytes.Write(part);
                }
                catch (FormatException) { ResetAssembly(); }
                break;
            case "commit" when receiving == wire.Id:
                try
                {
                    var data = bytes.ToArray();
                    // For example, a declared Size of 50000 commits only if exactly 50000 bytes
                    // arrived and their hex digest equals Hash.
                    if (Now - started < TimeSpan.FromSeconds(30) && data.Length == size && wire.Hash == Digest(data))
                    {
                        write(Utf8.GetString(data));
                        // Taking the new version stops the next Poll from echoing the written text
                        // back.
                        change = version();
                        offered = null; Prompt = null;
                        Emit(new ClipboardWire { Op = "applied", Id = wire.Id });
                    }
                }
                catch (DecoderFallbackException) { }
                finally { ResetAssembly(); }
                break;
        }
    }

    void ResetAssembly()
    {
        receiving = null;
        size = 0;
        // Truncating keeps the stream's capacity for reuse.
        bytes.SetLength(0);
    }

    /// <summary>Computes the lowercase SHA-256 digest used by the protocol.</summary>
    public static string Digest(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));

    void SendText(string text, string? id = null)
    {
        if (Utf8.GetByteCount(text) > TextLimit) { Status = "Text exceeds 256 KiB and was not synced."; return; }
        // Paste passes its own id so the "applied" reply matches its pending entry.
        Status = null; id ??= Guid.NewGuid().ToString();
        var data = Utf8.GetBytes(text);
        Emit(new ClipboardWire { Op = "begin", Id = id, Size = data.Length });
        // 50000 bytes gives chunks at offsets 0, 24576 and 49152, the last holding 848 bytes.
        // Empty text sends begin with size 0 and then commit, with no chunks.
        for (var offset = 0; offset < data.Length; offset += ChunkSize)
            Emit(new ClipboardWire { Op = "chunk", Id = id, Offset = offset, Data = Convert.ToBase64String(data, offset, Math.Min(ChunkSize, data.Length - offset)) });
        Emit(new ClipboardWire { Op = "commit", Id = id, Hash = Digest(data) });
    }

    /// <summary>
    /// After Disconnect, send is null, so messages are dropped.
    /// </summary>
    void Emit(ClipboardWire wire) => send?.Invoke(new DeskMessage { Type = "clipboard", Clipboard = wire });
}
