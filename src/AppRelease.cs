/*
 * Describes a release entry read from JSON, and Valid decides whether it is usable as a Windows
 * installer.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DrariLia.Core;

public sealed record AppRelease(
    [property: JsonPropertyName("platform")] string Platform,
    [property: JsonPropertyName("latest_version")] string LatestVersion,
    [property: JsonPropertyName("download_url")] string DownloadUrl,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("release_notes")] string ReleaseNotes)
{
    [JsonPropertyName("afdian")] public string? Afdian { get; init; }
    [JsonPropertyName("environment")] public string? Environment { get; init; }
    [JsonPropertyName("channel")] public string? Channel { get; init; }
    [JsonPropertyName("compliant")] public bool Compliant { get; init; }
    /// <summary>
    /// Requires platform "windows", a parsable version, an absolute https URL with no user info or
    /// fragment whose path ends in .exe or .msi in any case, and exactly 64 hex digits of SHA-256.
    /// </summary>
    public bool Valid => Platform == "windows" && AppVersion.Components(LatestVersion ?? "") != null &&
        Uri.TryCreate(DownloadUrl, UriKind.Absolute, out var uri) && uri.Scheme == "https" &&
        uri.UserInfo == "" && uri.Fragment == "" && new[] {".exe", ".msi"}.Contains(Path.GetExtension(uri.AbsolutePath).ToLowerInvariant()) &&
        Sha256 is {Length:64} && Sha256.All(Char.IsAsciiHexDigit);
}
