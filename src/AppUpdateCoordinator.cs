/*
 * Runs at most one update check at a time: it fetches a release, honours the client's daily prompt
 * rule, prepares the release and presents it only if the caller still allows it. The prompt is
 * recorded only when presentation actually follows.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;

namespace DrariLia.Core;

public sealed record PreparedAppUpdate(AppRelease Release, string Path);

public sealed class AppUpdateCoordinator
{
    AppUpdateClient client;
    int checking;

    public AppUpdateCoordinator(AppUpdateClient client) => this.client = client;

    public async Task CheckAsync(string installed, Func<DateOnly> today, Func<bool> canPresent,
        Func<PreparedAppUpdate, Task> present, CancellationToken ct)
    {
        // Overlapping calls return immediately rather than waiting.
        if (Interlocked.Exchange(ref checking, 1) != 0) return;
        try {
            var release = await client.CheckAsync(installed, today(), ct);
            if (release is null || !client.ShouldPrompt(today())) return;
            var prepared = await client.PrepareAsync(release, ct);
            // Cancellation during preparation stops here, before anything is recorded or shown.
            ct.ThrowIfCancellationRequested();
            if (!canPresent()) return;
            client.MarkPrompted(today());
            await present(new PreparedAppUpdate(release, prepared));
        }
        finally { Volatile.Write(ref checking, 0); }
    }
}
