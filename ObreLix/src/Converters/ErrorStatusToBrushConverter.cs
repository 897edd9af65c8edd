using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using VelteVan.Core.Models;

namespace ObreLix.Converters;

public class ErrorStatusToBrushConverter : IValueConverter
{
    /// <summary>
    /// Active (red) and Persistent (yellow) each get their own brush, and every other ErrorStatus
    /// gets a third. Anything that is not an ErrorStatus, including null, gives Transparent.
    /// </summary>
    public object Convert(object value, Type t, object p, CultureInfo c)
        => value is ErrorStatus e ? e switch
        {
            ErrorStatus.Active  => new SolidColorBrush(Color.FromRgb(0xFF, 0x44, 0x44)),
            ErrorStatus.Persistent => new SolidColorBrush(Color.FromRgb(0xFF, 0xCC, 0x00)),
            _                   => new SolidColorBrush(Color.FromRgb(0x3D, 0xDC, 0x84)),
        } : Brushes.Transparent;
    /// <summary>
    /// For one-way bindings only; converting back throws.
    /// </summary>
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

public class ErrorStatusToForegroundConverter : IValueConverter
{
    /// <summary>
    /// Only Persistent (on yellow) gets the dark foreground. Everything else, including null, is
    /// white.
    /// </summary>
    public object Convert(object value, Type t, object p, CultureInfo c)
        => value is ErrorStatus e && e == ErrorStatus.Persistent
            ? new SolidColorBrush(Color.FromRgb(0x22, 0x22, 0x22))
            : Brushes.White;
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}
