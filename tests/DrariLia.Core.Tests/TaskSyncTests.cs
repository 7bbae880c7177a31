/*
 * Tests TaskSynchronizer against one in-process TasksService shared by two simulated devices, each
 * with its own TaskDocuments store. A test edits one device, runs Synchronize on the pushing
 * device and then on the pulling one, and reads the other store to check that tasks, statuses,
 * conflicts and imports arrived. Conflicts appear in Problems and are settled with Resolve before
 * the next round. PendingCount at zero shows that nothing queued was left behind.
 */
using DrariLia.Core;
using DrariLia.Stubs;

namespace DrariLia.Core.Tests;

public class TaskSyncTests
{
    /// <summary>
    /// Both devices made by Device() share this service, which is how one device sees the other's
    /// pushes. xUnit builds a new class instance for every test, so no service state carries over
    /// between tests.
    /// </summary>
    readonly TasksService service = new();

    (TaskDocuments Tasks, TaskSynchronizer Sync) Device()
    {
        // A fresh temp subdirectory per call keeps the two stores apart even though both use the
        // same account name.
        var tasks = new TaskDocuments(Directory.CreateTempSubdirectory().FullName, "account-1");
        return (tasks, new TaskSynchronizer(tasks, service));
    }

    /// <summary>
    /// Throws through the null-forgiving operators if the document or field is missing, and reads
    /// only string-valued fields.
    /// </summary>
    static string Field(TaskDocuments tasks, string id, string name) => tasks.Find("task", id)![name]!.GetValue<string>();

    [Fact]
    public async Task TwoDevicesShareTasksStatusesConflictsAndImports()
    {
        var (a, syncA) = Device(); var (b, syncB) = Device();
        var project = a.SaveProject(null, "Web");
        var id = a.CreateTask("Plan", project);
        // A pushes before B pulls; in the other order B would not see the task until a later
        // round.
        await syncA.Synchronize(pull: true);
        await syncB.Synchronize(pull: true);
        Assert.Null(syncA.Error);
        Assert.Equal("Plan", Field(b, id, "title"));
        Assert.Equal(project, Field(b, id, "project_id"));

        b.SetStatus(id, "in_progress");
        await syncB.Synchronize(pull: true);
        await syncA.Synchronize(pull: true);
        Assert.Equal("in_progress", Field(a, id, "status_id"));

        // A seeded status renamed and moved on A reaches B whole; both still save, move and toggle.
        a.SaveStatus("testing", "Review", "purple", completed: false, isDefault: false, quickComplete: false);
        // After the move, B must receive the whole status document with order 3, with every flag
        // and in this field order, because the assertion compares the serialized JSON text.
        a.MoveStatus("testing", 1);
        await syncA.Synchronize(pull: true);
        await syncB.Synchronize(pull: true);
        Assert.Equal("""{"id":"testing","name":"Review","color":"purple","order":3,"is_completed":false,"is_default":false,"is_quick_complete":false}""",
            b.Find("status", "testing")!.ToJsonString());
        b.SaveStatus("done", "Finished", "green", completed: true, isDefault: false, quickComplete: true);
        b.MoveStatus("done", -1);
        // Toggling completes the task into the status marked completed, "done", which A reads
        // after the round trip.
        b.ToggleCompleted(id);
        await syncB.Synchronize(pull: true);
        await syncA.Synchronize(pull: true);
        Assert.Equal("done", Field(a, id, "status_id"));
        // Toggling back restores the earlier status "in_progress", not a default one, as B then
        // shows.
        a.ToggleCompleted(id);
        a.MoveStatus("todo", 1);
        await syncA.Synchronize(pull: true);
        await syncB.Synchronize(pull: true);
        Assert.Equal("in_progress", Field(b, id, "status_id"));
        Assert.Equal(["done", "todo", "in_progress", "testing"], b.All("status").OrderBy(s => s["order"]!.GetValue<int>()).Select(s => s["id"]!.GetValue<string>()));

        // Both devices change the same title before either pulls; A pushes first, so B's push
        // meets a newer service version and becomes B's single problem.
        var task = a.Find("task", id)!; task["title"] = "Plan from A"; a.Edit("task", id, task);
        task = b.Find("task", id)!; task["title"] = "Plan from B"; b.Edit("task", id, task);
        await syncA.Synchronize(pull: true);
        await syncB.Synchronize(pull: true);
        var conflict = Assert.Single(b.Problems);
        Assert.True(conflict.Conflict);
        // keepLocal: true lets B's title win; it goes up on B's next sync and reaches A on A's
        // pull.
        b.Resolve(conflict.OpId, keepLocal: true);
        await syncB.Synchronize(pull: true);
        await syncA.Synchronize(pull: true);
        Assert.Equal("Plan from B", Field(a, id, "title"));
        Assert.Equal("Plan from B", Field(b, id, "title"));

        // "Web" already exists as a project, and both stores still hold exactly Docs and Web
        // afterwards, so importing a repository with an existing project's name adds no duplicate.
        a.QueueImports("laptop", [new GitRepository("r1", "Web", "/src/web"), new GitRepository("r2", "Docs", "/src/docs")]);
        await syncA.Synchronize(pull: true);
        await syncB.Synchronize(pull: true);
        Assert.Equal(["Docs", "Web"], a.All("project").Select(p => p["name"]!.GetValue<string>()).Order());
        Assert.Equal(["Docs", "Web"], b.All("project").Select(p => p["name"]!.GetValue<string>()).Order());
        Assert.Equal(0, a.PendingCount);
        Assert.Equal(0, b.PendingCount);
    }

    [Fact]
    public async Task DiscardingALocalEditKeepsTheServiceVersion()
    {
        var (a, syncA) = Device(); var (b, syncB) = Device();
        var id = a.CreateTask("Draft", notes: "one");
        await syncA.Synchronize(pull: true);
        await syncB.Synchronize(pull: true);
        // A changes only the notes; B changes the notes and the title, so only the notes conflict.
        var task = a.Find("task", id)!; task["notes"] = "two"; a.Edit("task", id, task);
        task = b.Find("task", id)!; task["notes"] = "three"; task["title"] = "Draft 2"; b.Edit("task", id, task);
        await syncA.Synchronize(pull: true);
        await syncB.Synchronize(pull: true);
        b.Resolve(Assert.Single(b.Problems).OpId, keepLocal: false);
        // The title did not conflict, so it still goes up; the notes stay as the service has them.
        await syncB.Synchronize(pull: true);
        await syncA.Synchronize(pull: true);
        // B ends with A's "two", the value the service held when B discarded its own notes.
        Assert.Equal("two", Field(b, id, "notes"));
        Assert.Equal("Draft 2", Field(a, id, "title"));
        Assert.Equal(0, b.PendingCount);
    }

    [Fact]
    public async Task PullsPageThroughMoreThanOnePage()
    {
        var (a, syncA) = Device(); var (b, syncB) = Device();
        // 201 tasks need exactly two pull requests on B, so one page cannot hold them all.
        for (var i = 0; i < 201; i++) a.CreateTask("Task " + i);
        // pull: false only pushes; PendingCount at zero shows that all 201 creations went up.
        await syncA.Synchronize(pull: false);
        Assert.Equal(0, a.PendingCount);
        await syncB.Synchronize(pull: true);
        Assert.Equal(2, syncB.PullRequests);
        Assert.Equal(201, b.All("task").Count);
        Assert.True(b.Loaded);
    }

    [Fact]
    public async Task ACursorFromAnotherServiceRecoversWhatThisServiceHolds()
    {
        var (a, syncA) = Device();
        for (var i = 0; i < 3; i++) a.CreateTask("Old " + i);
        await syncA.Synchronize(pull: true);
        var kept = a.CreateTask("Kept");
        // A second synchronizer over the same store but a new, empty service, so the cursor kept
        // in A's store belongs to another service.
        var other = new TaskSynchronizer(a, new TasksService());
        await other.Synchronize(pull: true);
        Assert.Null(other.Error);
        // After recovery the four statuses remain, the three tasks the first service had
        // acknowledged are gone, and only the unsent "Kept" task survives and is pushed.
        Assert.Equal(4, a.All("status").Count);
        Assert.Equal(kept, Assert.Single(a.All("task"))["id"]!.GetValue<string>());
        Assert.Equal(0, a.PendingCount);
        Assert.False(a.Recovering);
    }
}
