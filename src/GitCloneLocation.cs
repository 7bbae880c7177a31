/*
 * Checks user-entered clone remotes and folder names, and throws IOException with a user-facing
 * message when either is rejected. A remote with a scheme must parse as an absolute URI. Any other
 * remote must match the scp-style host:path pattern, whose path group also supplies the suggested
 * folder name. Folder names exclude separators, reserved Windows characters and device names.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace DrariLia.Core;

public static partial class GitCloneLocation
{
    public static string ValidateRemote(string value)
    {
        string remote = value.Trim();
        // A leading '-' is rejected so the value cannot be read as a command-line option.
        if (remote.Length == 0 || Encoding.UTF8.GetByteCount(remote) > 4096 || remote.StartsWith('-') ||
            remote.Any(char.IsControl))
        {
            throw new IOException("Enter a valid Git repository URL.");
        }
        if (remote.Contains("://"))
        {
            if (!Uri.TryCreate(remote, UriKind.Absolute, out Uri? uri) ||
                uri.Scheme is not ("https" or "http" or "ssh" or "git" or "file") ||
                (uri.AbsolutePath is "" or "/") ||
                (uri.Scheme != "file" && uri.Host.Length == 0))
            {
                throw new IOException("Use an HTTPS or SSH Git URL, such as git@github.com:owner/repository.git.");
            }
        }
        else if (!ScpURL().IsMatch(remote))
        {
            throw new IOException("Use an HTTPS or SSH Git URL, such as git@github.com:owner/repository.git.");
        }
        return remote;
    }

    public static string SuggestedDirectoryName(string remote)
    {
        try
        {
            remote = ValidateRemote(remote);
            // For example, git@host:owner/repo.git gives owner/repo.git and then repo; any
            // validation failure yields an empty suggestion.
            string path = remote.Contains("://") ? Uri.UnescapeDataString(new Uri(remote).AbsolutePath) : ScpURL().Match(remote).Groups[1].Value;
            string name = path.TrimEnd('/').Split('/').Last();
            if (name.EndsWith(".git", StringComparison.Ordinal)) name = name[..^4];
            return ValidateDirectoryName(name);
        }
        catch (IOException) { return ""; }
    }

    public static string ValidateDirectoryName(string value)
    {
        string name = value.Trim();
        if (name.Length == 0 || name is "." or ".." ||
            name.Equals(".git", StringComparison.OrdinalIgnoreCase) ||
            Encoding.UTF8.GetByteCount(name) > 255 || name.StartsWith('-') || name.EndsWith('.') ||
            name.Any(c => char.IsControl(c) || "/\\:<>\"|?*".Contains(c)) || ReservedName().IsMatch(name))
        {
            throw new IOException("Enter a valid folder name without slashes, reserved names, or special characters.");
        }
        return name;
    }

    /// <summary>
    /// Optional user@, then a bracketed address or a plain host, a colon, and a path that does not
    /// begin with a second colon.
    /// </summary>
    [GeneratedRegex(@"^(?:[^\s/@:\[\]]+@)?(?:\[[0-9A-Fa-f:.%a-zA-Z_-]+\]|[^\s/:@\[\]]+):([^:].*)$")]
    private static partial Regex ScpURL();
    /// <summary>
    /// Matches device names such as CON or COM1 either alone or before an extension, so nul.txt is
    /// rejected as well.
    /// </summary>
    [GeneratedRegex(@"^(CON|PRN|AUX|NUL|COM[1-9¹²³]|LPT[1-9¹²³])(?:\.|$)", RegexOptions.IgnoreCase)]
    private static partial Regex ReservedName();
}
