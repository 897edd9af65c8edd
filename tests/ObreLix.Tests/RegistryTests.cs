/*
 * Checks two lookups by what they return. Bike display names fall back by level, and the
 * two-cylinder list is parsed from XML into one model list per maker, keeping only clean
 * non-negative numbers.
 */
using VelteVan.Core.Models;

namespace ObreLix.Tests;

public class RegistryTests
{
    /// <summary>
    /// Each level falls back separately: an unknown make prints both raw numbers as make/model, and
    /// a known make with an unknown model prints the maker followed by the model number.
    /// </summary>
    [Theory]
    [InlineData(3, 1, "Unknown (3/1)")]
    [InlineData(0x01, 12, "Yamaha — Unknown model (12)")]
    [InlineData(0x02, 3, "Honda — RS150R / Winner150")]
    public void Display_name_covers_unknown_make_unknown_model_and_known_both(byte make, int model, string expected)
        => Assert.Equal(expected, BikeRegistry.GetDisplayName(make, model));

    [Fact]
    public void Two_cylinder_list_reads_tags_at_any_depth_and_drops_junk()
    {
        // Maker tags count wherever they are nested and padded text is trimmed, while non-numeric,
        // empty and negative entries leave no model behind.
        const string xml = """
            <models>
              <ym>5</ym>
              <group>
                <ym> 13 </ym>
                <hn>abc</hn>
                <hn></hn>
                <hn>-1</hn>
                <deeper><kw>7</kw></deeper>
              </group>
              <su>4</su>
            </models>
            """;

        var reg = TwoCylinderRegistry.LoadFromString(xml);

        Assert.True(reg.IsTwoCylinder(TwoCylinderRegistry.Yamaha, 5));
        Assert.True(reg.IsTwoCylinder(TwoCylinderRegistry.Yamaha, 13));
        Assert.True(reg.IsTwoCylinder(TwoCylinderRegistry.Kawasaki, 7));
        Assert.True(reg.IsTwoCylinder(TwoCylinderRegistry.Suzuki, 4));
        Assert.False(reg.IsTwoCylinder(TwoCylinderRegistry.Yamaha, 7));   // lists stay per maker
        Assert.False(reg.IsTwoCylinder(TwoCylinderRegistry.Honda, 0));    // junk dropped, not zero
        // The dropped -1 does not reappear as a wrapped unsigned value.
        Assert.False(reg.IsTwoCylinder(TwoCylinderRegistry.Honda, uint.MaxValue));
        Assert.False(reg.IsTwoCylinder(0x05, 5));                         // unknown manufacturer
    }
}
