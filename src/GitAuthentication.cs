/*
 * Bridges SSH password prompts from a helper process to an asynchronous authentication callback.
 * GitAskPassSession puts the helper and a fresh pipe name into the child's environment, then
 * serves one prompt per pipe connection, forwarding it as an authPrompt message and writing the
 * answer back. GitAuthenticationRelay matches authResponse messages to waiting Ask calls by prompt
 * and request ID.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace DrariLia.Core;

public sealed class GitAskPassSession : IDisposable
{
    private readonly CancellationTokenSource lifetime;
    private readonly CancellationTokenSource operation;
    private readonly Task listener;
    public bool Cancelled { get; private set; }

    public GitAskPassSession(ProcessStartInfo info, string helper, string requestID,
        GitAuthenticationHandler authenticate, CancellationTokenSource operation)
    {
        this.operation = operation;
        // Linked to the operation, so cancelling either one stops the listener, while Dispose
        // cancels only this source and leaves the operation running.
        lifetime = CancellationTokenSource.CreateLinkedTokenSource(operation.Token);
        string pipe = Guid.NewGuid().ToString("N");
        info.Environment["SSH_ASKPASS"] = helper;
        info.Environment["DRARILIA_ASKPASS_PIPE"] = pipe;
        listener = Listen(pipe, requestID, authenticate);
    }

    private async Task Listen(string name, string requestID, GitAuthenticationHandler authenticate)
    {
        try
        {
            // A new single-instance server is created after each exchange, so every helper
            // invocation gets its own connection and prompt.
            while (!lifetime.IsCancellationRequested)
            {
                using NamedPipeServerStream pipe = new(name, PipeDirection.InOut, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await pipe.WaitForConnectionAsync(lifetime.Token);
                using StreamReader reader = new(pipe, Encoding.UTF8, false, 1024, true);
                using StreamWriter writer = new(pipe, new UTF8Encoding(false), 1024, true) { AutoFlush = true };
                string line = await reader.ReadLineAsync(lifetime.Token) ?? "";
                // The request line is capped before it is deserialized, and the exception reaches
                // the general catch, which cancels the operation.
                if (line.Length > 16000) throw new IOException("The SSH authentication prompt is too long.");
                string prompt = JsonSerializer.Deserialize<string>(line) ?? "";
                GitWire request = new() { Op = "authPrompt", RequestID = requestID, PromptID = Guid.NewGuid().ToString(), Prompt = prompt };
                string? secret = await authenticate(request, lifetime.Token);
                // A null, overlong or multi-line secret ends the session and marks it cancelled,
                // since a line break would split the one-line reply.
                if (secret is null || secret.Length > 8192 || secret.IndexOfAny(['\0', '\r', '\n']) >= 0)
                {
                    Cancelled = true;
                    operation.Cancel();
                    return;
                }
                await writer.WriteLineAsync(JsonSerializer.Serialize(secret).AsMemory(), lifetime.Token);
            }
        }
        catch (OperationCanceledException) { }
        catch { Cancelled = true; operation.Cancel(); }
    }

    public void Dispose()
    {
        lifetime.Cancel();
        // The token source is disposed only after the listener finishes, because the listener
        // still reads its token until then.
        listener.ContinueWith(_ => lifetime.Dispose(), TaskScheduler.Default);
    }
}

public sealed class GitAuthenticationRelay
{
    private readonly object gate = new();
    private readonly Dictionary<string, (string? Request, TaskCompletionSource<string?> Result)> pending = [];

    public async Task<string?> Ask(GitWire prompt, Func<GitWire, Task> send, CancellationToken cancel)
    {
        if (prompt.PromptID is null) return null;
        TaskCompletionSource<string?> result = new(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registering before sending means a response that arrives during send still finds its
        // entry; Add throws on a duplicate prompt ID.
        lock (gate) pending.Add(prompt.PromptID, (prompt.RequestID, result));
        try
        {
            await send(prompt);
            return await result.Task.WaitAsync(cancel);
        }
        finally { lock (gate) pending.Remove(prompt.PromptID); }
    }

    public void Receive(GitWire response)
    {
        lock (gate)
        {
            // Responses with the wrong op, an unknown prompt or a mismatched request ID are
            // dropped, leaving Ask waiting.
            if (response.Op != "authResponse" || response.PromptID is null ||
                !pending.TryGetValue(response.PromptID, out var item) || item.Request != response.RequestID) return;
            if (response.Secret is not null && (response.Secret.Length > 8192 || response.Secret.IndexOfAny(['\0', '\r', '\n']) >= 0)) return;
            // TrySetResult ignores a second response for the same prompt, and an explicit cancel
            // yields null.
            item.Result.TrySetResult(response.Cancelled == true ? null : response.Secret);
        }
    }
}
