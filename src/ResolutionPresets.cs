/*
 * Provides a fixed set of desktop resolution presets, grouped by aspect ratio or display family,
 * that format themselves for display.
 */
namespace DrariLia.Core;

/// <summary>Common desktop resolutions offered as presets.</summary>
public sealed record ResolutionPreset(string Group, DeskSize Size, string? Name = null)
{
    /// <summary>
    /// Two spaces separate group and size, for example "16:9  1920 × 1080"; a named preset adds " ·
    /// " and its name.
    /// </summary>
    public override string ToString() => $"{Group}  {Size.Width} × {Size.Height}" + (Name is null ? "" : " · " + Name);
}

public static class ResolutionPresets
{
    /// <summary>
    /// AsReadOnly wraps the array, so callers of Desktop cannot replace its entries through the
    /// list.
    /// </summary>
    public static IReadOnlyList<ResolutionPreset> Desktop { get; } = new ResolutionPreset[]
    {
        new("16:9", new(1920, 1080)), new("16:9", new(2560, 1440)), new("16:9", new(3840, 2160)),
        new("16:10", new(1920, 1200)), new("16:10", new(2560, 1600)), new("16:10", new(2880, 1800)),
        new("16:10", new(3200, 2000)), new("16:10", new(3840, 2400)),
        new("Ultrawide", new(2560, 1080)), new("Ultrawide", new(3440, 1440)),
        new("Ultrawide", new(3840, 1600)), new("Ultrawide", new(5120, 2160)),
        new("Mac display", new(2560, 1664), "13-inch MacBook Air"),
        new("Mac display", new(2880, 1864), "15-inch MacBook Air"),
        new("Mac display", new(3024, 1964), "14-inch MacBook Pro"),
        new("Mac display", new(3456, 2234), "16-inch MacBook Pro"),
        new("Mac display", new(4480, 2520), "24-inch iMac"),
    }.AsReadOnly();
}
