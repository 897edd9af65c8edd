using VelteVan.Core.Protocol;

namespace VelteVan.Core.Models;

/// <summary>
/// Knows where the ECU is cursored on every editable table. When raw RPM and load land
/// between two axis points, the bucket boundary is the midpoint between the two axis values —
/// not the axis itself. Floor of (a + b)/2 is used so a sample sitting exactly on the bucket
/// edge reads as the upper bucket.
/// </summary>
public static class TableTracker
{
    /// <summary>
    /// Returns the bucket index and the neighbouring axis index the value leans toward. The side is
    /// -1 when there is no neighbour on that side. The axis is expected in ascending order.
    /// </summary>
    public static (int Index, int Side) FindIndex(byte[] axis, byte value)
    {
        int n = axis.Length;
        // An empty or single-point axis always reports bucket 0 with no neighbour.
        if (n == 0) return (0, -1);
        if (n == 1) return (0, -1);

        // Below the first midpoint -> first bucket
        if (value < Midpoint(axis, 0, 1))
        {
            // A value equal to axis[0] leans toward index 1.
            int s = value < axis[0] ? -1 : 1;
            return (0, s);
        }

        // Interior
        for (int i = 1; i < n - 1; i++)
        {
            int bLow = Midpoint(axis, i - 1, i);
            int bHigh = Midpoint(axis, i, i + 1);
            // Half-open range: a value equal to bHigh belongs to the next bucket.
            if (bLow <= value && value < bHigh)
            {
                int s = value < axis[i] ? i - 1 : i + 1;
                return (i, s);
            }
        }

        // Last bucket
        int last = value < axis[n - 1] ? n - 2 : -1;
        return (n - 1, last);
    }

    /// <summary>
    /// The sum is done in int, so 200 + 250 gives 225 without byte wrap. Integer division floors,
    /// so 40 and 70 give 55.
    /// </summary>
    private static byte Midpoint(byte[] axis, int i, int j)
        => (byte)((axis[i] + axis[j]) / 2);

    public static DiagnosticsTracker Calculate(byte[] rpmAxis, byte[] loadAxis, byte rpmRaw, byte loadValue)
    {
        var (rIdx, rSide) = FindIndex(rpmAxis, rpmRaw);
        var (lIdx, lSide) = FindIndex(loadAxis, loadValue);
        return new DiagnosticsTracker(rIdx, rSide, lIdx, lSide);
    }

    /// <summary>
    /// Runs the tracker against every editable table that has been loaded into the session.
    /// Tables that haven't been loaded yet are skipped — the result dictionary holds slot names
    /// (e.g. "Fuel_PulseWidth1") to whatever the tracker found for them this tick.
    /// </summary>
    public static IReadOnlyDictionary<string, DiagnosticsTracker> CalculateAll(EcuSession session, DiagnosticsFrame frame)
    {
        var result = new Dictionary<string, DiagnosticsTracker>();
        // Read once, so every table is tracked against the same sample.
        byte rpm = frame.RPM_Raw;
        byte load = frame.Load;
        byte tps = frame.TPS_Percent;

        void Track(string name, TuningTable? t, byte axisValue)
        {
            // An unloaded table leaves no key, rather than a default entry.
            if (t is null) return;
            result[name] = Calculate(t.RpmAxis, t.LoadAxis, rpm, axisValue);
        }
        void TrackAfr(string name, AfrTable? t, byte axisValue)
        {
            if (t is null) return;
            result[name] = Calculate(t.RpmAxis, t.LoadAxis, rpm, axisValue);
        }

        Track(nameof(session.Fuel_PulseWidth1), session.Fuel_PulseWidth1, load);
        Track(nameof(session.Spark_Angle1), session.Spark_Angle1, load);
        Track(nameof(session.Fuel_Angle2D), session.Fuel_Angle2D, load);
        Track(nameof(session.Secondary_Load_Conversion), session.Secondary_Load_Conversion, load);
        TrackAfr(nameof(session.AFR_Target1), session.AFR_Target1, load);

        // Adjust tables are positioned by throttle position instead of load.
        Track(nameof(session.Fuel_PulseWidth_Adjust1), session.Fuel_PulseWidth_Adjust1, tps);
        Track(nameof(session.Spark_Angle_Adjust1), session.Spark_Angle_Adjust1, tps);

        // Second-cylinder tables are tracked only for two-cylinder sessions.
        if (session.IsTwoCylinder)
        {
            Track(nameof(session.Fuel_PulseWidth2), session.Fuel_PulseWidth2, load);
            Track(nameof(session.Spark_Angle2), session.Spark_Angle2, load);
            Track(nameof(session.Fuel_Angle2D_2), session.Fuel_Angle2D_2, load);
            TrackAfr(nameof(session.AFR_Target2), session.AFR_Target2, load);

            Track(nameof(session.Fuel_PulseWidth_Adjust2), session.Fuel_PulseWidth_Adjust2, tps);
            Track(nameof(session.Spark_Angle_Adjust2), session.Spark_Angle_Adjust2, tps);
        }

        return result;
    }
}
