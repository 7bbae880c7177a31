/*
 * Holds the last check and prompt values together with a release as settable properties.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DrariLia.Core;

public sealed class AppUpdateJournal
{
    public string Checked { get; set; }
    public string Prompted { get; set; }
    public AppRelease Release { get; set; }
}
