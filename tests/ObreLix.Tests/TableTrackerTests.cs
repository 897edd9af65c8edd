using VelteVan.Core.Models;

namespace ObreLix.Tests;

public class TableTrackerTests
{
    // Floor midpoints: 15 (15.5), 30 (30.5), 120, 225.
    private static readonly byte[] Axis = { 10, 21, 40, 200, 250 };

    [Theory]
    [InlineData(5, 0, -1)]    // below the first point: no lower neighbour
    [InlineData(10, 0, 1)]    // on the first point leans up
    [InlineData(14, 0, 1)]
    [InlineData(15, 1, 0)]    // floor midpoint of 10/21 goes to the upper bucket, leaning down
    [InlineData(21, 1, 2)]    // on an interior point leans up
    [InlineData(224, 3, 4)]   // 200 + 250 must not wrap in a byte
    [InlineData(225, 4, 3)]   // last bucket below the last point leans down
    [InlineData(250, 4, -1)]  // on the last point
    [InlineData(255, 4, -1)]  // above the last point
    public void FindIndex_buckets_by_floor_midpoints(byte value, int index, int side)
        => Assert.Equal((index, side), TableTracker.FindIndex(Axis, value));

    [Fact]
    public void FindIndex_on_a_single_point_axis_has_no_neighbour()
        => Assert.Equal((0, -1), TableTracker.FindIndex(new byte[] { 50 }, 99));

    private static TuningTable Table() => new()
    {
        LoadAxis = Enumerable.Range(0, 8).Select(i => (byte)(20 + i * 10)).ToArray(),
        RpmAxis = Enumerable.Range(0, 24).Select(i => (byte)(10 + i * 9)).ToArray(),
    };

    private static AfrTable Afr()
    {
        var t = Table();
        return new AfrTable
        {
            Data = new byte[AfrTable.DataBytes], LoadAxis = t.LoadAxis, RpmAxis = t.RpmAxis,
            MaxRaw = 0, MinRaw = 0, Mult = 1, Sign = 0,
        };
    }

    [Theory]
    [InlineData(EcuVariant.SingleCylinder, false)]
    [InlineData(EcuVariant.TwoCylinder, true)]
    public void CalculateAll_tracks_loaded_tables_and_the_second_bank_only_for_two_cylinders(EcuVariant variant, bool twoCyl)
    {
        var info = new EcuInfo { AppInfoVersion = 0x01, FwVersion = 150 };
        var session = new EcuSession
        {
            Info = info,
            Layout = MemoryLayout.For(info, variant),
            Variant = variant,
            Fuel_PulseWidth1 = Table(),
            Fuel_PulseWidth_Adjust1 = Table(),
            AFR_Target1 = Afr(),
            Fuel_PulseWidth2 = Table(),
            AFR_Target2 = Afr(),
        };
        var frame = new DiagnosticsFrame { RPM_Raw = 28, Load = 50, TPS_Percent = 20 };

        var result = TableTracker.CalculateAll(session, frame);

        var expectedKeys = new List<string> { "Fuel_PulseWidth1", "Fuel_PulseWidth_Adjust1", "AFR_Target1" };
        if (twoCyl) expectedKeys.AddRange(new[] { "Fuel_PulseWidth2", "AFR_Target2" });
        Assert.Equal(expectedKeys.OrderBy(k => k), result.Keys.OrderBy(k => k));

        // rpm 28 sits on column 2, load 50 on row 3; adjust tables use TPS 20 (row 0).
        Assert.Equal(new DiagnosticsTracker(2, 3, 3, 4), result["Fuel_PulseWidth1"]);
        Assert.Equal(new DiagnosticsTracker(2, 3, 3, 4), result["AFR_Target1"]);
        Assert.Equal(new DiagnosticsTracker(2, 3, 0, 1), result["Fuel_PulseWidth_Adjust1"]);
    }
}
