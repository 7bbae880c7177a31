using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using BouncyCastle = Org.BouncyCastle;

namespace DrariLia.Core;

public sealed class WorkspacePresentation
{
    // Task identities in workspace order, at most four.
    readonly List<string> order = [];
    readonly HashSet<string> detached = [];

    public IReadOnlyList<string> Order => order;
    public string? Selected { get; private set; }
    public WorkspaceLayout Layout { get; set; } = WorkspaceLayout.Tabs;

    public bool IsDetached(string id) => detached.Contains(id);
    public string[] Attached => order.Where(id => !detached.Contains(id)).ToArray();

    public void Sync(IEnumerable<string> ids)
    {
        // Preserve order for identities that remain, add new ones at the end,
        // release departed identities, and keep the four-place rule.
        string[] live = [.. ids.Distinct().Take(4)];
        // Departed identities are removed before new ones are appended, so remaining tasks keep
        // their relative order and new ones land at the end.
        order.RemoveAll(id => !live.Contains(id));
        detached.IntersectWith(live);
        foreach (var id in live) if (!order.Contains(id)) order.Add(id);
        // With every task detached, or no identities left, the selection becomes null.
        if (Selected is null || !Attached.Contains(Selected))
            Selected = Attached.FirstOrDefault();
    }

    // Explicit picking moves focus to an attached task.
    public void Select(string id)
    {
        if (Attached.Contains(id)) Selected = id;
    }

    // Detaching keeps the task in order and selects the next attached task.
    public void Detach(string id)
    {
        // Unknown identities are ignored, so the detached set always stays a subset of order.
        if (!order.Contains(id)) return;
        detached.Add(id);
        if (Selected == id) Selected = Attached.FirstOrDefault();
    }

    // Attaching optionally moves the task before another one and selects it.
    public void Dock(string id, string? before = null)
    {
        if (!order.Contains(id)) return;
        detached.Remove(id);
        if (before is not null && before != id && order.Contains(before))
        {
            // Removing first makes IndexOf see the shortened list: docking c before a in [a, b, c]
            // gives [c, a, b].
            order.Remove(id);
            var slot = order.IndexOf(before);
            order.Insert(slot, id);
        }

        Selected = id;
    }

    public string[] Visible
    {
        get
        {
            var attached = Attached;
            var count = Layout == WorkspaceLayout.Tabs
                ? 1
                : Layout == WorkspaceLayout.Grid
                    ? 4
                    : 2;
            if (Layout == WorkspaceLayout.Tabs)
                return Selected is null ? [] : [Selected];
            // A non-null selection is always attached, so the list is never empty when its last
            // tile is replaced. With Horizontal, [a, b, c] and c selected, the result is [a, c].
            var visible = attached.Take(count).ToList();
            // A selection beyond the visible count replaces the last tile.
            if (Selected is not null && !visible.Contains(Selected))
                visible[^1] = Selected;
            return visible.ToArray();
        }
    }
}
