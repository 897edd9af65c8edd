/*
 * Checks how the app info version picks a generation and its command set, and how MemoryLayout
 * places and gates tables from generation, firmware version and cylinder variant. Regions are
 * compared as address and length pairs, so these tests pin the exact memory map each combination
 * produces.
 */
using VelteVan.Core.Models;
using VelteVan.Core.Protocol;

namespace ObreLix.Tests;

public class LayoutTests
{
    /// <summary>
    /// Builds a layout from an EcuInfo carrying only the app info version and firmware version,
    /// single-cylinder unless a variant is given.
    /// </summary>
    private static MemoryLayout Layout(byte appInfo, byte fw, EcuVariant variant = EcuVariant.SingleCylinder)
        => MemoryLayout.For(new EcuInfo { AppInfoVersion = appInfo, FwVersion = fw }, variant);

    [Theory]
    [InlineData(0xF5, GenerationType.Gen1)]
    [InlineData(0x01, GenerationType.Gen2)]
    [InlineData(0x02, GenerationType.Gen3)]
    public void ResolveGeneration_maps_the_app_info_version(byte version, GenerationType expected)
        => Assert.Equal(expected, GenerationConfig.ResolveGeneration(version));

    [Fact]
    public void Unknown_version_throws_for_generation_config_and_layout()
    {
        // An unknown app info version throws both when it is resolved directly and when a layout
        // is built from it. An undefined generation value throws an argument-range error instead.
        Assert.Throws<InvalidOperationException>(() => GenerationConfig.ResolveGeneration(0x03));
        Assert.Throws<InvalidOperationException>(() => Layout(0x03, 150));
        Assert.Throws<ArgumentOutOfRangeException>(() => GenerationConfig.For((GenerationType)0x7F));
    }

    [Theory]
    [InlineData(GenerationType.Gen2, 0x41, 0x49, 0x30)]
    [InlineData(GenerationType.Gen3, 0x45, 0x4D, 0x33)]
    public void Gen3_has_its_own_user_table_and_unlock_commands(GenerationType gen, byte readUser, byte writeUser, byte unlock)
    {
        var c = GenerationConfig.For(gen);

        // Only the user-table read and write commands and the unlock command differ between the
        // two generations; the plain 2D commands are shared.
        Assert.Equal((readUser, writeUser, unlock), (c.ReadCmd2DUser, c.WriteCmd2DUser, c.UnlockCmd));
        Assert.Equal((0x41, 0x49), (c.ReadCmd2D, c.WriteCmd2D));
    }

    [Theory]
    [InlineData(79, 18)]
    [InlineData(80, 24)]
    [InlineData(83, 26)]
    [InlineData(90, 34)]
    [InlineData(130, 37)]
    public void Gen2_firmware_gates_the_1D_tables(byte fw, int available)
    {
        // Firmware thresholds widen the usable range while the full list always holds 37 tables.
        // For example, firmware 80 gives 24 tables, so the last is index 23 at 23 × 24 = 0x228, 23
        // bytes long.
        var layout = Layout(0x01, fw);

        Assert.Equal(37, layout.OneDimTables.Length);
        Assert.Equal(Enumerable.Range(0, available), layout.Available1DTables.Select(t => t.Index));
        // 23-byte tables at a 24-byte stride from 0x0000.
        Assert.Equal(new MemoryRegion((ushort)((available - 1) * 24), 23), layout.OneDimTables[available - 1]);
    }

    [Fact]
    public void Gen2_misc_blocks_appear_from_firmware_150()
    {
        // Below firmware 150 only the core misc block is available, even on a two-cylinder unit.
        var before = Layout(0x01, 149, EcuVariant.TwoCylinder);
        Assert.True(before.MiscCore.IsAvailable);
        Assert.DoesNotContain(true, new[] { before.MiscLaunchFuel, before.MiscLaunchFuel2, before.MiscAuxOut, before.MiscExtended }.Select(r => r.IsAvailable));

        var from = Layout(0x01, 150, EcuVariant.TwoCylinder);
        // From firmware 150 the four blocks follow at a 12-byte stride, at 0x88, 0x94, 0xA0 and
        // 0xAC.
        Assert.Equal(new MemoryRegion(0x0088, 11), from.MiscLaunchFuel);
        Assert.Equal(new MemoryRegion(0x0094, 11), from.MiscLaunchFuel2);
        Assert.Equal(new MemoryRegion(0x00A0, 11), from.MiscAuxOut);
        Assert.Equal(new MemoryRegion(0x00AC, 115), from.MiscExtended);
    }

    [Theory]
    [InlineData(0x01, EcuVariant.SingleCylinder, false)]
    [InlineData(0x01, EcuVariant.TwoCylinder, true)]
    [InlineData(0x01, EcuVariant.TwoCylinderR15, true)]
    [InlineData(0xF5, EcuVariant.TwoCylinder, false)] // Gen1 has no second bank
    public void Second_table_bank_exists_only_for_a_two_cylinder_variant(byte appInfo, EcuVariant variant, bool expected)
    {
        // Firmware 150 is fixed here, so only the generation and the variant decide whether every
        // second-bank table is available.
        var l = Layout(appInfo, 150, variant);

        Assert.All(new[]
        {
            l.Fuel_PulseWidth2, l.Spark_Angle2, l.AFR_Target2, l.Fuel_Angle2D_2, l.Fuel_PulseWidth_Adjust2,
            l.Spark_Angle_Adjust2, l.AFR_Target2_SubTable, l.Fuel_PulseWidth_Adjust2_SubTable, l.Spark_Angle_Adjust2_SubTable,
        }, r => Assert.Equal(expected, r.IsAvailable));
        if (expected)
            Assert.Equal(new MemoryRegion(0x0720, MemoryLayout.LenAFRTable), l.AFR_Target2);
    }

    [Fact]
    public void Gen3_moves_the_adjust_tables_and_keeps_the_rest_of_gen2()
    {
        // The two layouts differ only in the app info version, so any region that moves is due to
        // Gen3 itself.
        var gen2 = Layout(0x01, 90, EcuVariant.TwoCylinder);
        var gen3 = Layout(0x02, 90, EcuVariant.TwoCylinder);

        Assert.Equal(new MemoryRegion(0x0474, 227), gen2.Fuel_PulseWidth_Adjust1);
        // Gen3 packs the four adjust tables from 0x0000 at a 228-byte stride (0xE4, 0x1C8, 0x2AC),
        // while Gen2 keeps the first one at 0x0474.
        Assert.Equal(new MemoryRegion(0x0000, 227), gen3.Fuel_PulseWidth_Adjust1);
        Assert.Equal(new MemoryRegion(0x00E4, 227), gen3.Spark_Angle_Adjust1);
        Assert.Equal(new MemoryRegion(0x01C8, 227), gen3.Fuel_PulseWidth_Adjust2);
        Assert.Equal(new MemoryRegion(0x02AC, 227), gen3.Spark_Angle_Adjust2);
        Assert.Equal(gen2.Fuel_PulseWidth1, gen3.Fuel_PulseWidth1);
        Assert.Equal(gen2.Fuel_PulseWidth2, gen3.Fuel_PulseWidth2);
        Assert.Equal(gen2.OneDimTables, gen3.OneDimTables);

        // The default single-cylinder Gen3 layout has no second fuel adjust table.
        Assert.False(Layout(0x02, 90).Fuel_PulseWidth_Adjust2.IsAvailable);
    }

    [Fact]
    public void Gen1_sub_tables_overlap_no_table()
    {
        // Firmware 90 with the default single-cylinder variant.
        var l = Layout(0xF5, 90);
        var tables = new[]
        {
            l.Fuel_PulseWidth1, l.Spark_Angle1, l.AFR_Target1, l.Fuel_Angle2D, l.Secondary_Load_Conversion,
            l.Fuel_PulseWidth_Adjust1, l.Spark_Angle_Adjust1,
        };

        // Two ranges are disjoint when one ends at or before the other starts. Each sub-table
        // spans SubTable.DataBytes and each table TuningTable.TotalPayloadBytes from its address.
        foreach (var sub in new[] { l.AFR_Target1_SubTable, l.Fuel_PulseWidth_Adjust1_SubTable, l.Spark_Angle_Adjust1_SubTable })
            Assert.All(tables, t => Assert.True(sub.Address + SubTable.DataBytes <= t.Address
                                                || sub.Address >= t.Address + TuningTable.TotalPayloadBytes));
    }
}
