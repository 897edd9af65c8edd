using System.Windows.Media;

namespace ObreLix.ViewModels.Tables;

/// <summary>Computes heatmap color and contrasting text color for a cell value.</summary>
public static class HeatmapHelper
{
    private static readonly Color[] Stops =
    [
        Color.FromRgb(  0,  80, 180),   // Deep ocean blue
        Color.FromRgb(  0, 150, 200),   // Teal-blue
        Color.FromRgb(  0, 200, 200),   // Cyan
        Color.FromRgb(  0, 200, 100),   // Bright green
        Color.FromRgb( 80, 200,   0),   // Yellow-green
        Color.FromRgb(150, 220,   0),   // Chartreuse
        Color.FromRgb(220, 220,   0),   // Yellow
        Color.FromRgb(255, 128,  0),    // Orange
    ];

    public static (SolidColorBrush Background, SolidColorBrush Foreground) GetCellColors(double value, double minVal, double maxVal)
    {
        var background = GetBackground(value, minVal, maxVal);
        // Perceived brightness uses 0.299/0.587/0.114 weights. Yellow (220,220,0) gives about 195,
        // above 140, so the text is dark; deep blue (0,80,180) gives about 67, so the text is
        // white.
        double lumBg = 0.299 * background.Color.R + 0.587 * background.Color.G + 0.114 * background.Color.B;
        var foreground = lumBg > 140
            ? new SolidColorBrush(Color.FromRgb(32, 32, 32))
            : Brushes.White;
        return (background, foreground);
    }

    /// <summary>Tracker highlight for the cell at the tracked grid coordinate (yellow).</summary>
    public static SolidColorBrush TrackerHighlight => new(Color.FromRgb(255, 255, 0));  // Yellow

    /// <summary>Tracker highlight for cells adjacent to the tracked coordinate (orange).</summary>
    public static SolidColorBrush TrackerAdjacent => new(Color.FromRgb(255, 165, 0));  // Orange

    private static SolidColorBrush GetBackground(double value, double minVal, double maxVal)
    {
        double range = maxVal - minVal;
        // When max equals min, or min exceeds max, every cell gets the middle green stop. This
        // also avoids dividing by zero.
        if (range <= 0) return new SolidColorBrush(Stops[3]);

        // Values outside min..max are clamped to the first or last stop.
        double t = Math.Clamp((value - minVal) / range, 0.0, 1.0);

        // Map t to a fractional stop index
        double pos = t * (Stops.Length - 1);
        // With 8 stops, t=0.5 gives pos 3.5, so the colour is halfway between stops 3 and 4. At
        // t=1, pos is 7 and b is capped at 7 with frac 0, so the index stays in range.
        int a = (int)Math.Floor(pos);
        int b = Math.Min(a + 1, Stops.Length - 1);
        double frac = pos - a;

        var color = Lerp(Stops[a], Stops[b], frac);
        return new SolidColorBrush(color);
    }

    /// <summary>
    /// The byte cast truncates rather than rounds. With t in 0..1 the result stays between the two
    /// channel values, so it never overflows.
    /// </summary>
    private static Color Lerp(Color a, Color b, double t) =>
        Color.FromRgb(
            (byte)(a.R + (b.R - a.R) * t),
            (byte)(a.G + (b.G - a.G) * t),
            (byte)(a.B + (b.B - a.B) * t));
}
