namespace DrariLia.Core;

public static class AppUpdatePolicy
{
    /// <summary>The only platform this build installs, which AppRelease.Valid also requires.</summary>
    public const string Platform = "windows";

    /// <summary>Orders two versions by their components; an unparsable one compares equal.</summary>
    public static int Compare(string a, string b) => AppVersion.IsNewer(a, b) ? 1 : AppVersion.IsNewer(b, a) ? -1 : 0;
}

public static class MediaSourcePolicy
{
    public static class AppUpdate
    {
        /// <summary>The least time between two requests to the update service.</summary>
        public static readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(1);
    }
}

public static class RuntimeStrings
{
    /// <summary>A wait for the user, rounded up: "45 seconds", "1 minute", "2 hours".</summary>
    public static string Duration(TimeSpan span)
    {
        static string Count(long value, string unit) => $"{value} {unit}{(value == 1 ? "" : "s")}";
        var seconds = Math.Max(1, (long)Math.Ceiling(span.TotalSeconds));
        return seconds < 60 ? Count(seconds, "second")
            : seconds < 3600 ? Count((seconds + 59) / 60, "minute")
            : Count((seconds + 3599) / 3600, "hour");
    }
}
