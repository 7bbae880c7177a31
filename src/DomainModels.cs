/*
 * Holds the settings for a capture session, checks them and turns them into an H.264 encoding size
 * and bit rate. Validate throws ArgumentException at the first broken rule, using DeskSize.IsValid
 * and CaptureModes.PanelSize. Encoding takes the source size and does no checks of its own. The
 * key records only carry key codes, phases and modifier flags.
 */
using System.Text.Json.Serialization;

namespace DrariLia.Core;

public record EncodingInfo(string Codec, int Width, int Height, int TargetBitRate);

public record HardwareKey(int KeyCode, string Phase, ulong Modifiers);

public record WindowsKey(int VirtualKey, string Phase, bool Extended = false);

public sealed record SessionConfiguration
{
    public DeskSize Size { get; init; } = new(1280, 800);
    public string Selection { get; init; } = "desktop";
    public uint? WindowID { get; init; }
    public string? DisplayID { get; init; }
    public int FramesPerSecond { get; init; } = 30;
    public string Quality { get; init; } = "balanced";
    public double CustomBitRateMbps { get; init; } = 4;
    public string VideoScale { get; init; } = "full";
    public bool PreferHEVC { get; init; }

    public void Validate()
    {
        if (Size is null || !Size.IsValid)
            throw new ArgumentException("Width and height must be 480–5120, with no more than 4480 × 2520 total pixels.");
        // Only these five rates pass; 25 or 24, for example, are rejected.
        if (!(new[] { 10, 15, 20, 30, 60 }.Contains(FramesPerSecond)))
            throw new ArgumentException("This frame rate is not supported.");
        if (!double.IsFinite(CustomBitRateMbps) || CustomBitRateMbps is < 0.25 or > 24)
            throw new ArgumentException("Bitrate must be 0.25–24 Mbps.");
        if (Selection is not ("desktop" or "application" or "window" or "display" or "appPanels"))
            throw new ArgumentException("Choose a desktop or window.");
        // Every selection other than desktop or display needs WindowID; DisplayID is never
        // checked.
        if (Selection is not ("desktop" or "display") && WindowID is null)
            throw new ArgumentException("Choose a desktop or window.");
        if (Selection == "appPanels" && !CaptureModes.PanelSize(Size))
            throw new ArgumentException("App Windows only supports 2400 × 1280 or 2000 × 1280.");
        if (Quality is not ("economy" or "balanced" or "high" or "custom") ||
            VideoScale is not ("half" or "threeQuarters" or "full"))
            throw new ArgumentException("Invalid quality settings.");
    }

    public EncodingInfo Encoding(int sourceWidth, int sourceHeight)
    {
        // The smaller side ratio wins and is capped at 1, so the source is never upscaled: 2560 ×
        // 1600 into 1280 × 800 gives 0.5.
        var screenScale = Math.Min(1.0, Math.Min((double)Size.Width / sourceWidth, (double)Size.Height / sourceHeight));
        // VideoScale counts only in custom quality and never for appPanels.
        var requestScale = Selection != "appPanels" && Quality == "custom" ? VideoScale switch
        {
            "half" => 0.5,
            "threeQuarters" => 0.75,
            _ => 1.0
        } : 1.0;
        // Integer division then doubling rounds down to an even number, at least 2: 1281 becomes
        // 1280.
        var width = Math.Max(2, (int)(sourceWidth * screenScale * requestScale) / 2 * 2);
        var height = Math.Max(2, (int)(sourceHeight * screenScale * requestScale) / 2 * 2);
        var bitsPerPixelFrame = Quality switch { "economy" => 0.06, "high" => 0.2, _ => 0.1 };
        // Balanced 1280 × 800 at 30 fps gives 1280 × 800 × 30 × 0.1 = 3,072,000 bits per second;
        // custom 4 Mbps gives 4,000,000.
        var estimated = Quality == "custom"
            ? CustomBitRateMbps * 1_000_000
            : (double)width * height * FramesPerSecond * bitsPerPixelFrame;
        // The clamp keeps the bit rate between 250,000 and 24,000,000 whatever the size or
        // quality.
        return new EncodingInfo("h264", width, height, (int)Math.Clamp(estimated, 250_000, 24_000_000));
    }
}

/// <summary>A desktop or capture size in pixels.</summary>
public sealed record DeskSize(int Width, int Height)
{
    /// <summary>
    /// Each side 480–5120 and at most 4480 × 2520 pixels in all, the limits that Validate reports.
    /// </summary>
    [JsonIgnore] public bool IsValid => Width is >= 480 and <= 5120 && Height is >= 480 and <= 5120 &&
        (long)Width * Height <= 4480L * 2520;
}

public static class CaptureModes
{
    /// <summary>App Windows arranges three columns only at these two sizes.</summary>
    public static bool PanelSize(DeskSize size) => size is { Width: 2400 or 2000, Height: 1280 };
}
