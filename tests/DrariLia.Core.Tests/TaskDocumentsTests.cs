/*
 * These tests cover TaskDocuments, a per-account document cache kept in a temporary folder. It
 * holds projects, tasks and statuses with their validation, moves tasks to another status when one
 * is deleted, and keeps state across a reload. It also runs stored bytes through a protection
 * function and queues operations whose applied results can raise conflicts to resolve.
 */
using System.Text.Json.Nodes;
using DrariLia.Core;

namespace DrariLia.Core.Tests;

public class TaskDocumentsTests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own empty temporary
    /// folder.
    /// </summary>
    readonly string folder = Directory.CreateTempSubdirectory().FullName;

    [Fact]
    public void TasksStatusesAndDeletionsWithMigrationSurviveAReload()
    {
        var tasks = new TaskDocuments(folder, "account-1");
        var project = tasks.SaveProject(null, "Web");
        var id = tasks.CreateTask("Ship it", project);
        Assert.Equal("todo", tasks.Find("task", id)!["status_id"]!.GetValue<string>());
        tasks.SetStatus(id, "in_progress");
        tasks.ToggleCompleted(id);
        Assert.Equal("done", tasks.Find("task", id)!["status_id"]!.GetValue<string>());
        tasks.ToggleCompleted(id);
        Assert.Equal("in_progress", tasks.Find("task", id)!["status_id"]!.GetValue<string>());

        var review = tasks.SaveStatus(null, "Review", "purple", false, false, false);
        tasks.MoveStatus(review, -1);
        // Moving by -1 places the new status just before "done", after the three built-in statuses
        // ahead of it.
        Assert.Equal(["todo", "in_progress", "testing", review, "done"],
            tasks.All("status").OrderBy(s => s["order"]!.GetValue<int>()).Select(s => s["id"]!.GetValue<string>()));
        tasks.SetStatus(id, review);
        // A status still used by a task can't be deleted without naming a status to migrate to.
        Assert.Throws<ArgumentException>(() => tasks.Delete("status", review));
        tasks.Delete("status", review, migration: "testing");
        Assert.Equal("testing", tasks.Find("task", id)!["status_id"]!.GetValue<string>());
        tasks.Delete("project", project);
        // Deleting the project clears project_id on its tasks and leaves the tasks in place.
        Assert.Null(tasks.Find("task", id)!["project_id"]);

        var reloaded = new TaskDocuments(folder, "account-1");
        Assert.Equal("testing", reloaded.Find("task", id)!["status_id"]!.GetValue<string>());
        Assert.Null(reloaded.Find("status", review));
        // The pending operation queue is saved too, so the reloaded cache reports the same count.
        Assert.Equal(tasks.PendingCount, reloaded.PendingCount);
    }

    [Fact]
    public void NamesTitlesAndDefaultsAreChecked()
    {
        var tasks = new TaskDocuments(folder, "account-1");
        tasks.SaveProject(null, "Web");
        // Names are compared after trimming and ignoring case, so "  web " clashes with "Web".
        Assert.Equal("This name is already in use.", Assert.Throws<ArgumentException>(() => tasks.SaveProject(null, "  web ")).Message);
        // Project names are refused at 121 characters, and task titles at 501.
        Assert.Throws<ArgumentException>(() => tasks.SaveProject(null, new string('n', 121)));
        Assert.Throws<ArgumentException>(() => tasks.CreateTask(" "));
        var id = tasks.CreateTask("Title");
        Assert.Throws<ArgumentException>(() => tasks.Edit("task", id, new JsonObject { ["title"] = new string('t', 501) }));
        Assert.Throws<ArgumentException>(() => tasks.SaveStatus("todo", "To do", "gray", false, false, false));
        Assert.Throws<ArgumentException>(() => tasks.Delete("status", "todo", "done"));
        Assert.Throws<ArgumentException>(() => new TaskDocuments(folder, " "));
        File.Copy(TaskDocuments.ScopeFile(folder, "account-1"), TaskDocuments.ScopeFile(folder, "account-2"));
        // A cache file copied to another account's scope path is refused on load with IOException.
        Assert.Throws<IOException>(() => new TaskDocuments(folder, "account-2"));
    }

    [Fact]
    public void ProtectedCacheIsWrittenThroughTheProtection()
    {
        // Inverts every byte, so applying it twice restores the input; the bool argument is
        // ignored.
        static byte[] Flip(byte[] bytes, bool _) => [.. bytes.Select(b => (byte)~b)];
        var tasks = new TaskDocuments(folder, "account-1", Flip);
        var id = tasks.CreateTask("Secret plan");
        Assert.DoesNotContain("Secret plan", File.ReadAllText(TaskDocuments.ScopeFile(folder, "account-1")));
        Assert.Equal("Secret plan", new TaskDocuments(folder, "account-1", Flip).Find("task", id)!["title"]!.GetValue<string>());
    }

    /// <summary>
    /// Builds the shape of a service result that reports an operation as applied at a version with
    /// the given data.
    /// </summary>
    static JsonObject Applied(TaskOperation operation, long version, JsonObject data) => new()
    {
        ["op_id"] = operation.OpId, ["status"] = "applied",
        ["change"] = new JsonObject { ["kind"] = operation.Kind, ["id"] = operation.Id, ["version"] = version, ["data"] = data }
    };

    [Fact]
    public void AQueuedEditThatConflictsKeepsItsBaseForResolve()
    {
        var tasks = new TaskDocuments(folder, "account-1");
        var id = tasks.CreateTask("Draft", notes: "original");
        var created = tasks.NextOperation()!;
        // Applying the create at version 1 gives the task a server base for later edits.
        tasks.ApplyResult(Applied(created, 1, tasks.Find("task", id)!));
        var task = tasks.Find("task", id)!;
        task["title"] = "Final";
        tasks.Edit("task", id, task);
        // The title edit is taken as in flight; the notes edit after it stays queued.
        var inFlight = tasks.NextOperation()!;
        task = tasks.Find("task", id)!;
        task["notes"] = "mine";
        tasks.Edit("task", id, task);
        // The service merged another device's notes with the title in flight.
        var merged = tasks.Find("task", id)!;
        merged["notes"] = "theirs";
        // The applied result carries notes "theirs" while the queued edit holds "mine", which
        // yields one conflict.
        tasks.ApplyResult(Applied(inFlight, 2, merged));
        var conflict = Assert.Single(tasks.Problems);
        Assert.True(conflict.Conflict);
        // Resolving without keeping the local edit takes the service's notes, keeps the applied
        // title and empties the queue.
        tasks.Resolve(conflict.OpId, keepLocal: false);
        Assert.Equal("theirs", tasks.Find("task", id)!["notes"]!.GetValue<string>());
        Assert.Equal("Final", tasks.Find("task", id)!["title"]!.GetValue<string>());
        Assert.Equal(0, tasks.PendingCount);
    }
}
