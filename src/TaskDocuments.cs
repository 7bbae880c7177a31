/*
 * Keeps an offline, per-account cache of task, project, status and import-source JSON documents,
 * and a queue of pending local changes to upload. All state lives in one TaskCache guarded by a
 * lock, and every mutation is persisted to a single file before the Changed event fires outside
 * the lock. Local edits go through EditCore, which turns each edit into a queued operation holding
 * a base snapshot and a patch. The sync path is NextOperation, then ApplyResult, with ApplyPull
 * and ApplyChange feeding server versions in and rebasing or conflicting queued operations.
 * Deleting a project or status automatically rewrites the tasks that point at it; these rewrites
 * are recorded so Resolve can undo them if the deletion is discarded.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DrariLia.Core;

public sealed class TaskDocuments {
    /// <summary>
    /// Cache file location, derived from a hash of the account scope, so the scope itself never
    /// appears in the file name.
    /// </summary>
    private readonly string path;
    /// <summary>
    /// Receives the bytes plus a flag that is true when Save writes them and false when the
    /// constructor reads them; the default returns the bytes unchanged.
    /// </summary>
    private readonly Func<byte[], bool, byte[]> protect;
    /// <summary>
    /// All documents, queued operations, imports and pull state; every member except Scope reads or
    /// changes it under gate.
    /// </summary>
    private TaskCache cache;
    /// <summary>
    /// Raised after the lock is released, so handlers can call back into this class.
    /// </summary>
    public event Action? Changed;
    public string Scope => cache.Scope;
    public long Cursor { get { lock (gate) return cache.Cursor; } }
    public bool Recovering { get { lock (gate) return cache.Recovering; } }
    public bool Loaded { get { lock (gate) return cache.Loaded; } }
    public long? LastPull { get { lock (gate) return cache.LastPull; } }
    /// <summary>
    /// Counts every queued operation, including conflicted, errored and already sent ones, plus
    /// imports not yet confirmed.
    /// </summary>
    public int PendingCount { get { lock (gate) return cache.Operations.Count + cache.Imports.Count(i => i.Pending); } }
    /// <summary>
    /// True when an import is pending, or when a clean operation is the first queued one for its
    /// item; it does not apply BlockedReferences, so it can be true while NextOperation returns
    /// null.
    /// </summary>
    public bool HasUploadWork {
        get {
            lock (gate) return cache.Imports.Any(i => i.Pending)
                || cache.Operations.Any(o => !o.Conflict && o.Error is null
                    && !cache.Operations.TakeWhile(p => p != o).Any(p => p.Kind == o.Kind && p.Id == o.Id));
        }
    }
    /// <summary>
    /// Each operation is returned as a JSON round-trip clone, so callers can't change the queued
    /// copies.
    /// </summary>
    public IReadOnlyList<TaskOperation> Problems { get { lock (gate) return [.. cache.Operations.Where(o => o.Error is not null || o.Conflict).Select(Clone)]; } }
    /// <summary>
    /// Lower-case hex SHA-256 of the UTF-8 scope, giving a fixed-length name that is the same on
    /// every run for the same account.
    /// </summary>
    public static string ScopeFile(string directory, string scope)
        => Path.Combine(directory, "tasks-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(scope))).ToLowerInvariant() + ".json");
    /// <summary>
    /// Hashes device and repository id joined by a colon; the key deduplicates imports and matches
    /// the "source" documents the server returns.
    /// </summary>
    public static string SourceKey(string remoteDevice, string repository)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(remoteDevice + ":" + repository))).ToLowerInvariant();
    /// <summary>
    /// Name uniqueness ignores case and surrounding spaces, so " Work" and "work" collide.
    /// </summary>
    public static string NameKey(string name) => name.Trim().ToLowerInvariant();
    private readonly object gate = new();
    /// <summary>
    /// Throws for a blank scope, loads or creates the cache, rejects a file whose stored scope
    /// differs, then seeds default statuses.
    /// </summary>
    public TaskDocuments(string directory, string scope, Func<byte[], bool, byte[]>? protection = null) {
        if (string.IsNullOrWhiteSpace(scope)) throw new ArgumentException("A signed-in account scope is required.");
        path = ScopeFile(directory, scope);
        protect = protection ?? ((value, _) => value);
        // A file that exists but deserializes to null raises IOException rather than silently
        // starting empty.
        cache = File.Exists(path)
            ? JsonSerializer.Deserialize<TaskCache>(protect(File.ReadAllBytes(path), false))
                ?? throw new IOException("Could not open the Tasks cache.")
            : new TaskCache { Scope = scope };
        if (cache.Scope != scope) throw new IOException("The Tasks cache belongs to another account.");
        // Seeding happens only when no status record exists at all; deleted statuses keep their
        // record with null Data, so they count.
        if (!cache.Documents.Any(d => d.Kind == "status")) {
            foreach (var status in new[] { ("todo", "To do", "gray", 0), ("in_progress", "In progress", "blue", 1),
                                        ("testing", "Testing", "yellow", 2), ("done", "Done", "green", 3) }) {
                cache.Documents.Add(new TaskDocument { Kind = "status", Id = status.Item1,
                    Data = new JsonObject { ["id"] = status.Item1, ["name"] = status.Item2, ["color"] = status.Item3,
                        ["order"] = status.Item4, ["is_completed"] = status.Item1 == "done",
                        ["is_default"] = status.Item1 == "todo", ["is_quick_complete"] = status.Item1 == "done" } });
            }
        }
    }
    /// <summary>
    /// Deep copy through a JSON round trip, used for operations and imports handed to callers.
    /// </summary>
    private static T Clone<T>(T item) where T : notnull
        => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(item))!;
    /// <summary>
    /// JsonNode instances can have only one parent, so values moved between documents, operations
    /// and callers are cloned; null stays null.
    /// </summary>
    private static JsonObject? Copy(JsonObject? value) => value?.DeepClone().AsObject();
    /// <summary>
    /// Writes to a ".tmp" file flushed to disk, then moves it over the real file, so an interrupted
    /// write leaves the previous cache intact. Callers hold gate.
    /// </summary>
    private void Save() {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var encrypted = protect(JsonSerializer.SerializeToUtf8Bytes(cache), true);
        using (var stream = new FileStream(path + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None)) {
            stream.Write(encrypted); stream.Flush(true);
        }
        File.Move(path + ".tmp", path, true);
    }
    /// <summary>
    /// Only the files are removed; the in-memory cache stays and the next Save writes it back.
    /// </summary>
    public void DeleteCache() { lock (gate) { if (File.Exists(path)) File.Delete(path); if (File.Exists(path + ".tmp")) File.Delete(path + ".tmp"); } }
    /// <summary>
    /// Documents with null Data, which mark deletions, are left out; results are copies.
    /// </summary>
    public IReadOnlyList<JsonObject> All(string kind) { lock (gate) return [.. cache.Documents.Where(d => d.Kind == kind && d.Data is not null).Select(d => Copy(d.Data)!)]; }
    public JsonObject? Find(string kind, string id) { lock (gate) return Copy(cache.Documents.FirstOrDefault(d => d.Kind == kind && d.Id == id)?.Data); }
    /// <summary>
    /// Returns the existing record or adds a new one with only Kind and Id set, so later code can
    /// attach versions and data to any id.
    /// </summary>
    private TaskDocument Record(string kind, string id) {
        var existing = cache.Documents.FirstOrDefault(d => d.Kind == kind && d.Id == id);
        if (existing is not null) return existing;
        existing = new TaskDocument { Kind = kind, Id = id };
        cache.Documents.Add(existing);
        return existing;
    }
    /// <summary>
    /// Compares top-level keys only: before {a:1,b:2} and after {a:1,b:3} give {b:3}. Keys present
    /// only in before are not reported, so a patch never removes a field.
    /// </summary>
    private static JsonObject Difference(JsonObject? before, JsonObject after) {
        var output = new JsonObject();
        foreach (var pair in after) if (before is null || !JsonNode.DeepEquals(before[pair.Key], pair.Value)) output[pair.Key] = pair.Value?.DeepClone();
        return output;
    }
    /// <summary>
    /// Overlays the patch's top-level keys onto a copy of data; null data starts from an empty
    /// object.
    /// </summary>
    private static JsonObject Apply(JsonObject? data, JsonObject patch) {
        var output = Copy(data) ?? [];
        foreach (var pair in patch) output[pair.Key] = pair.Value?.DeepClone();
        return output;
    }
    /// <summary>
    /// Turns one local edit or deletion (data null) into queue state. It must run under gate and
    /// does not save; callers call Save once after all their EditCore calls. Automatic edits come
    /// from Delete's reference rewrites and keep existing reference intents.
    /// </summary>
    private void EditCore(string kind, string id, JsonObject? data, string? migration = null, bool automatic = false) {
        // A status deletion's migration target is followed through queued deletions: deleting A
        // into B while B is queued for deletion into C stores C.
        if (kind == "status" && data is null) migration = FinalMigration(migration);
        var document = Record(kind, id);
        var ahead = cache.Operations.Where(o => o.Kind == kind && o.Id == id).ToArray();
        var previous = ahead.FirstOrDefault();
        // A deletion has no patch, so only the migration field counts as touched.
        var keys = data is null
            ? ["migration_status_id"]
            : Difference(document.Data, data).Select(p => p.Key).ToArray();
        // An edit equal to the local data does nothing, unless the first queued operation carries
        // a non-conflict error; then it continues so that operation is rebuilt.
        if ((previous is null || previous.Conflict || previous.Error is null) && JsonNode.DeepEquals(document.Data, data)) return;
        TaskOperation? pending;
        // A manual value for a field replaces any automatic rewrite of it, so the intents
        // recording those rewrites are dropped from every queued operation.
        if (!automatic)
            foreach (var operation in ahead) foreach (var key in keys) operation.ReferenceIntents.Remove(key);
        // A rejected non-conflict upload is folded together with everything queued after it into
        // one fresh operation with the first one's base, merged intents and rewrite records, and
        // no error, so the whole change is tried again.
        if (previous is not null && !previous.Conflict && previous.Error is not null) {
            cache.Operations.RemoveAll(o => o.Kind == kind && o.Id == id);
            pending = new TaskOperation {
                Kind = kind,
                Id = id,
                Base = Copy(previous.Base),
                BaseVersion = previous.BaseVersion,
                ReferenceIntents = MergeReferenceIntents(ahead),
                ReferenceRewrites = [.. ahead.SelectMany(o => o.ReferenceRewrites)]
            };
            cache.Operations.Add(pending);
        } else pending = cache.Operations.LastOrDefault(o => o.Kind == kind && o.Id == id);
        // Only an unsent, clean operation may be amended in place; otherwise a new operation is
        // appended whose base is the current local document, and it waits behind the earlier one.
        if (pending is not null && !pending.Sent && !pending.Conflict && pending.Error is null) {
            // When an earlier operation for the item is in conflict, patch keys are kept even if
            // they now equal the base: manual edits keep old and newly changed keys, automatic
            // edits keep old keys except those they changed themselves.
            var preserved = data is not null && ahead.Any(o => o.Conflict)
                ? (automatic
                    ? pending.Patch.Select(p => p.Key).Except(keys)
                    : pending.Patch.Select(p => p.Key).Concat(keys)).Distinct().ToArray()
                : [];
            // The patch is recomputed from the operation's own base, so a field edited back to its
            // base value drops out.
            pending.Patch = data is null ? [] : Difference(pending.Base, data);
            pending.Deleted = data is null;
            pending.MigrationStatusId = migration;
            foreach (var key in preserved) pending.Patch[key] = data![key]?.DeepClone();
            // An operation is removed when it deletes an item that never had a base, or when a
            // manual edit leaves it with no patch, no deletion and no reference intents.
            if (pending.Base is null && data is null || (!automatic && !pending.Deleted && pending.Patch.Count == 0 && pending.ReferenceIntents.Count == 0))
                cache.Operations.Remove(pending);
        } else cache.Operations.Add(new TaskOperation {
            Kind = kind,
            Id = id,
            BaseVersion = document.Version,
            Base = Copy(document.Data),
            Patch = data is null ? [] : Difference(document.Data, data),
            Deleted = data is null,
            MigrationStatusId = migration
        });
        // The local view always takes the new value; null marks the item deleted.
        document.Data = Copy(data);
    }
    /// <summary>
    /// Validates tasks only; the title length is measured before trimming, and a missing title
    /// counts as empty and is rejected.
    /// </summary>
    public void Edit(string kind, string id, JsonObject data) {
        if (kind == "task") {
            var title = data["title"]?.GetValue<string>() ?? "";
            var notes = data["notes"]?.GetValue<string>() ?? "";
            if (string.IsNullOrWhiteSpace(title) || title.Length > 500) throw new ArgumentException("Use a task title of 1–500 characters.");
            if (notes.Length > 20_000) throw new ArgumentException("Use up to 20,000 characters in task notes.");
        }
        lock (gate) { EditCore(kind, id, data); Save(); }
        Changed?.Invoke();
    }
    /// <summary>
    /// New tasks get a GUID id, a creation time in Unix milliseconds and the default status when
    /// none is given; the project id is not checked.
    /// </summary>
    public string CreateTask(string title, string? projectId = null, string? statusId = null, string? priority = null, string notes = "") {
        if (string.IsNullOrWhiteSpace(title)) throw new ArgumentException("Enter a task title.");
        var id = Guid.NewGuid().ToString();
        Edit("task", id, new JsonObject { ["id"] = id, ["title"] = title.Trim(), ["notes"] = notes, ["project_id"] = projectId,
            ["status_id"] = statusId ?? DefaultStatus(), ["priority"] = priority,
            ["created_at"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), ["previous_status_id"] = null });
        return id;
    }
    public string DefaultStatus() => All("status").FirstOrDefault(s => s["is_default"]?.GetValue<bool>() == true)?["id"]?.GetValue<string>() ?? "todo";
    /// <summary>
    /// An unknown status id counts as not completed.
    /// </summary>
    public bool Completed(string statusId) => Find("status", statusId)?["is_completed"]?.GetValue<bool>() == true;
    /// <summary>
    /// Moving from an open status to a completed one stores the open status in previous_status_id
    /// so ToggleCompleted can return to it.
    /// </summary>
    public void SetStatus(string taskId, string statusId) {
        var task = Find("task", taskId) ?? throw new IOException("This task is no longer available.");
        if (Find("status", statusId) is null) throw new IOException("Choose an available status.");
        if (!Completed(task["status_id"]!.GetValue<string>()) && Completed(statusId))
            task["previous_status_id"] = task["status_id"]!.DeepClone();
        task["status_id"] = statusId;
        Edit("task", taskId, task);
    }
    /// <summary>
    /// A completed task returns to its previous status if that still exists and is open, otherwise
    /// to the default; an open task moves to the first quick-complete status, and First throws if
    /// none exists. Example: in_progress toggles to done, and back to in_progress.
    /// </summary>
    public void ToggleCompleted(string id) {
        var task = Find("task", id); if (task is null) return;
        var previous = task["previous_status_id"]?.GetValue<string>();
        var destination = Completed(task["status_id"]!.GetValue<string>())
            ? previous is not null && Find("status", previous) is not null
                    && !Completed(previous) ? previous : DefaultStatus()
            : All("status").First(s => s["is_quick_complete"]?.GetValue<bool>() == true)["id"]!.GetValue<string>();
        SetStatus(id, destination);
    }
    /// <summary>
    /// Uniqueness is checked within the same kind and skips the item's own id, so renaming an item
    /// to its current name is allowed.
    /// </summary>
    private void CheckName(string kind, string id, string name) {
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Enter a name.");
        if (name.Trim().Length > 120) throw new ArgumentException("Use a name of up to 120 characters.");
        if (All(kind).Any(p => p["id"]?.GetValue<string>() != id && NameKey(p["name"]!.GetValue<string>()) == NameKey(name)))
            throw new ArgumentException("This name is already in use.");
    }
    public string SaveProject(string? id, string name) {
        id ??= Guid.NewGuid().ToString(); CheckName("project", id, name);
        Edit("project", id, new JsonObject { ["id"] = id, ["name"] = name.Trim() }); return id;
    }
    /// <summary>
    /// Creates or updates a status while keeping exactly one reachable default and quick-complete
    /// flag. Flags cleared on other statuses are queued as separate operations inside the same
    /// lock, followed by one Save.
    /// </summary>
    public string SaveStatus(string? id, string name, string color, bool completed, bool isDefault, bool quickComplete) {
        id ??= Guid.NewGuid().ToString(); CheckName("status", id, name);
        // The default must be an open status and quick complete must be a completed one:
        // completed=true with isDefault=true is rejected.
        if ((completed && isDefault) || (!completed && quickComplete)) throw new ArgumentException("New tasks need an open status. Quick complete needs a completed status.");
        var statuses = All("status");
        var existing = statuses.FirstOrDefault(s => s["id"]?.GetValue<string>() == id);
        // Turning off the flag on the only default status is refused until another status takes
        // it.
        if (existing?["is_default"]?.GetValue<bool>() == true && !isDefault && !statuses.Any(s => s["id"]?.GetValue<string>() != id && s["is_default"]?.GetValue<bool>() == true))
            throw new ArgumentException("Choose a replacement default status first.");
        if (existing?["is_quick_complete"]?.GetValue<bool>() == true && !quickComplete && !statuses.Any(s => s["id"]?.GetValue<string>() != id && s["is_quick_complete"]?.GetValue<bool>() == true))
            throw new ArgumentException("Choose a replacement quick complete status first.");
        lock (gate) {
            EditCore("status", id, new JsonObject { ["id"] = id, ["name"] = name.Trim(), ["color"] = color,
                ["order"] = existing?["order"]?.DeepClone() ?? statuses.Count, ["is_completed"] = completed,
                ["is_default"] = isDefault, ["is_quick_complete"] = quickComplete });
            // The statuses list is a snapshot of copies taken before the lock; each copy is edited
            // and passed back through EditCore.
            foreach (var status in statuses.Where(s => s["id"]?.GetValue<string>() != id)) {
                var changed = false;
                if (isDefault && (status["is_default"]?.GetValue<bool>() ?? false)) {
                    status["is_default"] = false; changed = true;
                }
                if (quickComplete && (status["is_quick_complete"]?.GetValue<bool>() ?? false)) {
                    status["is_quick_complete"] = false; changed = true;
                }
                if (changed) EditCore("status", status["id"]!.GetValue<string>(), status);
            }
            Save();
        }
        Changed?.Invoke(); return id;
    }
    /// <summary>
    /// Sorts by order then id, swaps the status with its neighbour, and renumbers all statuses
    /// 0..n-1. EditCore ignores statuses whose order did not change.
    /// </summary>
    public void MoveStatus(string id, int direction) {
        lock (gate) {
            var statuses = All("status").OrderBy(s => s["order"]!.GetValue<int>())
                .ThenBy(s => s["id"]!.GetValue<string>()).ToList();
            var index = statuses.FindIndex(s => s["id"]!.GetValue<string>() == id);
            var target = index + direction;
            // An unknown id or a move past either end returns without saving or raising Changed.
            if (index < 0 || target < 0 || target >= statuses.Count) return;
            (statuses[index], statuses[target]) = (statuses[target], statuses[index]);
            for (var i = 0; i < statuses.Count; i++) {
                statuses[i]["order"] = i;
                EditCore("status", statuses[i]["id"]!.GetValue<string>(), statuses[i]);
            }
            Save();
        }
        Changed?.Invoke();
    }
    /// <summary>
    /// Queues a deletion and rewrites everything that pointed at the deleted item. The rewrites are
    /// recorded on the deletion operation so Resolve can undo them if the deletion is dropped.
    /// </summary>
    public void Delete(string kind, string id, string? migration = null) {
        lock (gate) {
            if (kind == "status") {
                // Find takes gate again; C# locks are re-entrant for the same thread.
                var status = Find("status", id);
                if (status is null) return;
                if ((status["is_default"]?.GetValue<bool>() ?? false) || (status["is_quick_complete"]?.GetValue<bool>() ?? false))
                    throw new ArgumentException("Choose replacement default statuses before deleting this status.");
                // A status deletion needs an existing target that differs from the status being
                // deleted.
                if (migration == id || migration is null || Find("status", migration) is null)
                    throw new ArgumentException("Choose a replacement status for affected tasks.");
            }
            // A project with version 0 has never been seen from the server; pending
            // non-provisional imports aimed at it are cancelled.
            if (kind == "project" && Record(kind, id).Version == 0) {
                foreach (var pending in cache.Imports.Where(i => i.Pending && !i.Provisional && i.ProjectId == id))
                    (pending.Pending, pending.Cancelled) = (false, true);
            }
            EditCore(kind, id, null, migration);
            // This can be null when EditCore dropped the delete of an item without a base;
            // AddRewrite then records nothing.
            var deletion = cache.Operations.LastOrDefault(o => o.Kind == kind && o.Id == id)!;
            if (kind == "status")
                foreach (var queued in cache.Operations.Where(o => o != deletion && o.Kind == "status" && o.Deleted && !o.Sent && o.MigrationStatusId == id)) {
                    AddRewrite(deletion, queued, "migration_status_id", true,
                        JsonValue.Create(id), JsonValue.Create(migration));
                    queued.MigrationStatusId = migration;
                }
            if (kind is "project" or "status") foreach (var task in cache.Documents.Where(d => d.Kind == "task" && d.Data is not null)) {
                var field = kind == "project" ? "project_id" : "status_id";
                if (task.Data![field]?.GetValue<string>() != id) continue;
                // Patches are snapshotted per operation id before the automatic edit, to tell
                // whether the field already had a queued value.
                var previousPatchValues = cache.Operations.ToDictionary(o => o.OpId, o => Copy(o.Patch));
                // If the task has an errored operation, EditCore replaces its operations with a
                // new op id, so the snapshot lookup misses and the task's current field value is
                // used as the previous value instead.
                var hadPendingPatch = cache.Operations.Any(o => o.Kind == "task" && o.Id == task.Id && o.Error is not null && !o.Conflict);
                var reference = task.Data[field]?.DeepClone();
                var patchedData = Copy(task.Data)!;
                patchedData[field] = kind == "project" ? null : migration;
                // Tasks of a deleted project lose the project; tasks of a deleted status move to
                // the migration target.
                EditCore("task", task.Id, patchedData, automatic: true);
                if (cache.Operations.LastOrDefault(o => o.Kind == "task" && o.Id == task.Id) is { } affected) {
                    previousPatchValues.TryGetValue(affected.OpId, out var previousPatch);
                    AddRewrite(deletion, affected, field, previousPatch?.ContainsKey(field) == true || previousPatch is null && hadPendingPatch,
                        previousPatch is null && hadPendingPatch ? reference : previousPatch?[field], patchedData[field]);
                }
            }
            // Removes operations left empty by the rewrites, unless they still hold reference
            // intents that a live rewrite record points to.
            PruneEmptyOperations();
            Save();
        }
        Changed?.Invoke();
    }
    /// <summary>
    /// Queues one import per new repository, matching an existing project by name or creating a
    /// local project record without an operation. Repositories with a blank or over-long name, or a
    /// source key already queued or known, are skipped.
    /// </summary>
    public void QueueImports(string remoteDevice, IEnumerable<GitRepository> repositories) {
        lock (gate) {
            foreach (var repository in repositories) {
                if (string.IsNullOrWhiteSpace(repository.Name) || repository.Name.Trim().Length > 120) continue;
                var key = SourceKey(remoteDevice, repository.Id);
                if (cache.Imports.Any(i => i.SourceKey == key)
                    || cache.Documents.Any(d => d.Kind == "source" && d.Data?["source_key"]?.GetValue<string>() == key)) continue;
                var name = repository.Name.Trim();
                var existing = All("project").FirstOrDefault(p => NameKey(p["name"]!.GetValue<string>()) == NameKey(name));
                var id = existing?["id"]?.GetValue<string>() ?? Guid.NewGuid().ToString();
                if (existing is null) Record("project", id).Data = new JsonObject { ["id"] = id, ["name"] = name };
                // Provisional marks an import whose project exists only locally; it also applies
                // when an earlier pending provisional import in this batch created the same
                // project.
                cache.Imports.Add(new TaskImportSource { SourceKey = key, Name = name, ProjectId = id,
                    Provisional = existing is null || cache.Imports.Any(i => i.Pending && i.Provisional && i.ProjectId == id) });
            }
            Save();
        }
        Changed?.Invoke();
    }
    public IReadOnlyList<TaskImportSource> PendingImports() {
        lock (gate) return [.. cache.Imports.Where(i => i.Pending).Select(Clone)];
    }
    /// <summary>
    /// Provisional imports are always ready; others wait until their project has no queued
    /// creation, meaning no operation with base version 0 that isn't a deletion.
    /// </summary>
    public IReadOnlyList<TaskImportSource> ReadyImports() {
        lock (gate) return [.. cache.Imports.Where(i => i.Pending && (i.Provisional
            || !cache.Operations.Any(o => o.Kind == "project" && o.Id == i.ProjectId && o.BaseVersion == 0 && !o.Deleted))).Select(Clone)];
    }
    /// <summary>
    /// Applies the server's changes, then settles each sent import by its returned source document.
    /// An import without a matching source document stays pending.
    /// </summary>
    public void ApplyImports(IReadOnlyList<TaskImportSource> sent, JsonArray changes) {
        lock (gate) {
            foreach (var change in changes.OfType<JsonObject>()) ApplyChange(change);
            foreach (var item in sent) {
                if (changes.OfType<JsonObject>().FirstOrDefault(c => c["kind"]?.GetValue<string>() == "source"
                    && c["data"]?["source_key"]?.GetValue<string>() == item.SourceKey)?["data"] is not { } result) continue;
                var canonical = result["project_id"]?.GetValue<string>();
                // For provisional imports the server's project id wins: suppressed clears
                // references, and a different id moves local edits and references onto it.
                if (item.Provisional && result["suppressed"]?.GetValue<bool>() == true)
                    RemapProject(item.ProjectId, canonical, suppressed: true);
                else if (item.Provisional && canonical is not null && canonical != item.ProjectId)
                    RemapProject(item.ProjectId, canonical);
                var source = cache.Imports.FirstOrDefault(i => i.SourceKey == item.SourceKey);
                if (source is not null) {
                    source.Pending = false;
                    source.ProjectId = canonical ?? item.ProjectId;
                }
            }
            Save();
        }
        Changed?.Invoke();
    }
    /// <summary>
    /// Moves everything that refers to a provisional project id onto the canonical one. Unsent
    /// operations for the project are rebased onto the canonical record, and tasks, patches and
    /// bases are rewritten. With suppressed, tasks lose the project and the project's edits become
    /// conflicts to review.
    /// </summary>
    private void RemapProject(string provisional, string? canonical, bool suppressed = false) {
        var source = cache.Documents.FirstOrDefault(d => d.Kind == "project" && d.Id == provisional); var ahead = cache.Operations.Where(o => o.Kind == "project" && o.Id == provisional).ToArray();
        // The provisional data is copied onto the canonical record only when local edits exist for
        // it; otherwise the canonical record is left to the server's changes.
        if (canonical is not null && ahead.Length > 0) {
            var document = Record("project", canonical); document.Data = Copy(source?.Data);
            if (document.Data is not null) document.Data["id"] = canonical;
            foreach (var operation in ahead.Where(o => !o.Sent)) {
                // Operations adopt the canonical record's cloud copy and version as their base, so
                // the server checks them against that version.
                operation.Id = canonical; operation.Base = Copy(document.Cloud); operation.BaseVersion = document.Version;
                if (operation.Patch.ContainsKey("id")) operation.Patch["id"] = canonical;
                if (suppressed) {
                    operation.Conflict = true;
                    operation.Error = "This imported project was deleted on another device. Your local edit has been kept for review.";
                    operation.Current = new JsonObject { ["kind"] = "project", ["id"] = canonical,
                        ["version"] = document.Version, ["data"] = null };
                }
            }
        } else if (canonical is null)
            cache.Operations.RemoveAll(o => o.Kind == "project" && o.Id == provisional && !o.Sent);
        // When canonical is null, the unsent project operations were dropped just above; the
        // reference rewrite below still runs.
        foreach (var task in cache.Documents.Where(d => d.Kind == "task" && d.Data?["project_id"]?.GetValue<string>() == provisional))
            task.Data!["project_id"] = suppressed ? null : canonical;
        foreach (var operation in cache.Operations.Where(o => !o.Sent)) {
            if (operation.Kind == "task" && operation.Patch["project_id"]?.GetValue<string>() == provisional)
                operation.Patch["project_id"] = suppressed ? null : canonical;
            if (operation.Base?["project_id"]?.GetValue<string>() == provisional)
                operation.Base["project_id"] = suppressed ? null : canonical;
        }
        // The provisional document is kept while any operation, such as a sent one, still uses its
        // id.
        if (canonical != provisional && !cache.Operations.Any(o => o.Kind == "project" && o.Id == provisional))
            cache.Documents.RemoveAll(d => d.Kind == "project" && d.Id == provisional);
        if (canonical is not null) foreach (var pending in cache.Imports.Where(s => s.ProjectId == provisional)) pending.ProjectId = canonical;
    }
    /// <summary>
    /// Follows the last queued operation of each status while it is a deletion. Example: A deleted
    /// into B, B deleted into C gives C; a cycle stops at the first repeated id.
    /// </summary>
    private string? FinalMigration(string? target) {
        var seen = new HashSet<string>();
        while (target is not null && seen.Add(target)) {
            var final = cache.Operations.LastOrDefault(o => o.Kind == "status" && o.Id == target);
            if (final is not { Deleted: true }) break;
            target = final.MigrationStatusId;
        }
        return target;
    }
    /// <summary>
    /// Records an automatic change of one field: the child operation gets an intent holding the
    /// field's earlier state and a step from the parent's id to the new value, and the parent gets
    /// a rewrite record with the same step id linking back to the child.
    /// </summary>
    private static void AddRewrite(TaskOperation? parent, TaskOperation operation, string field, bool had,
        JsonNode? before, JsonNode? after) {
        if (parent is null) return;
        if (!operation.ReferenceIntents.TryGetValue(field, out var intent))
            operation.ReferenceIntents[field] = intent = new TaskReferenceIntent {
                HadValue = had, Before = before?.DeepClone(), Value = had ? before?.DeepClone() : JsonValue.Create(parent.Id)
            };
        var id = Guid.NewGuid().ToString();
        intent.Steps.Add(new TaskReferenceStep { Id = id, From = JsonValue.Create(parent.Id), To = after?.DeepClone() });
        parent.ReferenceRewrites.Add(new TaskReferenceRewrite { RewriteId = id, OpId = operation.OpId, Kind = operation.Kind,
            Id = operation.Id, Field = field, HadValue = had, Before = before?.DeepClone(), After = after?.DeepClone() });
    }
    private static TaskReferenceIntent CopyIntent(TaskReferenceIntent intent) => new() {
        HadValue = intent.HadValue, Before = intent.Before?.DeepClone(), Value = intent.Value?.DeepClone(),
        Steps = [.. intent.Steps.Select(s => new TaskReferenceStep { Id = s.Id, From = s.From?.DeepClone(), To = s.To?.DeepClone() })]
    };
    /// <summary>
    /// Combines the reference intents of several operations for one item, walking them in queue
    /// order and tracking patched values in current. A field patched without an intent drops any
    /// earlier intent, since the manual value wins.
    /// </summary>
    private static Dictionary<string,TaskReferenceIntent> MergeReferenceIntents(IEnumerable<TaskOperation> operations) {
        var result = new Dictionary<string,TaskReferenceIntent>(); var current = new JsonObject();
        foreach (var operation in operations) foreach (var field in operation.Patch.Select(p => p.Key).Concat(operation.ReferenceIntents.Keys).Distinct()) {
            if (operation.ReferenceIntents.TryGetValue(field, out var raw)) {
                var intent = CopyIntent(raw);
                // An intent without an earlier value, following an earlier patch or intent for the
                // field, is merged into that earlier state by appending only step ids it doesn't
                // already have.
                if (!intent.HadValue && (current.ContainsKey(field) || result.ContainsKey(field))) {
                    var original = result.TryGetValue(field, out var prior) ? CopyIntent(prior)
                        : new TaskReferenceIntent { HadValue = true, Before = current[field]?.DeepClone(), Value = current[field]?.DeepClone() };
                    original.Steps.AddRange(intent.Steps.Where(s => !original.Steps.Any(p => p.Id == s.Id))); intent = original;
                }
                result[field] = intent;
            } else result.Remove(field);
            if (operation.Patch.ContainsKey(field)) current[field] = operation.Patch[field]?.DeepClone();
        }
        return result;
    }
    /// <summary>
    /// Undoes automatic rewrites in reverse order of recording. Records with a rewrite id remove
    /// that step from the intent and replay the remaining steps; other records restore Before only
    /// if the field still holds After, so a later manual value is kept.
    /// </summary>
    private void UndoRewrites(List<TaskReferenceRewrite> rewrites) {
        foreach (var record in rewrites.AsEnumerable().Reverse()) {
            if (record.RewriteId is not null) {
                foreach (var operation in cache.Operations.Where(o => !o.Sent)) if (operation.ReferenceIntents.TryGetValue(record.Field, out var intent)
                    && intent.Steps.Any(s => s.Id == record.RewriteId)) {
                    intent.Steps.RemoveAll(s => s.Id == record.RewriteId);
                    var value = intent.Value?.DeepClone(); var before = intent.Before?.DeepClone(); var had = intent.HadValue;
                    // Example: Value "A" with steps s1 A→B and s2 B→C; undoing s2 replays s1 and
                    // leaves the patch at "B".
                    foreach (var step in intent.Steps) if (JsonNode.DeepEquals(value, step.From)) { value = step.To?.DeepClone(); before = value?.DeepClone(); had = true; }
                    if (record.Field == "migration_status_id") operation.MigrationStatusId = before?.GetValue<string>();
                    else if (had) operation.Patch[record.Field] = before; else operation.Patch.Remove(record.Field);
                    if (intent.Steps.Count == 0) operation.ReferenceIntents.Remove(record.Field);
                }
                continue;
            }
            var current = cache.Operations.FirstOrDefault(o => o.OpId == record.OpId);
            if (current is null || current.Sent) continue;
            if (record.Field == "migration_status_id") {
                if (current.MigrationStatusId == record.After?.GetValue<string>())
                    current.MigrationStatusId = record.Before?.GetValue<string>();
            } else if (JsonNode.DeepEquals(current.Patch[record.Field], record.After)) {
                if (record.HadValue) current.Patch[record.Field] = record.Before?.DeepClone();
                else current.Patch.Remove(record.Field);
            }
        }
        PruneEmptyOperations();
    }
    /// <summary>
    /// Operations that still carry intents with steps named by a live rewrite record are kept, so
    /// the rewrite stays undoable.
    /// </summary>
    private void PruneEmptyOperations() {
        var active = cache.Operations.SelectMany(o => o.ReferenceRewrites).Select(r => r.RewriteId).Where(id => id is not null).ToHashSet();
        cache.Operations.RemoveAll(o => !o.Sent && !o.Deleted && !o.Conflict && o.Error is null
            && o.Patch.Count == 0 && !o.ReferenceIntents.Values.Any(intent => intent.Steps.Any(step => active.Contains(step.Id))));
    }
    /// <summary>
    /// After a deletion is discarded, tasks that pointed at the item get the field recomputed: the
    /// cloud value, overridden by the last queued patch value, then passed through queued status
    /// deletions, or cleared for a project queued for deletion.
    /// </summary>
    private void RestoreReferences(string kind, string id) {
        if (kind is not ("project" or "status")) return;
        var field = kind == "project" ? "project_id" : "status_id";
        foreach (var task in cache.Documents.Where(d => d.Kind == "task" && d.Data is not null)) {
            var cloudReference = task.Cloud?[field];
            JsonNode? reference = cloudReference?.DeepClone() ?? task.Data![field]?.DeepClone();
            foreach (var operation in cache.Operations.Where(o => o.Kind == "task" && o.Id == task.Id))
                if (operation.Patch.ContainsKey(field)) reference = operation.Patch[field]?.DeepClone();
            if (kind == "status") reference = JsonValue.Create(FinalMigration(reference?.GetValue<string>()));
            else if (cache.Operations.Any(o => o.Kind == kind && o.Deleted && o.Id == reference?.GetValue<string>())) reference = null;
            if (cloudReference?.GetValue<string>() == id || reference?.GetValue<string>() == id || task.Data![field]?.GetValue<string>() == id)
                task.Data![field] = reference;
        }
    }
    /// <summary>
    /// A status edit that sets is_default or is_quick_complete clears those flags on other statuses
    /// on the server. A queued deletion of such a status is rebased onto that effect when it
    /// matches the base with the flags cleared, and the version moved one step.
    /// </summary>
    private void ConfirmStatusEffect(TaskOperation cause, JsonObject effect) {
        if (cause.Kind != "status" || cause.Deleted || effect["kind"]?.GetValue<string>() != "status"
            || effect["data"] is not JsonObject after) return;
        foreach (var operation in cache.Operations.Where(o => o.Kind == "status" && o.Id == effect["id"]?.GetValue<string>()
                && o.Deleted && !o.Sent && !o.Conflict && o.Error is null && o.Base is not null)) {
            var expected = Copy(operation.Base)!; var changed = false;
            foreach (var property in new[] { "is_default", "is_quick_complete" }) if (cause.Patch[property]?.GetValue<bool>() == true) {
                expected[property] = false; changed = true;
            }
            var version = effect["version"]!.GetValue<long>();
            // For the four seeded status ids, a deletion with base version 0 also accepts version
            // 2.
            var replayedAfterCrash = operation.BaseVersion == 0 && version == 2
                && new[] { "todo", "in_progress", "testing", "done" }.Contains(operation.Id);
            if (changed && (version == operation.BaseVersion + 1 || replayedAfterCrash) && JsonNode.DeepEquals(expected, after)) {
                operation.Base = Copy(after);
                operation.BaseVersion = version;
            }
        }
    }
    /// <summary>
    /// Holds an unsent operation back while what it depends on is unfinished. That covers rewrite
    /// records still held by another operation, a sent status deletion that migrates into this one,
    /// a migration target or task reference with a queued non-delete operation, and a task project
    /// with a pending import.
    /// </summary>
    private bool BlockedReferences(TaskOperation operation) {
        if (operation.Sent) return false;
        if (cache.Operations.Any(p => p.ReferenceRewrites.Any(r => r.OpId == operation.OpId || (r.Kind == operation.Kind && r.Id == operation.Id)))) return true;
        if (operation.Kind == "status" && operation.Deleted
            && cache.Operations.Any(p => p.Kind == "status" && p.Deleted && p.Sent && p.MigrationStatusId == operation.Id)) return true;
        if (operation.Kind == "status" && operation.Deleted && operation.MigrationStatusId is { } target
            && cache.Operations.Any(o => o.Kind == "status" && o.Id == target && !o.Deleted)) return true;
        if (operation.Kind != "task" || operation.Deleted) return false;
        var result = Apply(operation.Base, operation.Patch);
        foreach (var (kind, field) in new[] { ("project", "project_id"), ("status", "status_id") }) {
            var id = result[field]?.GetValue<string>();
            if (id is not null && cache.Operations.Any(o => o.Kind == kind && o.Id == id && !o.Deleted)) return true;
            if (kind == "project" && cache.Imports.Any(i => i.Pending && i.ProjectId == id)) return true;
        }
        return false;
    }
    /// <summary>
    /// Picks the first clean operation that is first in the queue for its item and not blocked.
    /// Sent is saved before returning, so later edits to the item queue behind it instead of
    /// changing what is being uploaded.
    /// </summary>
    public TaskOperation? NextOperation() {
        lock (gate) {
            var next = cache.Operations.FirstOrDefault(o => !o.Conflict && o.Error is null
                && !cache.Operations.TakeWhile(p => p != o).Any(p => p.Kind == o.Kind && p.Id == o.Id)
                && !BlockedReferences(o));
            if (next is null) return null;
            next.Sent = true;
            Save();
            return Clone(next);
        }
    }
    /// <summary>
    /// Matches the server result by op_id; unknown ids are ignored. A rejected or conflicting
    /// operation stays queued as sent, blocking later operations for the item until Resolve or
    /// RetryInvalid.
    /// </summary>
    public void ApplyResult(JsonObject result) {
        lock (gate) {
            var operation = cache.Operations.FirstOrDefault(o => o.OpId == result["op_id"]?.GetValue<string>());
            if (operation is null) return;
            if (result["status"]?.GetValue<string>() != "applied") {
                operation.Conflict = result["status"]?.GetValue<string>() == "conflict";
                operation.Current = Copy(result["current"]?.AsObject());
                operation.Error = result["error"]?.GetValue<string>() ?? (operation.Conflict ? "Concurrent changes need your choice." : "Could not upload this change.");
                Save();
            } else {
                // The applied operation is removed before ApplyChange, so the next queued
                // operation is rebased instead of waiting for this result.
                cache.Operations.Remove(operation);
                if (result["change"] is JsonObject change) ApplyChange(change);
                if (result["effects"] is JsonArray effects) foreach (var effect in effects.OfType<JsonObject>()) {
                    ConfirmStatusEffect(operation, effect);
                    ApplyChange(effect);
                }
                var record = Record(operation.Kind, operation.Id);
                // Only the next unsent change for the item is rebased onto the confirmed server
                // copy; one that ApplyChange flagged a conflict keeps its base for Resolve.
                if (cache.Operations.FirstOrDefault(o => o.Kind == operation.Kind && o.Id == operation.Id) is { Sent: false, Conflict: false } replacement) {
                    replacement.BaseVersion = record.Version;
                    replacement.Base = Copy(record.Cloud);
                }
                PruneEmptyOperations();
                Save();
            }
        }
        Changed?.Invoke();
    }
    /// <summary>
    /// Applies one server version to a record and rebases queued local operations on it. Versions
    /// older than the stored one are ignored; an equal version is applied again.
    /// </summary>
    private void ApplyChange(JsonObject change) {
        var kind = change["kind"]!.GetValue<string>(); var id = change["id"]!.GetValue<string>();
        var document = Record(kind, id);
        var version = change["version"]!.GetValue<long>();
        if (version < document.Version) return;
        document.Version = version; document.Cloud = Copy(change["data"]?.AsObject());
        var ahead = cache.Operations.Where(o => o.Kind == kind && o.Id == id).ToArray();
        // With no local operations the local view simply becomes the cloud copy.
        if (ahead.Length == 0) { document.Data = Copy(document.Cloud); return; }
        // While the first operation is in flight, the cloud copy is updated but rebasing waits for
        // its result; a conflicted one just refreshes its Current.
        if (ahead[0].Sent) {
            if (ahead[0].Conflict) ahead[0].Current = Copy(change);
            return;
        }
        var rebased = Copy(document.Cloud);
        foreach (var operation in ahead) {
            // A field conflicts only when the cloud changed it away from both the base and the
            // local value. Example: base "A", local "B", cloud "C" conflicts; cloud "B" does not.
            var conflict = rebased is null && operation.Base is not null;
            if (operation.Deleted && !JsonNode.DeepEquals(operation.Base, rebased)) conflict = true;
            foreach (var field in operation.Patch)
                if (operation.Base is not null && !JsonNode.DeepEquals(operation.Base[field.Key], rebased?[field.Key])
                    && !JsonNode.DeepEquals(field.Value, rebased?[field.Key])) conflict = true;
            // Stopping here leaves Data as the local view and later operations on their old bases
            // until the conflict is resolved.
            if (conflict) { operation.Conflict = true; operation.Current = Copy(change);
                operation.Error = "Concurrent changes need your choice."; return; }
            operation.BaseVersion = version; operation.Base = Copy(rebased);
            rebased = operation.Deleted ? null : Apply(rebased, operation.Patch);
        }
        document.Data = rebased;
    }
    /// <summary>
    /// Recovering stays true across pages that started from cursor 0 or a recovery; the last page
    /// marks the cache loaded and stamps the pull time in Unix milliseconds.
    /// </summary>
    public void ApplyPull(JsonObject reply) {
        lock (gate) {
            foreach (var change in reply["changes"]!.AsArray().OfType<JsonObject>()) ApplyChange(change);
            cache.Recovering = reply["has_more"]?.GetValue<bool>() == true && (cache.Cursor == 0 || cache.Recovering);
            cache.Cursor = reply["cursor"]!.GetValue<long>();
            if (reply["has_more"]?.GetValue<bool>() != true) {
                cache.Loaded = true; cache.LastPull = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            }
            Save();
        }
        Changed?.Invoke();
    }
    /// <summary>
    /// Drops every document without a queued operation and resets the cursor, so the next pulls
    /// rebuild the cache from scratch.
    /// </summary>
    public void BeginRecovery() {
        lock (gate) {
            cache.Documents.RemoveAll(d => !cache.Operations.Any(o => o.Kind == d.Kind && o.Id == d.Id));
            cache.Cursor = 0; cache.Recovering = true; cache.Loaded = false; Save();
        }
        Changed?.Invoke();
    }
    /// <summary>
    /// Settles a conflict or error by keeping local edits or taking the cloud version. With the
    /// cloud kept, only local edits to fields the cloud did not also change survive. Throws if the
    /// op id is not queued.
    /// </summary>
    public void Resolve(string opId, bool keepLocal) {
        lock (gate) {
            var operation = cache.Operations.First(o => o.OpId == opId);
            var document = Record(operation.Kind, operation.Id);
            var local = Copy(document.Data);
            var ahead = cache.Operations.Where(o => o.Kind == operation.Kind && o.Id == operation.Id).ToArray();
            // Current with null data means the item was deleted on the server.
            var cloudDeleted = operation.Current is { } currentVersion && currentVersion["data"] is null;
            if (keepLocal && operation.Kind != "task" && cloudDeleted)
                throw new ArgumentException("Deleted projects and statuses cannot be restored. Create a new item instead.");
            if (operation.Current is not null) {
                document.Cloud = Copy(operation.Current["data"]?.AsObject());
                document.Version = operation.Current["version"]!.GetValue<long>();
            }
            cache.Operations.RemoveAll(o => o.Kind == operation.Kind && o.Id == operation.Id);
            var affected = ahead.SelectMany(o => o.ReferenceRewrites).ToList();
            // Discarding a local deletion of an item that still exists undoes the task rewrites it
            // caused.
            if (!keepLocal && ahead.Last().Deleted && document.Cloud is not null) {
                UndoRewrites(affected);
                RestoreReferences(operation.Kind, operation.Id);
            }
            document.Data = Copy(document.Cloud);
            if (document.Cloud is not null) {
                JsonObject? recovered = Copy(document.Cloud)!;
                var discardedReferences = new HashSet<string>();
                foreach (var pending in ahead) {
                    // Keeping a local deletion makes recovered null, so EditCore queues the
                    // deletion again.
                    if (pending.Deleted) { if (keepLocal) recovered = null; continue; }
                    var selected = new JsonObject();
                    foreach (var edit in pending.Patch) {
                        // True when the cloud changed the field away from both the base and the
                        // local value, which is a conflict.
                        var localOnly = !JsonNode.DeepEquals(pending.Base?[edit.Key], recovered?[edit.Key])
                            && !JsonNode.DeepEquals(edit.Value, recovered?[edit.Key]);
                        if (keepLocal || !localOnly) {
                            selected[edit.Key] = edit.Value?.DeepClone();
                            discardedReferences.Remove(edit.Key);
                        } else discardedReferences.Add(edit.Key);
                    }
                    if (!keepLocal) foreach (var reference in pending.ReferenceIntents) {
                        var (field, intent) = reference;
                        if (pending.Patch.ContainsKey(field)) continue;
                        // An automatic rewrite is discarded when the cloud changed its field away
                        // from both the base and the value the rewrite replaced.
                        if (intent.HadValue && !JsonNode.DeepEquals(pending.Base?[field], recovered?[field])
                            && !JsonNode.DeepEquals(intent.Before, recovered?[field])) discardedReferences.Add(field);
                    }
                    recovered = Apply(recovered, selected);
                }
                // Requeues the difference between the cloud copy and the recovered value as a
                // fresh operation on the new version.
                EditCore(operation.Kind, operation.Id, recovered, ahead.Last().MigrationStatusId);
                var replacement = cache.Operations.LastOrDefault(o => o.Kind == operation.Kind && o.Id == operation.Id);
                var active = cache.Operations.SelectMany(o => o.ReferenceRewrites).Select(r => r.RewriteId).ToHashSet();
                // Surviving intents must either be backed by the new patch or hold steps that a
                // live rewrite record still points to.
                var references = recovered is null ? ahead.Last().ReferenceIntents : MergeReferenceIntents(ahead)
                    .Where(p => !discardedReferences.Contains(p.Key)
                        && (replacement?.Patch.ContainsKey(p.Key) == true || p.Value.Steps.Any(s => active.Contains(s.Id))))
                    .ToDictionary(p => p.Key, p => p.Value);
                if (replacement is null && references.Count > 0 && recovered is not null)
                    cache.Operations.Add(replacement = new TaskOperation { Kind = operation.Kind, Id = operation.Id, BaseVersion = document.Version,
                        Base = Copy(document.Cloud), Patch = Difference(document.Cloud, recovered) });
                if (replacement is not null) {
                    replacement.ReferenceIntents = references;
                    // A re-queued deletion takes over the rewrite records so they can still be
                    // undone later.
                    if (keepLocal && recovered is null) replacement.ReferenceRewrites = affected;
                }
            } else if (keepLocal) {
                // The item existed on the server and is now gone; only a task can be kept, as a
                // copy with a new id.
                if (operation.Base is not null || cloudDeleted) {
                    if (operation.Kind != "task") throw new ArgumentException("Deleted projects and statuses cannot be restored. Create a new item instead.");
                    if (local is not null) {
                        var copy = Guid.NewGuid().ToString();
                        local["id"] = copy;
                        EditCore("task", copy, local);
                    }
                } else EditCore(operation.Kind, operation.Id, local, ahead.Last().MigrationStatusId);
            }
            PruneEmptyOperations();
            Save();
        }
        Changed?.Invoke();
    }
    /// <summary>
    /// A new op id makes the server see a new submission; clearing Sent and Error puts the
    /// operation back into the queue.
    /// </summary>
    public void RetryInvalid(string opId) {
        lock (gate) {
            var operation = cache.Operations.First(o => o.OpId == opId);
            operation.Sent = false; operation.OpId = Guid.NewGuid().ToString(); operation.Error = null; Save();
        }
        Changed?.Invoke();
    }
    public void RejectOversized(string opId) {
        // The operation stays queued with an error, so later changes to the item wait until it is
        // retried or resolved.
        lock (gate) { cache.Operations.First(o => o.OpId == opId).Error = "This change is too large. Shorten its title or notes and try again."; Save(); }
        Changed?.Invoke();
    }
}
