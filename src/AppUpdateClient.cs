/*
 * Checks an update service for a newer app release and downloads its installer into a local
 * directory. The same directory holds a small JSON journal that records the last day the user was
 * prompted. CheckAsync is rate-limited per instance and validates the response metadata before it
 * offers a release. PrepareAsync takes that release, follows HTTPS-only redirects one hop at a
 * time and streams the file into a uniquely named .partial file under a size cap and a deadline.
 * It moves the file into place only after its SHA-256 matches. The constructor deletes leftover
 * .partial files and loads the journal, so construction reads and deletes files in the directory.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DrariLia.Core;

public sealed class AppUpdateClient
{
    /// <summary>
    /// Upper bound for an installer, 2 GiB (2,147,483,648 bytes), checked against both the declared
    /// Content-Length and the bytes actually streamed.
    /// </summary>
    private const long MaxPackage = 2L * 1024 * 1024 * 1024;
    private readonly HttpClient http;
    private readonly string origin, environment, directory, journalPath;
    /// <summary>
    /// Mutable state loaded from state.json; changes reach disk only through Save.
    /// </summary>
    private AppUpdateJournal journal;
    private readonly TimeSpan packageTimeout;
    private readonly Func<DateTimeOffset> utcNow;
    /// <summary>
    /// Time of the previous CheckAsync call, kept only in memory, so a new instance starts without
    /// a throttle.
    /// </summary>
    private DateTimeOffset? lastApiAttempt;

    public AppUpdateClient(HttpClient http, string origin, string environment, string directory,
        TimeSpan? packageTimeout = null, Func<DateTimeOffset>? utcNow = null)
    {
        this.http = http;
        this.origin = origin;
        this.environment = environment;
        this.directory = directory;
        this.packageTimeout = packageTimeout ?? TimeSpan.FromMinutes(30);
        this.utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
        Directory.CreateDirectory(directory);
        // Removes downloads left by an interrupted run; a file that is locked or not permitted is
        // skipped rather than failing construction.
        foreach (string orphan in Directory.EnumerateFiles(directory, "*.partial")) {
            try { File.Delete(orphan); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        journalPath = Path.Combine(directory, "state.json");
        // A missing, unreadable or malformed journal, or a JSON null, falls back to an empty
        // journal instead of throwing.
        try { journal = JsonSerializer.Deserialize<AppUpdateJournal>(File.ReadAllText(journalPath)) ?? new(); }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { journal = new(); }
    }

    private void Save()
    {
        // Writing a sibling temp file and then replacing the journal keeps a crash mid-write from
        // leaving a truncated state.json.
        string temp = journalPath + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(journal));
        File.Move(temp, journalPath, true);
    }

    /// <summary>
    /// Compares against the stored day in yyyy-MM-dd form, so once MarkPrompted stores a day, this
    /// returns false for that same day and true for any other.
    /// </summary>
    public bool ShouldPrompt(DateOnly day) => journal.Prompted != day.ToString("yyyy-MM-dd");

    public void MarkPrompted(DateOnly day)
    {
        journal.Prompted = day.ToString("yyyy-MM-dd");
        Save();
    }

    public async Task<AppRelease?> CheckAsync(string installed, DateOnly day, CancellationToken ct)
    {
        DateTimeOffset currentTime = utcNow();
        // Throttle: if RefreshInterval were 10 minutes and the previous call was 4 minutes ago,
        // remaining is 6 minutes and the call throws TimeoutException naming that wait.
        if (lastApiAttempt is { } previous) {
            TimeSpan remaining = MediaSourcePolicy.AppUpdate.RefreshInterval - (currentTime - previous);
            if (remaining > TimeSpan.Zero) throw new TimeoutException($"Check again in {RuntimeStrings.Duration(remaining)}.");
        }
        // Recorded before the request is sent, so failed or cancelled requests also start the
        // throttle window.
        lastApiAttempt = currentTime;
        using var request = new HttpRequestMessage(HttpMethod.Get,
            $"{origin}/v1/app-updates?platform={AppUpdatePolicy.Platform}&channel={Security.PayloadCodec.ChannelId}&environment={environment}&installedVersion={Uri.EscapeDataString(installed)}");
        using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
        // Server errors surface as HttpRequestException carrying the status code, while any other
        // non-200 reply is treated as a rejected request.
        if ((int)response.StatusCode >= 500) throw new HttpRequestException("Update service is unavailable.", null, response.StatusCode);
        if (response.StatusCode != System.Net.HttpStatusCode.OK) throw new InvalidDataException("Update service rejected the request.");
        AppRelease release = JsonSerializer.Deserialize<AppRelease>(await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
            ?? throw new InvalidDataException("Malformed update response.");
        // On the stable channel, a release with a non-empty Afdian value must be labelled channel
        // dev; otherwise the label must equal this build's ChannelId. Any mismatch in validity,
        // platform, environment or channel throws.
        bool addressedToChannel = Security.PayloadCodec.ChannelId is "stable" && release.Afdian is not (null or "");
        if (!release.Valid || release.Platform != AppUpdatePolicy.Platform || release.Environment != environment ||
            release.Channel != (addressedToChannel ? "dev" : Security.PayloadCodec.ChannelId))
            throw new InvalidDataException("Unexpected update metadata.");
        // Returns null for a non-compliant release or when LatestVersion is not newer than the
        // installed version, that is when Compare is at or below zero.
        return !release.Compliant || AppUpdatePolicy.Compare(release.LatestVersion, installed) <= 0 ? null : release;
    }

    public async Task<string> PrepareAsync(AppRelease release, CancellationToken ct)
    {
        if (!release.Valid) throw new InvalidDataException("Invalid release.");
        // The file name hashes version, URL and checksum together, so a release with any of these
        // changed gets a different cached file; the extension comes from the URL path, lowercased.
        string key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{release.LatestVersion}|{release.DownloadUrl}|{release.Sha256}")));
        string target = Path.Combine(directory, key + Path.GetExtension(new Uri(release.DownloadUrl).AbsolutePath).ToLowerInvariant());
        // A previously completed download is reused only if its hash still matches.
        if (File.Exists(target) && await VerifyAsync(target, release.Sha256, ct).ConfigureAwait(false)) return target;
        // The GUID suffix keeps concurrent downloads from colliding on the same partial file.
        string partial = target + "." + Guid.NewGuid().ToString("N") + ".partial";
        try {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The deadline covers redirects, body and verification together, and the caller's
            // cancellation still flows through the linked token.
            deadline.CancelAfter(packageTimeout);
            ct = deadline.Token;
            Uri url = new(release.DownloadUrl);
            HttpResponseMessage? response = null;
            // Each hop is checked here: a relative Location is resolved against the current URL
            // and must stay https without user info. A 3xx without Location ends the loop and then
            // fails the 200 check. After ten redirects response is null and the download is
            // refused.
            for (int redirects = 0; redirects < 10; redirects++) {
                response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                int status = (int)response.StatusCode;
                if (status is < 300 or >= 400) break;
                Uri? location = response.Headers.Location;
                if (location is null) break;
                Uri next = new(url, location);
                response.Dispose();
                response = null;
                if (next.Scheme != "https" || next.UserInfo != "") throw new InvalidDataException("Invalid installer redirect.");
                url = next;
            }
            using HttpResponseMessage download = response ?? throw new InvalidDataException("Too many installer redirects.");
            // A missing Content-Length compares false here, so in that case the streaming count
            // below is what enforces the cap.
            if (download.StatusCode != System.Net.HttpStatusCode.OK || download.Content.Headers.ContentLength > MaxPackage) throw new InvalidDataException("Installer download failed.");
            Stream source = await download.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            await using (source.ConfigureAwait(false))
            {
                var output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, true);
                await using (output.ConfigureAwait(false))
                {
                    byte[] bytes = new byte[65536]; long size = 0; int read;
                    while ((read = await source.ReadAsync(bytes, ct).ConfigureAwait(false)) > 0)
                    {
                        // Counting while copying stops a body larger than declared before more
                        // than the cap is written to disk.
                        size += read; if (size > MaxPackage) throw new InvalidDataException("Installer is too large.");
                        await output.WriteAsync(bytes.AsMemory(0, read), ct).ConfigureAwait(false);
                    }
                    if (size == 0) throw new InvalidDataException("Empty installer.");
                }
            }
            // Verification runs after the output stream is disposed, so the hash covers everything
            // written to the partial file.
            if (!await VerifyAsync(partial, release.Sha256, ct).ConfigureAwait(false)) throw new InvalidDataException("Installer checksum mismatch.");
            File.Move(partial, target, true);
            // Once the new installer is in place, every other .exe and .msi file in the directory
            // is deleted; the suffix match is case-sensitive.
            foreach (string other in Directory.EnumerateFiles(directory).Where(f => f != target && (f.EndsWith(".exe") || f.EndsWith(".msi")))) File.Delete(other);
            return target;
        } finally { if (File.Exists(partial)) File.Delete(partial); }
    }

    public static async Task<bool> VerifyAsync(string path, string expected, CancellationToken ct)
    {
        var file = File.OpenRead(path);
        await using var fileLifetime = file.ConfigureAwait(false);
        // Convert.ToHexString yields uppercase hex, so ignoring case also accepts lowercase
        // checksums.
        return string.Equals(Convert.ToHexString(await SHA256.HashDataAsync(file, ct).ConfigureAwait(false)), expected, StringComparison.OrdinalIgnoreCase);
    }
}
