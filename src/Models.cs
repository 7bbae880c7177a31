/*
 * Plain data classes for a locally cached task list, its queued task operations and its import
 * sources; only TaskOperation has behaviour. A TaskCache owns the documents, operations and
 * imports, and each TaskOperation holds a patch against a base version and builds its own JSON
 * payload through Wire.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace DrariLia.Core;

public sealed class TaskReferenceStep{public JsonNode? From{get;set;}public JsonNode? To{get;set;}public string Id{get;set;}="";}

public sealed class TaskReferenceIntent{public bool HadValue{get;set;}public JsonNode? Before{get;set;}public JsonNode? Value{get;set;}public List<TaskReferenceStep> Steps{get;set;}=new();}

public sealed class TaskOperation {
 /// <summary>
 /// Defaults to a new GUID string for each instance, so operations created without an explicit id
 /// still get distinct ones.
 /// </summary>
 public string OpId { get; set; } = Guid.NewGuid().ToString();

 public string Kind { get; set; } = "";

 public string Id { get; set; } = "";

 public long BaseVersion { get; set; }

 public JsonObject? Base { get; set; }

 public JsonObject Patch { get; set; } = new();

 public List<TaskReferenceRewrite> ReferenceRewrites { get; set; } = new();

 public Dictionary<string, TaskReferenceIntent> ReferenceIntents { get; set; } = new();

 public bool Deleted { get; set; }

 public string? MigrationStatusId { get; set; }

 public bool Sent { get; set; }

 public string? Error { get; set; }

 public JsonObject? Current { get; set; }

 public bool Conflict { get; set; }

 /// <summary>
 /// Builds the outgoing object with snake_case keys, deep-cloning Base and Patch because a JsonNode
 /// can have only one parent. Reference data, Sent, Error, Current and Conflict are not included.
 /// </summary>
 public JsonObject Wire() => new()
 {
 ["op_id"] = OpId,
 ["kind"] = Kind,
 ["id"] = Id,
 ["base_version"] = BaseVersion,
 ["base"] = Base?.DeepClone(),
 ["patch"] = Patch.DeepClone(),
 ["deleted"] = Deleted,
 ["migration_status_id"] = MigrationStatusId
 };
}

public sealed class TaskImportSource {
 public string SourceKey { get; set; } = "";

 public string Name { get; set; } = "";

 public string ProjectId { get; set; } = "";

 public bool Provisional { get; set; }

 public bool Cancelled { get; set; }

 /// <summary>
 /// A new import source starts out pending.
 /// </summary>
 public bool Pending { get; set; } = true;
}

public sealed class TaskCache {
 public string Scope { get; set; } = "";

 public List<TaskDocument> Documents { get; set; } = new();

 public List<TaskOperation> Operations { get; set; } = new();

 public long Cursor { get; set; }

 public bool Recovering { get; set; }

 public bool Loaded { get; set; }

 public long? LastPull { get; set; }

 public List<TaskImportSource> Imports { get; set; } = new();
}
