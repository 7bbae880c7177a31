/*
 * Tests two synchronised features between pairs of in-process sessions wired straight to each
 * other. For the clipboard, an in-memory board bumps a version on each copy, and each session
 * reads it through its version callback. Each session's outgoing messages go directly into the
 * other's Receive, and confirmed file offers land in a shared uploads list. For the shared note,
 * each device keeps its own store file under a temporary folder, and two sessions are linked by
 * forwarding wire messages. The note tests check syncing, convergence of concurrent edits, clock
 * and revision ordering, and refusal of invalid or damaged data.
 */
using DrariLia.Core;

namespace DrariLia.Core.Tests;

public class ClipboardTests
{
    /// <summary>
    /// In-memory board: Copy replaces the content and raises Version, the counter each session is
    /// handed as its change source.
    /// </summary>
    sealed class Board
    {
        public ClipboardContent Content = new();
        public long Version;
        public void Copy(ClipboardContent content) { Content = content; Version++; }
    }

    static (DesktopClipboardSession Controller, DesktopClipboardSession Host, Board ControllerBoard, Board HostBoard, List<ClipboardContent> Uploads) Pair()
    {
        Board controllerBoard = new(), hostBoard = new();
        var uploads = new List<ClipboardContent>();
        var controller = new DesktopClipboardSession(() => controllerBoard.Content, () => controllerBoard.Version, text => controllerBoard.Copy(new(text)));
        var host = new DesktopClipboardSession(() => hostBoard.Content, () => hostBoard.Version, text => hostBoard.Copy(new(text)));
        // Each sender passes only the Clipboard part of a message to the other session, and both
        // sessions share one upload sink.
        controller.Connect(true, m => host.Receive(m.Clipboard!), uploads.Add);
        host.Connect(false, m => controller.Receive(m.Clipboard!), uploads.Add);
        return (controller, host, controllerBoard, hostBoard, uploads);
    }

    [Fact]
    public void TextFilesAndPasteCrossBetweenSessions()
    {
        var (controller, host, controllerBoard, hostBoard, uploads) = Pair();
        // 3000 repeats of 12 characters give 36,000 characters; the check mark takes three bytes
        // in UTF-8, so about 42,000 bytes, below the 256 KiB limit.
        var text = string.Concat(Enumerable.Repeat("clipboard ✓ ", 3000));
        hostBoard.Copy(new(text));
        host.Poll();
        Assert.Equal(text, controllerBoard.Content.Text);
        // The received text counts as seen, so it is not sent back.
        controller.Poll();

        // Copying files on the host sends no data at first: the controller gets a downloading
        // prompt listing base names, and only Confirm puts the host's content in the uploads.
        hostBoard.Copy(new(Files: ["/home/a/report.pdf", "/home/a/photo.png"]));
        host.Poll();
        var prompt = controller.Prompt!;
        Assert.True(prompt.Downloading);
        Assert.Equal(["report.pdf", "photo.png"], prompt.Names);
        controller.Confirm(prompt.Id);
        Assert.Equal(hostBoard.Content, Assert.Single(uploads));

        var pasted = false;
        controllerBoard.Copy(new("paste me"));
        // Paste sends the controller's current board text to the host and runs the callback.
        controller.Paste(() => pasted = true);
        Assert.Equal("paste me", hostBoard.Content.Text);
        Assert.True(pasted);
    }

    [Fact]
    public void BadOffersAndOversizeTextAreRefused()
    {
        var (controller, host, controllerBoard, _, _) = Pair();
        // A name that climbs out with a parent reference and a separator is dropped without a
        // prompt, while a plain name raises one.
        controller.Receive(new() { Op = "files", Id = "1", Names = ["../escape"] });
        Assert.Null(controller.Prompt);
        controller.Receive(new() { Op = "files", Id = "2", Names = ["ok.txt"] });
        Assert.NotNull(controller.Prompt);
        // One character over TextLimit is refused on paste and reported through Status.
        controllerBoard.Copy(new(new string('x', DesktopClipboardSession.TextLimit + 1)));
        controller.Paste(() => { });
        Assert.Equal("Text exceeds 256 KiB and was not synced.", controller.Status);
        // A commit whose hash does not match the chunks writes nothing.
        controller.Receive(new() { Op = "begin", Id = "t", Size = 2 });
        controller.Receive(new() { Op = "chunk", Id = "t", Offset = 0, Data = "aGk=" });
        controller.Receive(new() { Op = "commit", Id = "t", Hash = DesktopClipboardSession.Digest("no"u8.ToArray()) });
        Assert.NotEqual("hi", controllerBoard.Content.Text);
        Assert.True(FileTransfers.ValidName("notes.txt"));
        // ValidName rejects empty names, dot entries, either slash and control characters.
        Assert.All(new[] { "", ".", "..", "a/b", "a\\b", "bell\a" }, name => Assert.False(FileTransfers.ValidName(name)));
    }
}

public class SharedNoteTests
{
    /// <summary>
    /// A fresh GUID subfolder for each device keeps the two stores in separate files; the path lets
    /// a test reload the saved note.
    /// </summary>
    static (SharedNoteStore, SharedNoteSession, string) Device(string folder)
    {
        var path = Path.Combine(folder, Guid.NewGuid().ToString(), "note.json");
        var store = new SharedNoteStore(path);
        return (store, new SharedNoteSession(store), path);
    }

    [Fact]
    public async Task EditsSyncAndConcurrentEditsConverge()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var (storeA, a, pathA) = Device(folder); var (storeB, b, _) = Device(folder);
        // Each session's outgoing wire goes straight into the other session's Receive, with no
        // transport between them.
        a.Connect("B", true, wire => b.Receive(wire));
        b.Connect("A", true, wire => a.Receive(wire));
        a.Open(); b.Open();
        // Edits are tried only after both sessions report CanEdit following Open.
        await Wait.Until(() => a.Snapshot.CanEdit && b.Snapshot.CanEdit);
        Assert.True(a.Edit("shopping list"));
        await Wait.Until(() => storeB.Document.Text == "shopping list" && a.Snapshot.State == SharedNoteState.Synced && b.Snapshot.State == SharedNoteState.Synced);

        // Both devices edit before either change arrives; the stores must reach the same revision,
        // and either text may win, so both are accepted.
        Assert.True(a.Edit("from a"));
        Assert.True(b.Edit("from b"));
        await Wait.Until(() => storeA.Document.Revision == storeB.Document.Revision && a.Snapshot.State == SharedNoteState.Synced);
        Assert.Contains(storeA.Document.Text, new[] { "from a", "from b" });
        // The saved note survives a reload.
        Assert.Equal(storeA.Document.Revision, new SharedNoteStore(pathA).Document.Revision);
        a.Dispose(); b.Dispose();
    }

    [Fact]
    public void NewerRevisionWinsAndADamagedNoteBlocksSaving()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "note.json");
        var store = new SharedNoteStore(path);
        // The clock does not go backwards here: a save stamped 900 after one at 1000 gets clock
        // 1001.
        store.Save("v1", now: 1000);
        store.Save("v2", now: 900);
        Assert.Equal(1001, store.Document.Clock);
        var older = new SharedNoteDocument("old", 5, Guid.NewGuid().ToString(), 5);
        // An older document does not replace the current one, but a document whose author is not a
        // GUID is rejected outright.
        store.Accept(older);
        Assert.Equal("v2", store.Document.Text);
        Assert.Throws<IOException>(() => store.Accept(older with { Author = "NOT-A-GUID" }));
        // 131,073 characters, one past 131,072, is refused.
        Assert.Throws<IOException>(() => store.Save(new string('x', 131073)));

        // A file holding JSON without the expected fields loads with an Error instead of throwing,
        // and that store refuses to save, so the damaged file is not overwritten.
        File.WriteAllText(path, "{\"author\":\"x\"}");
        var damaged = new SharedNoteStore(path);
        Assert.StartsWith("Could not read the saved note", damaged.Error);
        Assert.Throws<IOException>(() => damaged.Save("text"));
    }
}
