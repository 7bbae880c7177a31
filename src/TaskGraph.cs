/*
 * Two data holders: TaskDocument carries a kind, id, version and optional JSON objects, and
 * TaskReferenceRewrite records one field of an item with its before and after JSON values.
 */
using System.Text.Json.Nodes;

namespace DrariLia.Core;

public sealed class TaskDocument
{
    public string Kind { get; set; } = "";
    public string Id { get; set; } = "";
    public long Version { get; set; }
    public JsonObject? Cloud { get; set; }
    public JsonObject? Data { get; set; }
}

public sealed class TaskReferenceRewrite
{
    public string Kind { get; set; } = "";
    public string Id { get; set; } = "";
    public string OpId { get; set; } = "";
    public string Field { get; set; } = "";
    public string? RewriteId { get; set; }
    public bool HadValue { get; set; }
    public JsonNode? Before { get; set; }
    public JsonNode? After { get; set; }
}
