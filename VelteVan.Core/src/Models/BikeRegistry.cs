namespace VelteVan.Core.Models;

/// <summary>
/// Maps Make and Model byte values to human-readable names.
///
/// Make bytes:
///   0x01 = Yamaha
///   0x02 = Honda
///   0x05 = Modenas
///   0x06 = Suzuki
///
/// Model bytes are make-specific.
/// Other makes and models can be added here as needed.
/// </summary>
public static class BikeRegistry
{
    // -----------------------------------------------------------------------
    //  Make codes
    // -----------------------------------------------------------------------

    public const byte Yamaha  = 0x01;
    /// <summary>
    /// Codes 0x03 and 0x04 have no registry entry, so lookups for them return empty strings.
    /// </summary>
    public const byte Honda   = 0x02;
    public const byte Modenas = 0x05;
    public const byte Suzuki  = 0x06;

    // -----------------------------------------------------------------------
    //  Name lookup
    // -----------------------------------------------------------------------

    private static readonly Dictionary<byte, (string Make, Dictionary<int, string> Models)> _registry = new()
    {
        [Yamaha] = ("Yamaha", new Dictionary<int, string>
        {
            [1]  = "FZ150i (2008–2013)",
            [2]  = "Lagenda 115z EFi",
            [3]  = "FZ150i (2014)",
            [4]  = "YZF R15 (2008–2013)",
            [5]  = "YZF R15 (2014)",
            [6]  = "Y15ZR / Exciter 150 / MX King 150",
            [7]  = "FZ150i / YZF R15",
            [8]  = "FZ150i (2016)",
            [9]  = "MSLAZ 2015",
            [10] = "YZF R25 2018",
            [11] = "YZF R3 2015",
            [13] = "YZF R15 2015",
            [14] = "NMAX",
            [15] = "NVX",
            [16] = "Y15ZR 2019",
            [17] = "Y16ZR",
            [18] = "135LC Fi",
            [19] = "XMAX",
            [20] = "XMAX V2",
            [21] = "R15M 2022",
            [22] = "MT15 2022",
            [23] = "EGO AVANTIZ",
            [24] = "R125 2019",
            [25] = "R25 2019",
            [26] = "R3 2019",
            [27] = "R125 2008",
            [28] = "XMAX V3",
            [29] = "NVX V1",
            [30] = "PG1 / EZ115",
        }),

        [Honda] = ("Honda", new Dictionary<int, string>
        {
            [1] = "Dream110 / Wave110 / Wave125 / MSX125",
            [2] = "PCX",
            [3] = "RS150R / Winner150",
            [4] = "CBR250",
            [5] = "CRF250L (2013)",
            [6] = "CRF250L (2017)",
            [7] = "EX5",
            [8] = "RSX",
        }),

        [Modenas] = ("Modenas", new Dictionary<int, string>
        {
            [1] = "VF3i",
        }),

        [Suzuki] = ("Suzuki", new Dictionary<int, string>
        {
            [1] = "Raider R150",
        }),
    };

    // -----------------------------------------------------------------------
    //  Public helpers
    // -----------------------------------------------------------------------

    /// <summary>Returns the make name, or empty string if unknown.</summary>
    public static string GetMake(byte makeCode)
        => _registry.TryGetValue(makeCode, out var entry) ? entry.Make : string.Empty;

    /// <summary>Returns the model name, or empty string if unknown.</summary>
    public static string GetModel(byte makeCode, int modelCode)
    {
        // An unknown make returns empty before any model lookup, whatever the model code.
        if (!_registry.TryGetValue(makeCode, out var entry)) return string.Empty;
        // Gaps in a make's model list, such as Yamaha 12, also return empty.
        return entry.Models.TryGetValue(modelCode, out var name) ? name : string.Empty;
    }

    /// <summary>
    /// Returns a display string such as "Yamaha — FZ150i (2014)".
    /// Falls back to "Unknown (make/model)" if the make is not in the registry.
    /// </summary>
    public static string GetDisplayName(byte makeCode, int modelCode)
    {
        string make  = GetMake(makeCode);
        string model = GetModel(makeCode, modelCode);

        // Make is checked first, so an unknown make never shows a model name, e.g. (3, 1) →
        // "Unknown (3/1)". Codes print in decimal.
        if (string.IsNullOrEmpty(make))
            return $"Unknown ({makeCode}/{modelCode})";

        // A known make with an unlisted model keeps the make name, e.g. (0x01, 12) → "Yamaha —
        // Unknown model (12)".
        if (string.IsNullOrEmpty(model))
            return $"{make} — Unknown model ({modelCode})";

        return $"{make} — {model}";
    }

    /// <summary>All known Make entries as (code, name) pairs.</summary>
    public static IEnumerable<(byte Code, string Name)> AllMakes
        => _registry.Select(kv => (kv.Key, kv.Value.Make));

    /// <summary>All known Model entries for a given Make code.</summary>
    public static IEnumerable<(int Code, string Name)> ModelsFor(byte makeCode)
    {
        // An unknown make yields an empty sequence rather than throwing.
        if (!_registry.TryGetValue(makeCode, out var entry))
            return Enumerable.Empty<(int, string)>();

        // Order follows Dictionary enumeration, which the library does not guarantee to match
        // declaration order.
        return entry.Models.Select(kv => (kv.Key, kv.Value));
    }
}
