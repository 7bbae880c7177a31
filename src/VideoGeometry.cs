/*
 * Converts a point in a view to 0-to-1 coordinates of a video that is scaled to fit and centered,
 * keeping its aspect ratio.
 */
namespace DrariLia.Core;

public static class VideoGeometry
{
    public static (double X, double Y)? Normalize(double x, double y, double videoW, double videoH, double viewW, double viewH, bool clamp = false)
    {
        if (!double.IsFinite(x) || !double.IsFinite(y) || videoW <= 0 || videoH <= 0 || viewW <= 0 || viewH <= 0) return null;
        var scale = Math.Min(viewW / videoW, viewH / videoH);
        var drawW = videoW * scale;
        var drawH = videoH * scale;
        // Example: 1920x1080 in a 1000x1000 view draws at 1000x562.5, leaving 218.75 above, so a y
        // of 218.75 gives 0.
        var normalizedX = (x - (viewW - drawW) / 2) / drawW;
        var normalizedY = (y - (viewH - drawH) / 2) / drawH;
        if (!clamp && (normalizedX < 0 || normalizedY < 0 || normalizedX > 1 || normalizedY > 1)) return null;
        return (Math.Clamp(normalizedX, 0, 1), Math.Clamp(normalizedY, 0, 1));
    }
}
