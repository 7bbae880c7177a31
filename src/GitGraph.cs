/*
 * Lays out a commit graph row by row from commits given in display order. Colors come first: 0 for
 * the head commit and its local refs, 1 for remote-tracking refs and incoming commits, and a cycle
 * of 2 to 5 for the other local refs. A lane list then records which hash each column is waiting
 * for. Each commit takes its own lane or the first free one, clears every lane expecting it and
 * reserves lanes for its parents. It emits upper (Half 0) and lower (Half 1) edges for its row.
 */
namespace DrariLia.Core;

public sealed record GitGraphEdge(int From, int To, int Half, int Color);
public sealed record GitGraphRow(int Column, int Color, GitGraphEdge[] Edges, int[] ParentColors);

public sealed class GitGraph
{
    private readonly Dictionary<string, int> refColors = [];
    public GitGraphRow[] Rows { get; }
    public int Columns { get; }

    public int ReferenceColor(string reference)
        => reference.StartsWith("origin/", StringComparison.Ordinal) ? 1 : refColors.GetValueOrDefault(reference, 2);

    public GitGraph(GitCommit[] commits)
    {
        HashSet<string> headRefs = commits.Where(c => c.IsHead ?? false)
            .SelectMany(c => c.Refs ?? []).Where(r =>
                !r.StartsWith("origin/", StringComparison.Ordinal)).ToHashSet();
        string[] otherRefs = [.. commits.SelectMany(c => c.Refs ?? []).Where(r =>
            !r.StartsWith("origin/", StringComparison.Ordinal) && !headRefs.Contains(r)).Distinct().Order(StringComparer.Ordinal)];
        // Sorting in ordinal order keeps colors stable, so refs a, b, c, d, e get 2, 3, 4, 5, 2.
        for (int i = 0; i < otherRefs.Length; i++) refColors[otherRefs[i]] = 2 + i % 4;
        foreach (string reference in headRefs) refColors[reference] = 0;

        Dictionary<string, int> fixedColors = [];
        foreach (GitCommit commit in commits)
        {
            if (commit.IsHead ?? false) { fixedColors[commit.Hash] = 0; continue; }
            // Only the first local ref decides the commit's color.
            string? local = (commit.Refs ?? []).FirstOrDefault(r => !r.StartsWith("origin/", StringComparison.Ordinal));
            if (local is not null) fixedColors[commit.Hash] = ReferenceColor(local);
            else if (commit.SyncState == "incoming" || (commit.Refs ?? []).Any(r => r.StartsWith("origin/", StringComparison.Ordinal)))
                fixedColors[commit.Hash] = 1;
        }
        int next = 2;
        List<(string Hash, int Color)?> lanes = [];
        List<GitGraphRow> rows = [];
        int width = 1;
        foreach (GitCommit commit in commits)
        {
            int current = lanes.FindIndex(l => l?.Hash == commit.Hash);
            int column = current >= 0 ? current : lanes.FindIndex(l => l is null);
            if (column < 0) column = lanes.Count;
            if (current < 0)
            {
                // A commit that no child reached starts a lane with its fixed color, or 0 on the
                // first row, or otherwise the rotating next color.
                int discovered = fixedColors.GetValueOrDefault(commit.Hash, rows.Count == 0 ? 0 : next);
                if (column == lanes.Count) lanes.Add(null);
                lanes[column] = (commit.Hash, discovered);
                // Advances the rotation past the color just used, so 2 makes next 3 and 5 wraps it
                // back to 2.
                if (discovered >= 2) next = 2 + (discovered - 1) % 4;
            }
            var before = lanes.ToArray();
            (string Hash, int Color)? preceding = before[column];
            // The entry cannot be null here, because the lane was found by hash or was just
            // filled.
            int rowColor = preceding!.Value.Color;
            // Clearing every lane that holds this hash merges branches that converge on the same
            // commit.
            for (int i = 0; i < lanes.Count; i++) if (lanes[i]?.Hash == commit.Hash) lanes[i] = null;
            string[] parents = commit.Parents ?? [];
            List<(int Lane, int Color)> parentPairs = [];
            for (int i = 0; i < parents.Length; i++)
            {
                int color = i == 0 ? rowColor : fixedColors.GetValueOrDefault(parents[i], next);
                // The first parent continues in this column; each further parent takes the first
                // free lane to the right, else any free lane, else a new one.
                int parentLane = i == 0 ? column : lanes.FindIndex(column + 1, l => l is null);
                if (parentLane < 0) parentLane = lanes.FindIndex(l => l is null);
                if (parentLane < 0) parentLane = lanes.Count;
                if (parentLane == lanes.Count) lanes.Add(null);
                lanes[parentLane] = (parents[i], color);
                parentPairs.Add((parentLane, color));
                if (i > 0 && color >= 2) next = 2 + (color - 1) % 4;
            }
            List<GitGraphEdge> edges = [];
            List<int> parentColors = [];
            for (int lane = 0; lane < before.Length; lane++)
            {
                if (before[lane] is not { } line) continue;
                (string hash, int color) = line;
                if (hash == commit.Hash)
                {
                    // Incoming lines bend into the commit's column, and a newly opened lane gets
                    // no upper edge.
                    if (current >= 0) edges.Add(new GitGraphEdge(lane, column, 0, color));
                }
                else
                {
                    edges.Add(new GitGraphEdge(lane, lane, 0, color));
                    edges.Add(new GitGraphEdge(lane, lane, 1, color));
                }
            }
            foreach ((int lane, int color) in parentPairs) { edges.Add(new GitGraphEdge(column, lane, 1, color)); parentColors.Add(color); }
            rows.Add(new GitGraphRow(column, rowColor, edges.ToArray(), parentColors.ToArray()));
            width = Math.Max(width, lanes.Count);
        }
        Rows = rows.ToArray(); Columns = width;
    }
}
