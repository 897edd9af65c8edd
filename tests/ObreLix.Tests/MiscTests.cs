/*
 * Checks how MiscValues splits the five misc read payloads into named block bodies, each with its
 * four-byte header dropped. It also checks that MiscBitSpecRegistry finds bit layouts only by
 * exact block and label, and that every spec refers to a field MiscFieldRegistry lists.
 */
using VelteVan.Core.Models;

namespace ObreLix.Tests;

public class MiscTests
{
    // Header bytes are 0xEE; body byte i holds (byte)i.
    private static byte[] Payload(int length)
        => Enumerable.Range(0, length).Select(i => i < 4 ? (byte)0xEE : (byte)(i - 4)).ToArray();

    [Fact]
    public void FromPayloads_skips_each_header_and_names_the_bytes()
    {
        // A 137-byte core body yields 136 bytes in Core, so the excess is dropped. Extended keeps
        // all 116 bytes.
        var misc = MiscValues.FromPayloads(
            Payload(4 + 137), Payload(4 + 12), Payload(4 + 12), Payload(4 + 12), Payload(4 + 116));

        Assert.Equal(136, misc.Core.Length);
        // Every body byte equals its index, so each named value shows which offset it was read
        // from.
        Assert.Equal(1200, misc.RPM_Limit);
        Assert.Equal(135, misc.Speed_Adjust_Percent);
        Assert.Equal((byte)5, misc.Fuel2_Ref_Angle_Hi);
        Assert.Equal((byte)11, misc.LaunchBoss_RPM_Persec_Up_Rate_div100);
        Assert.Equal((byte)8, misc.Idle_Threshold_TPS);
        Assert.Equal(116, misc.Extended.Length);
        Assert.Equal((byte)115, misc.Meter_FC_Mult);
        // VVA_Settings1 stays null with this 116-byte Extended body.
        Assert.Null(misc.VVA_Settings1);
    }

    [Theory]
    [InlineData(MiscBlock.Core, 139, 0)]        // short core leaves Core empty
    [InlineData(MiscBlock.Core, 140, 136)]
    [InlineData(MiscBlock.LaunchFuel, 15, 0)]  // never partial
    [InlineData(MiscBlock.LaunchFuel, 20, 12)] // extra bytes dropped
    [InlineData(MiscBlock.Extended, 4, 0)]     // header only
    [InlineData(MiscBlock.Extended, 155, 151)] // Extended takes the whole body
    public void FromPayloads_gives_each_block_its_full_body_or_nothing(MiscBlock block, int payloadLength, int bodyLength)
    {
        // Blocks are passed in MiscBlock order; the other optional blocks stay null.
        var args = new byte[]?[5];
        // Core always gets a full payload, and the block under test overwrites its slot when it is
        // Core itself. The other slots stay null, hence the null-forgiving arguments below.
        args[0] = Payload(140);
        args[(int)block] = Payload(payloadLength);
        var misc = MiscValues.FromPayloads(args[0]!, args[1]!, args[2]!, args[3]!, args[4]!);
        // The array follows MiscBlock order, so the enum value picks the body to check.
        var body = new[] { misc.Core, misc.LaunchFuel, misc.LaunchFuel2, misc.AuxOut, misc.Extended }[(int)block];

        Assert.Equal(Enumerable.Range(0, bodyLength).Select(i => (byte)i), body);
    }

    [Theory]
    [InlineData(MiscBlock.Core, "ShiftBoss_Enable", true)]
    [InlineData(MiscBlock.Extended, "ShiftBoss_Enable", false)] // right label, wrong block
    [InlineData(MiscBlock.Extended, "ISM_Settings1", true)]
    [InlineData(MiscBlock.Core, "ISM_Settings1", false)]
    [InlineData(MiscBlock.Core, "shiftboss_enable", false)]    // ordinal, case-sensitive
    [InlineData(MiscBlock.Core, "Crank_Teeth", false)]         // field without a bit layout
    public void Bit_spec_lookup_needs_block_and_label(MiscBlock block, string label, bool found)
    {
        // A match needs both the block and the exact, case-sensitive label.
        var spec = MiscBitSpecRegistry.Find(block, label);

        Assert.Equal(found, spec is not null);
        if (spec is not null)
            Assert.Equal((block, label), (spec.Block, spec.FieldLabel));
    }

    [Fact]
    public void Every_bit_spec_names_a_misc_field_in_the_same_block()
    {
        // Collects each field's block and label pair, so a spec with the right label in the wrong
        // block still fails.
        var fields = MiscFieldRegistry.All.Select(f => (f.Block, f.Label)).ToHashSet();

        Assert.All(MiscBitSpecRegistry.All, s => Assert.Contains((s.Block, s.FieldLabel), fields));
    }
}
