/*
 * Defines the git message record exchanged with controllers. Every message names an operation and
 * a request ID, and each optional field carries request input, results, an error or a credential
 * prompt. A static check decides whether a controller qualifies by its platform and capability
 * list. The smaller records are payloads, and a change derives its staged and unstaged flags from
 * its two status strings.
 */
using System.Text.Json.Serialization;

namespace DrariLia.Core;

public sealed record GitWire
{
    public const string Capability = "gitRepositoriesV1";
    public const string MobileCapability = "gitMobileControllersV1";
    public const string CloneCapability = "gitCloneV1";

    public static bool AcceptsController(string? platform, IEnumerable<string>? capabilities)
    {
        // Platform names match exactly and case-sensitively, so "MacOS" or null returns false.
        if (platform is not ("macos" or "windows" or "ios" or "android")) return false;
        // Null capabilities makes the expression null, which compares unequal to true, so the
        // controller is rejected.
        return capabilities?.Contains(Capability) == true;
    }

    public required string Op { get; init; }
    /// <summary>
    /// A with-copy keeps the source's ID because the initializer does not run again.
    /// </summary>
    public string RequestID { get; init; } = Guid.NewGuid().ToString();
    public string? RepositoryID { get; init; }
    public string? Path { get; init; }
    public string? Branch { get; init; }
    public string? Text { get; init; }
    public string[]? Files { get; init; }
    public bool? Staged { get; init; }
    public GitRepository[]? Repositories { get; init; }
    public GitSnapshot? Snapshot { get; init; }
    public GitCommit[]? Commits { get; init; }
    public GitFolder[]? Folders { get; init; }
    public string? Parent { get; init; }
    public string? Error { get; init; }
    public bool? Graph { get; init; }
    public bool? AllBranches { get; init; }
    public string? RemoteURL { get; init; }
    public string? DirectoryName { get; init; }
    public bool? Authentication { get; init; }
    public string? PromptID { get; init; }
    public string? Prompt { get; init; }
    public string? Secret { get; init; }
    public bool? Cancelled { get; init; }
}

public sealed record GitRepository(string Id, string Name, string Path);

public sealed record GitFolder(string Name, string Path);

public sealed record GitChange(string Path, string? OriginalPath, string Index, string Worktree)
{
    /// <summary>
    /// Both flags are computed, and JsonIgnore keeps them out of serialized JSON.
    /// </summary>
    [JsonIgnore]
    public bool Staged => Index != " " && Index != "?";
    [JsonIgnore]
    public bool Unstaged => Worktree != " ";
}
