/*
 * Checks the text, label and unit each diagnostics channel shows for a fixed frame, the fallback
 * for undefined channel numbers, and how the strip reassigns a slot.
 */
using System.Globalization;
using ObreLix.ViewModels;
using VelteVan.Core.Models;

namespace ObreLix.Tests;

/// <summary>What the diagnostics strip shows for each channel.</summary>
public class DiagChannelTests
{
    /// <summary>
    /// The expected strings below are scaled from these raw values: RPM_Raw 125 gives 12,500 and
    /// FuelStartAngle1_Raw 20 gives 60. RPMState_Packed 0x12 yields Accel and lifts MeterSpeed from
    /// 44 to 300.
    /// </summary>
    private static readonly DiagnosticsFrame Frame = new()
    {
        RPM_Raw = 125, VBAT_deciV = 126, O2_AFR_x10 = 147, FuelStartAngle1_Raw = 20,
        MAP_Hi_Avg_Raw = 44, RPMState_Packed = 0x12, CrankState_Raw = 0x36, ThrottleState_Packed = 0x02,
    };

    [Theory]
    [InlineData(DiagChannel.RPM, "12,500")]
    [InlineData(DiagChannel.VBAT, "12.6")]
    [InlineData(DiagChannel.AFR, "14.7")]
    [InlineData(DiagChannel.FuelStartAngle1, "60")]
    [InlineData(DiagChannel.MeterSpeed, "300")]
    [InlineData(DiagChannel.CrankState, "6")]
    [InlineData(DiagChannel.ThrottleState, "Decel")]
    [InlineData(DiagChannel.RPMState, "Accel")]
    public void ValueIsTheChannelsReadingOfTheFrame(DiagChannel channel, string expected)
    {
        // Switches to the invariant culture so the comma separator and the decimal point match on
        // any machine. The finally block restores the culture even when the assertion fails.
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        try { Assert.Equal(expected, channel.GetValue(Frame)); }
        finally { CultureInfo.CurrentCulture = culture; }
    }

    [Fact]
    public void EveryChannelHasALabelAndUnknownOnesFallBack()
    {
        foreach (var channel in Enum.GetValues<DiagChannel>())
            Assert.False(string.IsNullOrEmpty(channel.GetLabel()));
        Assert.Equal("Battery", DiagChannel.VBAT.GetLabel());
        Assert.Equal("V", DiagChannel.VBAT.GetUnit());
        Assert.Equal(string.Empty, DiagChannel.CrankState.GetUnit());

        // A number outside the enum must not throw: its label is the number itself and its value a
        // dash.
        var unknown = (DiagChannel)99;
        Assert.Equal("99", unknown.GetLabel());
        Assert.Equal("—", unknown.GetValue(Frame));
    }

    [Fact]
    public void AssigningASlotShowsTheNewChannelAndIgnoresBadIndexes()
    {
        using var ble = new VelteVan.Core.BLE.SimBleService();
        var strip = new DiagnosticsStripViewModel(ble);
        // The slot is filled from the frame first, so the dash below shows that reassigning it
        // clears the old reading.
        strip.Slots[0].UpdateFromFrame(Frame);

        strip.AssignSlot(0, DiagChannel.AFR);
        // Index 6 is one past the six slots and must change nothing, leaving the last slot on
        // SparkAngle2.
        strip.AssignSlot(6, DiagChannel.RPM);

        Assert.Equal("AFR", strip.Slots[0].Label);
        Assert.Equal("λ", strip.Slots[0].Unit);
        Assert.Equal("—", strip.Slots[0].Value);
        Assert.Equal(6, strip.Slots.Count);
        Assert.Equal(DiagChannel.SparkAngle2, strip.Slots[5].Channel);
    }
}
