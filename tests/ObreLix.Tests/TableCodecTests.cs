/*
 * Checks that each table codec decodes the simulated BLE service's tables and writes back the
 * bytes it read. A 2D table has 8 load rows by 24 RPM columns, row-major, in 228 bytes: 192 cells,
 * 8 load bytes, 24 RPM bytes, then max, min, multiplier and sign. Each byte's meaning is checked
 * from both sides: raw wire bytes in, decoded values out, and encoded bytes back.
 */
using VelteVan.Core.BLE;
using VelteVan.Core.Models;

namespace ObreLix.Tests;

public class TableCodecTests
{
    private const ushort Addr = 0x00E4;
    /// <summary>
    /// xUnit builds a new class instance per test, so each test gets its own simulator.
    /// </summary>
    private readonly SimBleService _sim = new();

    // The program reads a 2D table in two chunks.
    private async Task<(byte[], byte[])> Read2DAsync()
        => ((await _sim.ReadTable2DAsync(Addr, 127)).Payload, (await _sim.ReadTable2DAsync((ushort)(Addr + 128), 100)).Payload);

    [Fact]
    public async Task Tuning_table_read_in_two_chunks_decodes_the_sim_table()
    {
        var (p1, p2) = await Read2DAsync();

        var t = TuningTable.FromSplitResponses(p1, p2);

        // The sim's cell at (row, col) is 30 + col·8 + row·3, e.g. (2, 5) gives 76.
        for (int row = 0; row < TuningTable.Rows; row++)
            for (int col = 0; col < TuningTable.Cols; col++)
                Assert.Equal(30 + col * 8 + row * 3, t.GetCell(row, col));
        Assert.Equal(Enumerable.Range(0, 8).Select(i => 20 + i * 10), t.LoadValues);
        // RPM axis bytes are scaled by 100: index 23 gives (10 + 207) · 100 = 21700.
        Assert.Equal(Enumerable.Range(0, 24).Select(i => (10 + i * 9) * 100), t.RpmValues);
        Assert.Equal((255, 0, 1, 0), (t.MaxRaw, t.MinRaw, t.Mult, t.Sign));
    }

    [Fact]
    public async Task Afr_table_read_in_two_chunks_decodes_the_sim_table()
    {
        var (p1, p2) = await Read2DAsync();

        var t = AfrTable.FromSplitResponses(p1, p2);

        // AFR cells are raw bytes divided by ten.
        Assert.Equal(7.6, t.GetCell(2, 5), 6);    // 30 + 40 + 6
        // Row 7, column 23 is 30 + 184 + 21 = 235, so 23.5.
        Assert.Equal(23.5, t.GetCell(7, 23), 6);  // last cell, from the second chunk
        Assert.Equal(90, t.LoadValues[7]);
        Assert.Equal(21700, t.RpmValues[23]);
        // The max display is 255 divided by ten.
        Assert.Equal((25.5, 0.0, 1, 0), (t.MaxAfrDisplay, t.MinAfrDisplay, t.Mult, t.Sign));
    }

    [Fact]
    public async Task One_dim_table_read_decodes_the_sim_table()
    {
        var t = OneDimTable.FromWire((await _sim.ReadTable1DAsync(0x0018, 23)).Payload, 4);

        Assert.Equal(new[] { 0, 10, 20, 30, 40, 50, 60, 70 }, t.RawAxis);
        Assert.Equal(new[] { 20, 26, 32, 38, 44, 50, 56, 62 }, t.ConvValues);
        Assert.Equal((255, 0, 1, 1), (t.MaxRaw, t.MinRaw, t.RawMultiplier, t.ConvMultiplier));
    }

    [Fact]
    public async Task Sub_table_read_decodes_the_sim_table()
    {
        var t = SubTable.FromPayload((await _sim.ReadSubTableAsync(0x0030)).Payload);

        for (int row = 0; row < SubTable.Rows; row++)
            for (int col = 0; col < SubTable.Cols; col++)
                Assert.Equal(40 + row * 6 + col, t.GetCell(row, col));
        // The test reads four load axis entries.
        Assert.Equal(new[] { 5, 15, 40, 70 }, Enumerable.Range(0, 4).Select(t.GetLoad));
        // Each of the six RPM bands has a low and a high bound.
        Assert.Equal((1500, 2000, 11500, 12000), (t.GetRpmLo(0), t.GetRpmHi(0), t.GetRpmLo(5), t.GetRpmHi(5)));
    }

    [Fact]
    public void Tuning_table_survives_the_split_write_and_read_back()
    {
        // The cells wrap modulo 256. With Sign set, MinRaw 0xEC reads as −20.
        var table = new TuningTable
        {
            Data = Enumerable.Range(0, TuningTable.DataBytes).Select(i => (byte)(i * 7)).ToArray(),
            LoadAxis = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 },
            RpmAxis = Enumerable.Range(50, 24).Select(i => (byte)i).ToArray(),
            MaxRaw = 0x14, MinRaw = 0xEC, Mult = 2, Sign = 1,
        };
        // Prepends the four-byte response header that FromSplitResponses expects, with the body
        // length in its third byte.
        static byte[] Framed(byte[] body) => new byte[] { 0x51, 0x41, (byte)body.Length, 0 }.Concat(body).ToArray();

        var back = TuningTable.FromSplitResponses(Framed(table.ToWirePayloadPart1()), Framed(table.ToWirePayloadPart2()));

        // 128 + 100 bytes cover the full 228-byte payload.
        Assert.Equal((128, 100), (table.ToWirePayloadPart1().Length, table.ToWirePayloadPart2().Length));
        Assert.Equal(table.ToWirePayload(), back.ToWirePayload());
        Assert.Equal((-20, 20), (back.MinDataVal, back.MaxDataVal));
    }

    [Fact]
    public void Afr_table_wire_round_trip_keeps_every_byte()
    {
        // A distinct pattern per position means any dropped or shifted byte breaks equality.
        var wire = Enumerable.Range(0, AfrTable.TotalPayloadBytes).Select(i => (byte)(i * 13 + 5)).ToArray();

        Assert.Equal(wire, AfrTable.FromWirePayload(wire).ToWirePayload());
    }

    [Fact]
    public void Afr_cell_adjust_clamps_to_the_tables_own_limits()
    {
        var wire = new byte[AfrTable.TotalPayloadBytes];
        wire[0] = 160;                      // 16.0 AFR
        // Offset 224 holds the max and offset 225 the min, both in tenths of AFR.
        wire[224] = 180; wire[225] = 100;   // max 18.0, min 10.0
        var t = AfrTable.FromWirePayload(wire);

        Assert.Equal(16.5, t.WithCellAdjusted(0, 0, 0.5).GetCell(0, 0), 6);
        // 16.0 + 5 = 21.0 is capped at the table's own max of 18.0.
        Assert.Equal(18.0, t.WithCellAdjusted(0, 0, 5).GetCell(0, 0), 6);
        // A caller's maxAfr tightens the cap below the table's limit.
        Assert.Equal(15.0, t.WithCellAdjusted(0, 0, 5, maxAfr: 15.0).GetCell(0, 0), 6);

        // A signed table of −2.0 to 2.0 keeps a negative cell.
        wire[0] = 0xFB; wire[224] = 20; wire[225] = 0xEC; wire[227] = 1;
        // 0xFB is −5, so −0.5, and −0.2 gives −0.7, above the −2.0 floor.
        Assert.Equal(-0.7, AfrTable.FromWirePayload(wire).WithCellAdjusted(0, 0, -0.2).GetCell(0, 0), 6);
    }

    [Fact]
    public void Data_only_sub_table_shorter_than_the_grid_serialises_with_zero_cells()
    {
        var data = Enumerable.Range(1, 12).Select(i => (byte)i).ToArray();
        // The second argument gives how many data bytes follow the four-byte header.
        var t = SubTable.FromDataOnlyPayload(new byte[] { 0x51, 0x42, 12, 0 }.Concat(data).ToArray(), 12);

        var full = t.ToFullPayload();
        // The full form pads missing cells to 24 with zeros, then adds the default load axis and
        // 12 zero RPM bytes.
        Assert.Equal(data.Concat(new byte[12]).Concat(SubTable.DefaultLoadAxis).Concat(new byte[12]), full);
        // Six columns: (1, 5) is index 11, the last supplied byte, while (3, 5) is padding.
        Assert.Equal((12, 0), (t.GetCell(1, 5), t.GetCell(3, 5)));
        // The wire form returns only the 12 bytes that were read.
        Assert.Equal(data, t.ToWirePayload());
    }

    [Theory]
    [InlineData(0, 246, 24.6)]
    [InlineData(1, -10, -1.0)]
    public void Two_dim_cells_decode_signed_only_when_sign_is_set(byte sign, int cell, double afr)
    {
        var wire = new byte[TuningTable.TotalPayloadBytes];
        // Cell (2, 5) sits at 2·24 + 5, since rows are 24 bytes.
        wire[2 * 24 + 5] = 0xF6;
        wire[227] = sign;

        // 0xF6 is 246 unsigned or −10 signed, and the AFR reading is that value over ten.
        Assert.Equal(cell, TuningTable.FromWirePayload(wire).GetCell(2, 5));
        Assert.Equal(afr, AfrTable.FromWirePayload(wire).GetCell(2, 5), 6);
    }

    [Theory]
    [InlineData(0, 0, 255, 255, 200)]
    [InlineData(1, 0, -1, 255, -56)]  // max/min follow the raw flag
    [InlineData(0, 1, 255, -1, 200)]
    public void One_dim_values_decode_by_their_own_signed_flag(byte rawFlag, byte convFlag, int raw, int conv, int max)
    {
        var wire = new byte[OneDimTable.WireLength];
        // Offset 3 is raw axis entry 3 and offset 11 is conversion entry 3, since conversion
        // values start at 8.
        wire[3] = wire[11] = 0xFF;
        // MaxRaw at offset 16 decodes by the raw flag, so 200 becomes −56.
        wire[16] = 200;
        wire[18] = rawFlag;
        wire[19] = convFlag;
        // The conversion offset always reads signed: it is −5 under every flag combination.
        wire[23] = 0xFB;

        var t = OneDimTable.FromWire(wire);

        Assert.Equal((raw, conv, max, -5), (t.RawAxis[3], t.ConvValues[3], t.MaxRaw, (int)t.ConvOffset));
        // Re-encoding reproduces every byte, flags and offset included.
        Assert.Equal(wire, t.ToWirePayload());
    }

    [Theory]
    [InlineData(0, 300, 255, 255)]
    [InlineData(0, -5, 0, 0)]
    [InlineData(1, -200, 0x80, -128)]
    [InlineData(1, 200, 0x7F, 127)]
    public void One_dim_encode_clamps_to_the_byte_range(byte signedFlag, int value, byte expected, int readBack)
    {
        var t = new OneDimTable { RawSignedFlag = signedFlag, ConvSignedFlag = signedFlag, MaxRaw = value };
        t.RawAxis[0] = t.ConvValues[7] = value;

        var wire = t.ToWirePayload();

        // Values outside the byte range clamp: 0–255 unsigned, and −128 to 127 signed, stored as
        // 0x80 or 0x7F. Offsets 0, 15 and 16 are RawAxis[0], ConvValues[7] and MaxRaw.
        Assert.Equal((expected, expected, expected), (wire[0], wire[15], wire[16]));
        Assert.Equal(readBack, OneDimTable.FromWire(wire).RawAxis[0]);
    }
}
