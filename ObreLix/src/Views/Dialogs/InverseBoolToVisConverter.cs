using System;
using System.Windows;
using System.Windows.Data;

namespace ObreLix.Views.Dialogs
{
    /// <summary>
    /// Inverse of the Boolean to Visibility relationship.
    ///   <c>true</c>  → <see cref="Visibility.Collapsed"/>
    ///   <c>false</c> → <see cref="Visibility.Visible"/>
    /// </summary>
    public sealed class InverseBoolToVisConverter : IValueConverter
    {
        public object Convert(object value, Type t, object p, System.Globalization.CultureInfo c)
            => (value is true) ? Visibility.Collapsed : Visibility.Visible;
        public object ConvertBack(object value, Type t, object p, System.Globalization.CultureInfo c)
            => throw new NotSupportedException();
    }
}
