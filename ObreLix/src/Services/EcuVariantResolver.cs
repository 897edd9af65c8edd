using VelteVan.Core.Models;

namespace ObreLix.Services;

/// <summary>
/// Determines the ECU variant from the parsed EcuInfo.
/// </summary>
public static class EcuVariantResolver
{
    // Key = (BikeManufacturer, BikeModel)
    private static readonly HashSet<(byte Mfr, byte Model)> TwoCylinderR15 = new()
    {
        (BikeRegistry.Yamaha, 10),
        (BikeRegistry.Yamaha, 25),
        (BikeRegistry.Yamaha, 26),
        (BikeRegistry.Yamaha, 11),
    };

    private static readonly HashSet<(byte Mfr, byte Model)> TwoCylinder = new()
    {
    };

    /// <summary>
    /// Returns the correct EcuVariant for the detected bike, or SingleCylinder as default.
    /// </summary>
    public static EcuVariant Resolve(EcuInfo info)
    {
        // Both bytes must match, so the same model number under another manufacturer is a
        // different key.
        var key = (info.BikeManufacturer, info.BikeModel);

        // Checked first, so a key present in both sets resolves to TwoCylinderR15.
        if (TwoCylinderR15.Contains(key))   return EcuVariant.TwoCylinderR15;
        if (TwoCylinder.Contains(key))      return EcuVariant.TwoCylinder;

        // Any bike in neither set, including unknown manufacturers, gets this fallback.
        return EcuVariant.SingleCylinder;
    }
}
