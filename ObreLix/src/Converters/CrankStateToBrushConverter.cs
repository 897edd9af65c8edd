/*
 * Maps an int crank state to a new brush: 6 gives green, 5 yellow and any other int red, using the
 * same colours as ErrorStatusToBrushConverter. A non-int value, null included, gives Transparent.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace ObreLix.Converters;

public class CrankStateToBrushConverter : IValueConverter
{
    public object Convert(object value, Type t, object p, CultureInfo c)
        => value is int s ? s switch
        {
            6 => new SolidColorBrush(Color.FromRgb(0x3D, 0xDC, 0x84)),
            5 => new SolidColorBrush(Color.FromRgb(0xFF, 0xCC, 0x00)),
            _ => new SolidColorBrush(Color.FromRgb(0xFF, 0x44, 0x44)),
        } : Brushes.Transparent;
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}
