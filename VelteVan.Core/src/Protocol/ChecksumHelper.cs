namespace VelteVan.Core.Protocol;

/// <summary>
/// Pure-functional checksum helpers for the frame protocol.
/// The algorithms operate directly on the unescaped logical byte sequence.
/// </summary>
public static class ChecksumHelper
{
    /// <summary>
    /// Computes the DW (Double-Word) additive checksum.
    ///
    /// Algorithm: Sum every 4-byte DWORD (little-endian) in <paramref name="data"/>,
    /// then return the bitwise NOT of that sum (~total).
    /// </summary>
    /// <param name="data">Payload bytes. Length must be a multiple of 4.</param>
    /// <returns>The 32-bit checksum.</returns>
    public static uint GenChecksumDW(ReadOnlySpan<byte> data)
    {
        // Checked up front because a trailing partial word would make data[i + 3] read past the
        // span and throw an index error instead.
        if (data.Length % 4 != 0)
            throw new ArgumentException("Data length must be a multiple of 4.", nameof(data));

        // Empty input skips the loop, so the result is ~0 = 0xFFFFFFFF.
        uint total = 0;
        for (int i = 0; i < data.Length; i += 4)
        {
            // Little-endian DWORD unpack
            uint dword = (uint)(data[i]
                              | (data[i + 1] << 8)
                              | (data[i + 2] << 16)
                              | (data[i + 3] << 24));
            // In the default unchecked context the sum wraps modulo 2^32, e.g. 0xFFFFFFFF + 2 = 1;
            // a checked build would throw here instead.
            total += dword;
        }

        return ~total; // bitwise NOT of the 32-bit sum
    }

    /// <summary>
    /// Writes <see cref="GenChecksumDW"/> to <paramref name="dest"/> as 4 bytes little-endian.
    /// Convenience wrapper used when appending a trailer to a payload.
    /// </summary>
    public static void WriteChecksumDW(ReadOnlySpan<byte> data, Span<byte> dest)
    {
        uint ck = GenChecksumDW(data);
        // dest must hold at least 4 bytes or this throws after the checksum is computed.
        // Little-endian: 0x12345678 is written as 78 56 34 12.
        dest[0] = (byte)(ck);
        dest[1] = (byte)(ck >> 8);
        dest[2] = (byte)(ck >> 16);
        dest[3] = (byte)(ck >> 24);
    }

    /// <summary>
    /// Computes the "inverse sum" header checksum used in the 8-byte frame header.
    /// Byte 7 = 0xFF − (TL_Type + Seq_Num + DW_Count)
    /// </summary>
    public static byte HeaderInverseSum(byte tlType, byte seqNum, byte dwCount)
        => (byte)(0xFF - (tlType + seqNum + dwCount));

    /// <summary>
    /// Verifies the trailing DW checksum of an <em>unescaped</em> payload.
    /// The caller must pass the full payload (including the 4-byte checksum tail).
    /// Returns <c>true</c> if valid.
    /// </summary>
    public static bool VerifyChecksumDW(ReadOnlySpan<byte> payload)
    {
        // Eight bytes is the minimum: one data word plus the 4-byte trailer. Malformed lengths
        // return false rather than throw.
        if (payload.Length < 8 || payload.Length % 4 != 0)
            return false;

        int dataLen = payload.Length - 4;
        ReadOnlySpan<byte> data    = payload[..dataLen];
        ReadOnlySpan<byte> trailer = payload.Slice(dataLen, 4);

        uint expected = GenChecksumDW(data);
        uint actual   = (uint)(trailer[0]
                             | (trailer[1] << 8)
                             | (trailer[2] << 16)
                             | (trailer[3] << 24));
        return actual == expected;
    }
}
