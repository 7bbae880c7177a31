/*
 * Maps the accessibility labels of ChatGPT and Claude voice controls to shared action names, and
 * serves remote "list" and "invoke" requests for those controls. AppActionsHost lets one request
 * run at a time and keeps a sorted snapshot of discovered targets, tagged with a revision token.
 * The snapshot is valid for 3 seconds. An invoke must quote the current revision, and a successful
 * press empties the snapshot and starts a 1-second cooldown. Reset bumps an epoch, so the next
 * request rebuilds everything and any request already running discards its reply.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace DrariLia.Core;

public static class AppVoiceActionMatcher
{
    /// <summary>
    /// Each label is stored under its Normalize form, so lookups in Match compare like with like;
    /// ToDictionary throws if two labels normalize to the same key.
    /// </summary>
    static readonly Dictionary<string, string> ChatGPTAliases = new[]{("startDictation", new[]{"Dictate","Start dictation","听写","开始听写","開始聽寫","聽寫"}),("stopDictation", new[]{"Stop dictation","停止听写","结束听写","停止聽寫","結束聽寫"}),("startVoiceChat", new[]{"Start new voice chat","Start voice chat","Start voice mode","Use voice mode","开始语音聊天","开始新的语音聊天","開始語音聊天","開始新的語音聊天"}),("endVoiceChat", new[]{"End voice chat","Stop voice chat","End voice mode","Exit voice mode","End voice conversation","结束语音聊天","停止语音聊天","退出语音模式","結束語音聊天","停止語音聊天","退出語音模式"})}.SelectMany(pair=>pair.Item2.Select(label=>(Normalize(label), pair.Item1))).ToDictionary(x=>x.Item1,x=>x.Item2);
    static readonly Dictionary<string, string> ClaudeAliases = new(){["dictate"]="startDictation", ["press and hold to record"]="startDictation", ["finish dictation"]="stopDictation", ["stop dictation"]="stopDictation", ["use voice mode"]="startVoiceChat"};
    public static VoiceApplication? Application(string processName) => processName.ToLowerInvariant() switch {
        "chatgpt" => VoiceApplication.ChatGPT,
        "claude" => VoiceApplication.Claude,
        _ => null
    };
    /// <summary>
    /// Applies NFKC, lowercases, turns hyphens and underscores into spaces and collapses whitespace
    /// runs; for example "Start  voice-chat" becomes "start voice chat".
    /// </summary>
    static string Normalize(string text) => string.Join(' ',
        text.Normalize(System.Text.NormalizationForm.FormKC).ToLowerInvariant().Replace('-',' ').Replace('_',' ')
            .Split((char[])null,StringSplitOptions.RemoveEmptyEntries));
    /// <summary>
    /// A bare "Stop" is ambiguous on its own, so Match treats it as ending voice chat only when the
    /// caller confirms the Claude voice context.
    /// </summary>
    public static bool RequiresClaudeVoiceContext(IEnumerable<string> labels) => labels.Any(label => Normalize(label) == "stop");
    /// <summary>
    /// Needs "audio settings" plus either microphone toggle label among the controls.
    /// </summary>
    public static bool ClaudeVoiceContext(IEnumerable<string> controlLabels) {
        var normalized = controlLabels.Select(Normalize).ToHashSet();
        return normalized.Contains("audio settings") &&
            (normalized.Contains("turn on microphone") || normalized.Contains("turn off microphone"));
    }
    /// <summary>
    /// Collects distinct action names and returns one only if exactly one matched; for example,
    /// ChatGPT labels "Dictate" and "Stop dictation" give two actions, so the result is null.
    /// </summary>
    public static string Match(VoiceApplication application, string[] labels, bool claudeVoiceContext = false) {
        var aliases = application == VoiceApplication.ChatGPT ? ChatGPTAliases : ClaudeAliases;
        var matches = labels.Select(Normalize).Where(aliases.ContainsKey).Select(x=>aliases[x]).ToHashSet();
        if (application == VoiceApplication.Claude && claudeVoiceContext && RequiresClaudeVoiceContext(labels))
            matches.Add("endVoiceChat");
        return matches.Count == 1 ? matches.Single() : null;
    }
}

public sealed class AppActionsHost
{
    readonly Func<double> now;
    /// <summary>
    /// Entered with WaitAsync(0), so a second concurrent request is refused instead of queued.
    /// </summary>
    readonly SemaphoreSlim gate = new(1);
    IAppActionTarget[] targets = Array.Empty<IAppActionTarget>();
    string revision = Guid.NewGuid().ToString();
    /// <summary>
    /// snapshotEpoch records which epoch the current targets and revision belong to.
    /// </summary>
    long epoch, snapshotEpoch;
    double validUntil, cooldownUntil;
    /// <summary>
    /// The default clock is monotonic Stopwatch time in seconds.
    /// </summary>
    public AppActionsHost(Func<double> clock = null) => now = clock ?? (() => Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency);
    public void Reset() => Interlocked.Increment(ref epoch);
    public async Task<AppActionsWire> Handle(AppActionsWire wire, Func<IAppActionTarget[]> discover, Func<RemoteAppAction, bool> canInvoke) {
        // Requests with a malformed id or an unknown op get no reply.
        if (!Guid.TryParse(wire.Id, out _) || (wire.Op is not ("list" or "invoke"))) return null;
        // Only invoke is told "busy"; a refused list gets no reply.
        if (!await gate.WaitAsync(0)) return wire.Op == "invoke" ? Result("busy") : null;
        var ticket = Interlocked.Read(ref epoch);
        try {
            // After a Reset, the old snapshot is thrown away before it is used.
            if (snapshotEpoch != ticket) { targets = Array.Empty<IAppActionTarget>(); revision = Guid.NewGuid().ToString(); validUntil = cooldownUntil = 0; snapshotEpoch = ticket; }
            // This first check rejects an invoke whose revision or 3-second window has lapsed,
            // before paying for discovery.
            if (wire.Op == "invoke" && (wire.Revision != revision || now() >= validUntil || !targets.Any(t=>t.Action.Id == wire.ActionID && t.Action.Enabled))) return Result("stale");
            // During the post-press cooldown, discovery is skipped and the snapshot becomes empty.
            var found = now() < cooldownUntil ? Array.Empty<IAppActionTarget>() : await Task.Run(discover);
            // A Reset during discovery makes these results obsolete.
            if (ticket != Interlocked.Read(ref epoch)) { targets = Array.Empty<IAppActionTarget>(); revision = Guid.NewGuid().ToString(); return null; }
            // Action ids seen more than once are dropped entirely; sorting by Id keeps the
            // comparison below independent of discovery order.
            var next = found.GroupBy(t=>t.Action.Id).Where(g=>g.Count()==1).Select(g=>g.Single()).OrderBy(t=>t.Action.Id).ToArray();
            // The revision changes only when the identity and action sequence differs, so an
            // unchanged screen keeps the client's revision valid.
            if (!targets.Select(t=>(t.Identity,t.Action)).SequenceEqual(next.Select(t=>(t.Identity,t.Action)))) revision = Guid.NewGuid().ToString();
            targets = next; validUntil = now() + 3;
            if (wire.Op == "list") return new AppActionsWire { Op = "snapshot", Id = wire.Id, Revision = revision, Actions = targets.Select(t=>t.Action).ToArray() };
            var target = targets.FirstOrDefault(t=>t.Action.Id == wire.ActionID && t.Action.Enabled);
            // Rediscovery may have changed the revision or disabled the action.
            if (wire.Revision != revision || target is null) return Result("stale");
            if (!canInvoke(target.Action)) return Result("microphoneUnavailable");
            // The snapshot is cleared before pressing, so the client must list again; the press
            // has a 1-second deadline.
            targets = Array.Empty<IAppActionTarget>(); revision = Guid.NewGuid().ToString(); validUntil = 0; var deadline = now()+1;
            // The predicate lets Press check that no Reset happened, the deadline has not passed
            // and invocation is still allowed.
            var ok = await Task.Run(() => target.Press(() => ticket == Interlocked.Read(ref epoch) && now() < deadline && canInvoke(target.Action)));
            cooldownUntil = now()+1;
            // After a Reset, the outcome is dropped instead of reported.
            return ticket == Interlocked.Read(ref epoch) ? Result(ok ? "sent" : "failed") : null;
        } finally { gate.Release(); }
        AppActionsWire Result(string status) => new AppActionsWire { Op = "result", Id = wire.Id, Status = status };
    }
}
