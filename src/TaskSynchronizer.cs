/*
 * Synchronizes local task documents with a server through ITaskTransport. Each run first uploads
 * ready imports and queued operations, and a pulling run then pages server changes in by cursor. A
 * one-slot semaphore lets one run proceed at a time. A pull waits for its turn, a push-only call
 * is skipped when the gate is taken, and refreshRequested folds overlapping pulls into one. Busy,
 * Activity, Error and the request counters report progress, and Changed fires as they move.
 */
namespace DrariLia.Core;

using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

public sealed class TaskSynchronizer
{
    TaskDocuments documents;
    ITaskTransport transport;
    readonly SemaphoreSlim gate = new(1, 1);
    int refreshRequested;

    public TaskSynchronizer(TaskDocuments documents, ITaskTransport transport)
    {
        this.documents = documents;
        this.transport = transport;
        Activity = "";
    }

    public bool Busy { get; private set; }
    public string? Error { get; private set; }
    public event Action? Changed;
    public string Activity { get; private set; }
    public int PullRequests { get; private set; }
    public int PushRequests { get; private set; }

    public async Task Synchronize(bool pull, CancellationToken cancellation = default)
    {
        // A pull requested while another is queued or running returns at once. The flag is cleared
        // in finally, or when waiting fails, so a later pull can run.
        if (pull && Interlocked.CompareExchange(ref refreshRequested, 1, 0) != 0) return;
        try
        {
            // A push-only call tries the gate without waiting and returns if another run holds it.
            if (pull) await gate.WaitAsync(cancellation);
            else if (!await gate.WaitAsync(0, cancellation)) return;
        }
        catch
        {
            if (pull) Interlocked.Exchange(ref refreshRequested, 0);
            throw;
        }
        try
        {
            Busy = true; Error = null;
            Activity = "Uploading local changes…";
            Changed?.Invoke();
            var sent = 0;
            // Caps each run at 500 sends or rejections, so the upload loop ends even if the
            // documents keep yielding work.
            while (sent < 500)
            {
                cancellation.ThrowIfCancellationRequested();
                // Imports go first, in batches of 50, and continue rechecks for imports before any
                // operation is sent.
                var imports = documents.ReadyImports().Take(50).ToArray();
                if (imports.Length > 0)
                {
                    var sources = new JsonArray(imports.Select(s =>
                        (JsonNode)new JsonObject { ["source_key"] = s.SourceKey, ["name"] = s.Name }).ToArray());
                    var request = new JsonObject { ["sources"] = sources };
                    if (Encoding.UTF8.GetByteCount(request.ToJsonString()) > 65_536)
                        throw new IOException("These project names exceed the import size limit.");
                    var response = await transport.Request("/v1/tasks/import", request, cancellation);
                    documents.ApplyImports(imports, response["changes"]!.AsArray());
                    sent += 1;
                    continue;
                }
                cancellation.ThrowIfCancellationRequested();
                var operation = documents.NextOperation();
                if (operation is null) break;
                var wire = new JsonObject { ["operations"] = new JsonArray(operation.Wire()) };
                // An operation whose push body exceeds 262,144 bytes is passed to RejectOversized
                // instead of being sent, and still counts toward the 500.
                if (Encoding.UTF8.GetByteCount(wire.ToJsonString()) > 262_144)
                {
                    documents.RejectOversized(operation.OpId);
                    sent += 1;
                    continue;
                }
                PushRequests += 1;
                var pushResponse = await transport.Request("/v1/tasks/push", wire, cancellation);
                var results = pushResponse["results"]!.AsArray().OfType<JsonObject>().ToArray();
                // The push is confirmed only if some result echoes this operation's op_id.
                // Otherwise the throw ends the run with Error set and none of the results applied.
                if (!results.Any(r => r["op_id"]?.GetValue<string>() == operation.OpId))
                    throw new IOException("Task upload was not confirmed. The change is saved for retry.");
                foreach (var result in results) documents.ApplyResult(result);
                sent += 1;
            }
            if (pull)
            {
                Activity = documents.Loaded ? "Refreshing…" : "Loading Tasks…";
                Changed?.Invoke();
                var recovered = false;
                // Paging ends when has_more is not true, and at most 10,000 pages are fetched.
                for (var page = 0; page < 10_000; page += 1)
                {
                    PullRequests += 1;
                    var recovery = documents.Recovering ? "1" : "0";
                    var response = await transport.Request($"/v1/tasks/pull?after={documents.Cursor}&limit=200&recovery={recovery}", null, cancellation);
                    // The first reset_required switches the documents into recovery, and the next
                    // page request then sends recovery=1. A second reset in the same run throws.
                    if (response["reset_required"]?.GetValue<bool>() == true)
                    {
                        if (recovered) throw new IOException("Task history is unavailable. Please refresh again.");
                        documents.BeginRecovery();
                        recovered = true;
                        Activity = "Recovering task history…";
                        Changed?.Invoke();
                        continue;
                    }
                    var previous = documents.Cursor;
                    documents.ApplyPull(response);
                    if (response["has_more"]?.GetValue<bool>() != true) break;
                    // A page that reports more data but does not advance the cursor would repeat
                    // forever, so the run aborts instead.
                    if (documents.Cursor <= previous)
                        throw new IOException("Could not continue Tasks sync. Your local changes are safe.");
                }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { Error = ex.Message; }
        finally
        {
            // Runs on success, error and cancellation alike, so a cancelled run still clears Busy,
            // frees the pull flag and releases the gate.
            Busy = false; Activity = "";
            if (pull) Interlocked.Exchange(ref refreshRequested, 0);
            gate.Release();
            Changed?.Invoke();
        }
    }
}
