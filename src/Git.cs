/*
 * Defines immutable records for git branches, commits, sync state and working-tree snapshots, and
 * parses commit lists from NUL-separated git log output or from a wire response. Parse reads
 * six-field records and ParseGraph reads seven-field records that include parents. From prefers
 * structured commits and otherwise recovers them from the two-line text that LegacyText writes.
 */
namespace DrariLia.Core;

public sealed record GitBranch(string Name, bool Current, bool Remote, string Upstream, string Tracking);
public sealed record GitCommit(string Hash, string ShortHash, string Subject, string Author,
                               long? Timestamp, string RelativeTime = null,
                               string[] Parents = null, string[] Refs = null, bool? IsHead = null, string SyncState = null);
public sealed record GitSync(string Status, string Upstream = null, int? Ahead = null, int? Behind = null, long? FetchedAt = null, bool? Unpublished = null) {
    /// <summary>
    /// Missing counts act as zero, so Diverged holds only when both ahead and behind exceed zero.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public bool Diverged => (Ahead ?? 0) > 0 && (Behind ?? 0) > 0;
}
public sealed record GitSnapshot(string Branch, GitChange[] Changes, GitBranch[] Branches, string Notice = null, GitSync Sync = null) {
    /// <summary>
    /// An explicit Unpublished value wins. Otherwise publishing is needed when there is no usable
    /// upstream, a local current branch exists, and no remote is named "origin/" plus Branch.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public bool NeedsPublish =>
        Sync?.Unpublished ?? ((Sync?.Status == "noUpstream" || Sync?.Status == "missingUpstream") && Branches.Any(b => b.Current && !b.Remote) && !Branches.Any(b => b.Remote && b.Name == "origin/" + Branch));
}

public static class GitHistory {
    public static GitCommit[] Parse(string text) {
        var p = text.Split('\0'); var commits = new System.Collections.Generic.List<GitCommit>();
        // The loop needs one element past each record, such as the empty string after a trailing
        // NUL. For example, 13 elements yield two commits. Records whose timestamp does not parse
        // are skipped.
        for (var i = 0; i + 6 < p.Length; i += 6)
            if (long.TryParse(p[i+4], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var ts))
                commits.Add(new GitCommit(p[i], p[i+1], p[i+2], p[i+3], ts, p[i+5]));
        return commits.ToArray();
    }
    public static GitCommit[] ParseGraph(string text) {
        var p = text.Split('\0'); var commits = new System.Collections.Generic.List<GitCommit>();
        // Six fields preserve existing Timeline behavior. Commit-window records carry the
        // seventh parent field; unit-row history intentionally omits it, so parents stays null.
        for (var i = 0; i + 7 < p.Length; i += 7)
            if (long.TryParse(p[i+4], out var ts)) commits.Add(new GitCommit(p[i], p[i+1], p[i+2], p[i+3], ts, p[i+5], p[i+6].Split(' ', System.StringSplitOptions.RemoveEmptyEntries)));
        return commits.ToArray();
    }
    /// <summary>
    /// Each commit becomes a hash-and-subject line and an indented author · time line.
    /// </summary>
    public static string LegacyText(GitCommit[] commits) => string.Join('\n', commits.Select(c => $"{c.ShortHash}  {c.Subject}\n    {c.Author} · {c.RelativeTime}"));
    public static GitCommit[] From(GitWire response) {
        if (response.Commits != null) return response.Commits;
        var lines = (response.Text ?? "").Replace("\r\n", "\n").Split('\n'); var commits = new System.Collections.Generic.List<GitCommit>();
        // Lines are read in pairs. A pair counts only if the text before the first space is at
        // least seven hex digits. That hash fills both Hash and ShortHash. The author and relative
        // time are split at the last " · ".
        for (var i = 0; i + 1 < lines.Length; i += 2) { var head = lines[i]; var split = head.IndexOf(' '); if (split >= 7 && head[..split].All(Uri.IsHexDigit)) { var meta = lines[i+1].Trim(); var by = meta.LastIndexOf(" · ", StringComparison.Ordinal); commits.Add(new GitCommit(head[..split], head[..split], head[split..].Trim(), by < 0 ? meta : meta[..by], null, by < 0 ? null : meta[(by+3)..])); } }
        return commits.ToArray();
    }
}
