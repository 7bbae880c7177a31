/*
 * Parses dotted numeric versions into four integers and compares them.
 */
namespace DrariLia.Core;

// Accepts 2-4 numeric x.y.z.w components; prerelease/build metadata is ignored.
public static class AppVersion
{
    /// <summary>
    /// Suffixes after the first '-' or '+' are cut off, each part must be 1–6 ASCII digits so int
    /// parsing cannot overflow, and missing parts stay zero; for example "1.2-beta" gives
    /// [1,2,0,0].
    /// </summary>
    public static int[] Components(string value) {
        var parts = value.Split(['-','+'],2)[0].Split('.');
        if (parts.Length is < 2 or > 4) return null;
        var values = new int[4];
        for (var i = 0; i < parts.Length; i++) {
            if (parts[i] is not {Length:>=1} s || s.Length>6 ||
                s.Any(c=>c is < '0' or > '9') || !int.TryParse(s,out values[i])) return null;
        }
        return values;
    }
    public static bool IsNewer(string candidate, string installed) {
        var a = Components(candidate); var b = Components(installed);
        if (a is null || b is null) return false;
        // The first differing component decides; "1.2" and "1.2.0" compare equal, so neither
        // counts as newer.
        for (var i=0;i<4;i++) if (a[i] != b[i]) return a[i] > b[i];
        return false;
    }
}
