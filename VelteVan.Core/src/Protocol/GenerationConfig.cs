namespace VelteVan.Core.Protocol;

/// <summary>
/// All per-generation constants in one place.
/// </summary>
public sealed class GenerationConfig
{
    // -----------------------------------------------------------------------
    // Read command bytes
    // -----------------------------------------------------------------------

    /// <summary>0x32 for Gen-1; 0x43 for Gen-2 and Gen-3.</summary>
    public byte ReadCmd1D { get; init; }
    /// <summary>0x32 for Gen-1; 0x41 for Gen-2 and Gen-3.</summary>
    public byte ReadCmd2D { get; init; }
    /// <summary>0x32 for Gen-1; 0x41 for Gen-2; 0x45 for Gen-3.</summary>
    public byte ReadCmd2DUser { get; init; }
    /// <summary>0x32 for Gen-1; 0x42 for Gen-2 and Gen-3.</summary>
    public byte ReadCmdSubT { get; init; }
    /// <summary>0x32 for Gen-1; 0x44 for Gen-2 and Gen-3.</summary>
    public byte ReadCmdMisc { get; init; }

    // -----------------------------------------------------------------------
    // Write command bytes
    // -----------------------------------------------------------------------

    /// <summary>0x34 (52) for Gen-1; 0x4B (75) for Gen-2 and Gen-3.</summary>
    public byte WriteCmd1D { get; init; }
    /// <summary>0x34 (52) for Gen-1; 0x49 (73) for Gen-2 and Gen-3.</summary>
    public byte WriteCmd2D { get; init; }
    /// <summary>0x34 (52) for Gen-1; 0x49 (73) for Gen-2; 0x4D (77) for Gen-3 — User/Pair table.</summary>
    public byte WriteCmd2DUser { get; init; }
    /// <summary>0x34 (52) for Gen-1; 0x4A (74) for Gen-2 and Gen-3 — ModifierSubTable (MR/ML/Mult/Sign).</summary>
    public byte WriteCmdSubT { get; init; }
    /// <summary>0x34 (52) for Gen-1; 0x4C (76) for Gen-2 and Gen-3.</summary>
    public byte WriteCmdMisc { get; init; }

    // -----------------------------------------------------------------------
    // Init / unlock
    // -----------------------------------------------------------------------

    /// <summary>CMD_UNLOCK (0x30 = '0') for Gen-1 &amp; Gen-2; 0x33 (51) for Gen-3.</summary>
    public byte UnlockCmd { get; init; }

    // -----------------------------------------------------------------------
    // Per-generation byte offsets
    // -----------------------------------------------------------------------

    /// <summary>Byte offset of the H3 RPM Limiter word (Gen-1: 2112, Gen-2+: 12).</summary>
    public ushort RpmLimitAddr { get; init; }
    /// <summary>Byte offset of the Shift RPM Limiter word (Gen-1: 2208, Gen-2+: 108).</summary>
    public ushort ShiftRpmLimitAddr { get; init; }
    /// <summary>Byte offset of the Music Mode Start byte (Gen-1: 2318, Gen-2+: 218).</summary>
    public ushort MusicModeStartAddr { get; init; }
    /// <summary>Byte offset of extra padding block 1 (Gen-1: 2236, Gen-2+: 136).</summary>
    public ushort ExtraPaddingAddr1 { get; init; }
    /// <summary>Byte offset of extra padding block 2 (Gen-1: 2248, Gen-2+: 148).</summary>
    public ushort ExtraPaddingAddr2 { get; init; }
    /// <summary>Byte offset of extra padding block 3 (Gen-1: 2260, Gen-2+: 160).</summary>
    public ushort ExtraPaddingAddr3 { get; init; }
    /// <summary>Byte offset of extra padding block 4 (Gen-1: 2272, Gen-2+: 172).</summary>
    public ushort ExtraPaddingAddr4 { get; init; }
    /// <summary>Byte offset of extra padding block 5 (Gen-1: 2300, Gen-2+: 200).</summary>
    public ushort ExtraPaddingAddr5 { get; init; }
    /// <summary>Byte offset of extra padding block 6 (Gen-1: 2328, Gen-2+: 228).</summary>
    public ushort ExtraPaddingAddr6 { get; init; }

    // -----------------------------------------------------------------------
    // Static factories
    // -----------------------------------------------------------------------

    public static GenerationConfig For(GenerationType gen) => gen switch
    {
        GenerationType.Gen1 => new GenerationConfig
        {
            ReadCmd1D      = Commands.APP_MEMRD_SEQ,
            ReadCmd2D      = Commands.APP_MEMRD_SEQ,
            ReadCmd2DUser  = Commands.APP_MEMRD_SEQ,
            ReadCmdSubT    = Commands.APP_MEMRD_SEQ,
            ReadCmdMisc    = Commands.APP_MEMRD_SEQ,

            WriteCmd1D     = Commands.APP_MEMWR_SEQ,
            WriteCmd2D     = Commands.APP_MEMWR_SEQ,
            WriteCmd2DUser = Commands.APP_MEMWR_SEQ,
            WriteCmdSubT   = Commands.APP_MEMWR_SEQ,
            WriteCmdMisc   = Commands.APP_MEMWR_SEQ,

            UnlockCmd = Commands.APP_UNLOCK,

            RpmLimitAddr         = 2112,
            ShiftRpmLimitAddr    = 2208,
            MusicModeStartAddr   = 2318,
            ExtraPaddingAddr1    = 2236,
            ExtraPaddingAddr2    = 2248,
            ExtraPaddingAddr3    = 2260,
            ExtraPaddingAddr4    = 2272,
            ExtraPaddingAddr5    = 2300,
            ExtraPaddingAddr6    = 2328,
        },
        GenerationType.Gen2 => new GenerationConfig
        {
            ReadCmd1D      = Commands.APP_MEMRD_1D,
            ReadCmd2D      = Commands.APP_MEMRD_2D,
            ReadCmd2DUser  = Commands.APP_MEMRD_2D,
            ReadCmdSubT    = Commands.APP_MEMRD_SUBT,
            ReadCmdMisc    = Commands.APP_MEMRD_MISC,

            WriteCmd1D     = Commands.APP_MEMWR_1D,
            WriteCmd2D     = Commands.APP_MEMWR_2D,
            WriteCmd2DUser = Commands.APP_MEMWR_2D,
            WriteCmdSubT   = Commands.APP_MEMWR_SUBT,
            WriteCmdMisc   = Commands.APP_MEMWR_MISC,

            UnlockCmd = Commands.APP_UNLOCK,

            RpmLimitAddr       = 12,
            ShiftRpmLimitAddr  = 108,
            MusicModeStartAddr = 218,
            ExtraPaddingAddr1  = 136,
            ExtraPaddingAddr2  = 148,
            ExtraPaddingAddr3  = 160,
            ExtraPaddingAddr4  = 172,
            ExtraPaddingAddr5  = 200,
            ExtraPaddingAddr6  = 228,
        },
        GenerationType.Gen3 => new GenerationConfig
        {
            ReadCmd1D      = Commands.APP_MEMRD_1D,
            ReadCmd2D      = Commands.APP_MEMRD_2D,
            ReadCmd2DUser  = Commands.APP_MEMRD_2D_USER, // DIFFERENT from Gen-1/2
            ReadCmdSubT    = Commands.APP_MEMRD_SUBT,
            ReadCmdMisc    = Commands.APP_MEMRD_MISC,

            WriteCmd1D     = Commands.APP_MEMWR_1D,
            WriteCmd2D     = Commands.APP_MEMWR_2D,
            WriteCmd2DUser = Commands.APP_MEMWR_2D_USER, // DIFFERENT from Gen-1/2
            WriteCmdSubT   = Commands.APP_MEMWR_SUBT,
            WriteCmdMisc   = Commands.APP_MEMWR_MISC,

            UnlockCmd = Commands.APP_UNLOCK2,

            RpmLimitAddr         = 12,
            ShiftRpmLimitAddr    = 108,
            MusicModeStartAddr   = 218,
            ExtraPaddingAddr1    = 136,
            ExtraPaddingAddr2    = 148,
            ExtraPaddingAddr3    = 160,
            ExtraPaddingAddr4    = 172,
            ExtraPaddingAddr5    = 200,
            ExtraPaddingAddr6    = 228,
        },
        _ => throw new ArgumentOutOfRangeException(nameof(gen), gen, "Unknown generation"),
    };

    /// <summary>
    /// Derives the generation type from the tune file's App_Info_Version first byte.
    /// </summary>
    public static GenerationType ResolveGeneration(byte appInfoVersion) => appInfoVersion switch
    {
        0xF5 => GenerationType.Gen1,
        0x01 => GenerationType.Gen2,
        0x02 => GenerationType.Gen3,
        _    => throw new InvalidOperationException($"Unknown App_Info_Version: {appInfoVersion}")
    };
}
