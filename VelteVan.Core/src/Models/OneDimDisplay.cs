namespace VelteVan.Core.Models;

/// <summary>One-dimensional table decoded/encoded readings.
/// Measured rawMultiplier values: 0,1,2,4,5,20,25,50 (note: no multiplier=3).
/// The "true" physical value = raw * multiplier. The 1D editor lets user type
/// either true value or raw; underlying storage is always raw bytes.</summary>
public static class OneDimDisplay
{
    /// <summary>Bump multiplier to 1 when 0 so that value == raw in displays.</summary>
    public static int EffectiveMultiplier(int multiplier) => multiplier < 1 ? 1 : multiplier;

    /// <summary>
    /// Widened to long before multiplying, so a large raw value times the multiplier cannot
    /// overflow int.
    /// </summary>
    public static long ToDisplay(int raw, int multiplier) => (long)raw * EffectiveMultiplier(multiplier);

    public static bool TryFromDisplay(double display, int multiplier, out int raw)
    {
        int m = EffectiveMultiplier(multiplier);
        var q = display / m;
        // Rejects values that are not a whole multiple. With multiplier 5, 12 gives 2.4 and fails,
        // while 15 gives raw 3.
        if (Math.Abs(q - Math.Round(q)) > 1e-6) { raw = 0; return false; }
        raw = (int)Math.Round(q);
        return true;
    }
}
