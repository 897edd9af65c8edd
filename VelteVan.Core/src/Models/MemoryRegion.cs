namespace VelteVan.Core.Models;

/// <summary>A contiguous block of ECU memory: start address + byte count.</summary>
public sealed record MemoryRegion(ushort Address, byte Length)
{
    /// <summary>Low byte of the start address (for protocol commands).</summary>
    public byte AddrLo => (byte)(Address & 0xFF);

    /// <summary>High byte of the start address (for protocol commands).</summary>
    public byte AddrHi => (byte)(Address >> 8);

    /// <summary>Two-byte address array (lo, hi).</summary>
    public byte[] AddrBytes => [AddrLo, AddrHi];

    /// <summary>True when this region exists on the loaded firmware.</summary>
    public bool IsAvailable { get; init; } = true;

    /// <summary>Sentinel for optional regions that are absent on older FW.</summary>
    public static MemoryRegion Unavailable => new(0, 0) { IsAvailable = false };
}
