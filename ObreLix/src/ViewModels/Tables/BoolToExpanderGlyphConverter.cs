using System.Globalization;
using System.Windows.Data;

namespace ObreLix.ViewModels.Tables;

/// <summary>Converts bool isExpanded to a triangle glyph (▾/▸) for the expander.</summary>
public class BoolToExpanderGlyphConverter : IValueConverter
{
    /// <summary>
    /// The converter holds no state, so one shared instance is enough.
    /// </summary>
    public static readonly BoolToExpanderGlyphConverter Instance = new();

    /// <summary>
    /// A null or non-bool value shows the collapsed glyph.
    /// </summary>
    public object Convert(object value, Type t, object p, CultureInfo c) =>
        value is bool b && b ? "▾" : "▸";  // ▾ = expanded, ▸ = collapsed
    /// <summary>
    /// One-way only; a two-way binding would throw here.
    /// </summary>
    public object ConvertBack(object value, Type t, object p, CultureInfo c) =>
        throw new NotSupportedException();
}
