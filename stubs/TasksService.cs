// Stand-in for the tasks service behind ITaskTransport. A small working replacement: it starts with
// the four statuses every device seeds and keeps the items pushed to it with their versions and a
// change log that pull pages through, asks for recovery when a cursor lies beyond that log, merges
// stale changes field by field and reports conflicts, and turns repository imports into projects.
using System.Text.Json.Nodes;
using System.Web;
using DrariLia.Core;

namespace DrariLia.Stubs;

public sealed class TasksService : ITaskTransport
{
    readonly object gate = new();
    readonly Dictionary<(string Kind, string Id), (long Version, JsonObject? Data)> items = [];
    readonly List<JsonObject> log = [];

    /// <summary>Devices seed these statuses at version 0 as already held here, so edits to them
    /// merge onto them and a pull from cursor 0 returns them.</summary>
    public TasksService()
    {
        foreach (var (id, name, color, order) in new[] { ("todo", "To do", "gray", 0), ("in_progress", "In progress", "blue", 1),
                                                       ("testing", "Testing", "yellow", 2), ("done", "Done", "green", 3) })
        {
            items[("status", id)] = (0, new JsonObject { ["id"] = id, ["name"] = name, ["color"] = color, ["order"] = order,
                ["is_completed"] = id == "done", ["is_default"] = id == "todo", ["is_quick_complete"] = id == "done" });
            log.Add(Change("status", id));
        }
    }

    public Task<JsonObject> Request(string path, JsonObject body, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        var url = new Uri(new Uri("https://tasks.test"), path);
        JsonObject reply;
        lock (gate)
            reply = url.AbsolutePath switch
            {
                "/v1/tasks/push" => new JsonObject { ["results"] = new JsonArray([.. body["operations"]!.AsArray().Select(o => (JsonNode)Push(o!.AsObject()))]) },
                "/v1/tasks/pull" => Pull(HttpUtility.ParseQueryString(url.Query)),
                "/v1/tasks/import" => new JsonObject { ["changes"] = new JsonArray([.. body["sources"]!.AsArray().SelectMany(s => Import(s!.AsObject()))]) },
                _ => throw new IOException("Unknown tasks service request.")
            };
        // The reply crosses as JSON text, as it would over the network.
        return Task.FromResult(JsonNode.Parse(reply.ToJsonString())!.AsObject());
    }

    JsonObject Change(string kind, string id) => new()
    {
        ["kind"] = kind, ["id"] = id, ["version"] = items[(kind, id)].Version, ["data"] = items[(kind, id)].Data?.DeepClone()
    };

    JsonObject Store(string kind, string id, JsonObject? data)
    {
        var version = items.TryGetValue((kind, id), out var current) ? current.Version + 1 : 1;
        items[(kind, id)] = (version, data);
        log.Add(Change(kind, id));
        return Change(kind, id);
    }

    JsonObject Push(JsonObject operation)
    {
        string kind = operation["kind"]!.GetValue<string>(), id = operation["id"]!.GetValue<string>();
        var baseVersion = operation["base_version"]!.GetValue<long>();
        var based = operation["base"] as JsonObject; var patch = operation["patch"]!.AsObject();
        var deleted = operation["deleted"]?.GetValue<bool>() == true;
        var (version, data) = items.GetValueOrDefault((kind, id));
        // A change on the stored version applies as it is. An older one merges field by field: a
        // field conflicts only where the stored value differs from both the base and the patch,
        // and a deletion conflicts where the data differs from its base.
        var conflict = baseVersion > version || baseVersion < version && (deleted
            ? !JsonNode.DeepEquals(data, based)
            : data is null || patch.Any(field => !JsonNode.DeepEquals(data[field.Key], based?[field.Key]) && !JsonNode.DeepEquals(data[field.Key], field.Value)));
        if (conflict) return new() { ["op_id"] = operation["op_id"]!.GetValue<string>(), ["status"] = "conflict", ["current"] = items.ContainsKey((kind, id)) ? Change(kind, id) : new JsonObject { ["kind"] = kind, ["id"] = id, ["version"] = 0, ["data"] = null } };
        JsonObject? next = null;
        if (!deleted)
        {
            next = data?.DeepClone().AsObject() ?? [];
            foreach (var field in patch) next[field.Key] = field.Value?.DeepClone();
        }
        return new() { ["op_id"] = operation["op_id"]!.GetValue<string>(), ["status"] = "applied", ["change"] = Store(kind, id, next) };
    }

    JsonObject Pull(System.Collections.Specialized.NameValueCollection query)
    {
        var after = int.Parse(query["after"] ?? "0"); var limit = Math.Clamp(int.Parse(query["limit"] ?? "200"), 1, 1000);
        // A cursor this log never gave out (from another service) cannot be continued: the device
        // reloads from 0 with a recovery pull.
        if (after > log.Count && query["recovery"] != "1") return new() { ["reset_required"] = true };
        var page = log.Skip(after).Take(limit).Select(c => (JsonNode)c.DeepClone()).ToArray();
        return new() { ["changes"] = new JsonArray(page), ["cursor"] = after + page.Length, ["has_more"] = after + page.Length < log.Count };
    }

    /// <summary>A source gets the live project of the same name, or a new one.</summary>
    IEnumerable<JsonNode> Import(JsonObject source)
    {
        var key = source["source_key"]!.GetValue<string>(); var name = source["name"]!.GetValue<string>().Trim();
        if (items.TryGetValue(("source", key), out var known))
            return [Change("project", known.Data!["project_id"]!.GetValue<string>()), Change("source", key)];
        var project = items.FirstOrDefault(i => i.Key.Kind == "project" && i.Value.Data?["name"]?.GetValue<string>() is { } existing
            && TaskDocuments.NameKey(existing) == TaskDocuments.NameKey(name)).Key.Id;
        var changes = new List<JsonNode>();
        if (project is null)
        {
            project = Guid.NewGuid().ToString();
            changes.Add(Store("project", project, new JsonObject { ["id"] = project, ["name"] = name }));
        }
        else changes.Add(Change("project", project));
        changes.Add(Store("source", key, new JsonObject { ["source_key"] = key, ["project_id"] = project }));
        return changes;
    }
}
