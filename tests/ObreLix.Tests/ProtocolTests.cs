/*
 * Checks that frames built by PacketBuilder survive PacketParser fed one byte at a time, with the
 * header and TL fields and a zero-padded payload. It also checks the exact wire bytes of the start
 * command, that a corrupted frame is dropped without losing the next good one, and how
 * PacketBuilder.Parse handles good, bad-checksum, bad-preamble and short frames.
 */
using VelteVan.Core.BLE;
using VelteVan.Core.Protocol;

namespace ObreLix.Tests;

public class ProtocolTests
{
    // Nine payload bytes: TL header (response, command, length, pad) + five data bytes.
    private static readonly byte[] Payload = { 0x51, 0x37, 0x05, 0x00, 1, 2, 3, 4, 5 };

    /// <summary>
    /// All frames go, byte by byte in order, through one parser, so a bad frame must not stop it
    /// from finding the next one.
    /// </summary>
    private static List<PacketParser.ParsedPacket> Feed(params byte[][] frames)
    {
        var got = new List<PacketParser.ParsedPacket>();
        var parser = new PacketParser(got.Add);
        foreach (var frame in frames)
            foreach (var b in frame)
                parser.ProcessByte(b);
        return got;
    }

    [Fact]
    public void Built_frame_fed_byte_by_byte_gives_back_header_tl_fields_and_payload()
    {
        // Seq 0xFE makes the header sum wrap past 0xFF.
        var frame = PacketBuilder.Build(tlType: 0x04, seqNum: 0xFE, Payload);

        var p = Assert.Single(Feed(frame));

        Assert.Equal(0x04, p.DlCommand);
        Assert.Equal(0xFE, p.SeqNum);
        // Nine payload bytes are padded to 12, which is three 4-byte words.
        Assert.Equal(3, p.DwCount);
        Assert.Equal(0x51, p.TlResponse);
        Assert.Equal(0x37, p.TlCommand);
        Assert.Equal(0x05, p.TlLength);
        Assert.Equal(new byte[] { 0x51, 0x37, 0x05, 0x00, 1, 2, 3, 4, 5, 0, 0, 0 }, p.Payload);
    }

    [Fact]
    public void Build_writes_the_documented_wire_bytes()
    {
        // Header check = 0xFF - (4 + 0 + 1) = 0xFA; checksum = ~0x00000071, little-endian.
        Assert.Equal(
            new byte[] { 0xFF, 0x00, 0xFF, 0x00, 0x04, 0x00, 0x01, 0xFA, 0x71, 0, 0, 0, 0x8E, 0xFF, 0xFF, 0xFF },
            PacketBuilder.BuildMonStart());
    }

    [Theory]
    [InlineData(7)]   // header check byte
    [InlineData(10)]  // TL length byte, covered by the DW checksum
    [InlineData(20)]  // checksum byte
    [InlineData(2)]   // preamble
    public void Corrupted_frame_is_dropped_and_the_next_good_frame_still_parses(int index)
    {
        // Flipping one bit in the header, the checksummed body or the preamble must make the
        // parser drop the frame and resynchronise on the next one.
        var bad = PacketBuilder.Build(0x02, 0x10, Payload);
        bad[index] ^= 0x01;
        var good = PacketBuilder.Build(0x02, 0x11, Payload);

        var p = Assert.Single(Feed(bad, good));

        Assert.Equal(0x11, p.SeqNum);
        Assert.Equal(0x37, p.TlCommand);
    }

    [Fact]
    public void Parse_reads_a_good_frame_and_flags_a_bad_checksum()
    {
        // A non-posted frame carries TL type 0x02. Its payload is the response code followed by
        // the data, whose first byte is read back as OriginalCmd.
        var frame = PacketBuilder.BuildNonPosted(0x22, 0x37, new byte[] { 9, 8, 7 });

        var ok = PacketBuilder.Parse(frame);
        Assert.NotNull(ok);
        Assert.True(ok.ChecksumValid);
        Assert.Equal(0x02, ok.TlType);
        Assert.Equal(0x22, ok.SeqNum);
        Assert.Equal(1, ok.DwCount);
        Assert.Equal(0x37, ok.ResponseCode);
        Assert.Equal(9, ok.OriginalCmd);
        Assert.Equal(new byte[] { 0x37, 9, 8, 7 }, ok.Payload);

        // A flipped payload bit still parses, but the checksum no longer matches.
        frame[9] ^= 0x40;
        var bad = PacketBuilder.Parse(frame);
        Assert.NotNull(bad);
        Assert.False(bad.ChecksumValid);
    }

    [Theory]
    [InlineData(0, 0x00)] // broken preamble
    [InlineData(-1, 0)]   // truncated: last byte missing
    public void Parse_returns_null_for_a_bad_preamble_or_a_short_frame(int index, byte value)
    {
        // Either the first preamble byte is zeroed or the last byte is cut off.
        var frame = PacketBuilder.Build(0x02, 1, new byte[8]);
        if (index < 0)
            frame = frame[..^1];
        else
            frame[index] = value;

        Assert.Null(PacketBuilder.Parse(frame));
    }
}
