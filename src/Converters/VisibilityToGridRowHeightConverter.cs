/*
 * Maps visibility to a grid row height: Collapsed gives zero height, and every other state gives a
 * star row. Converting back returns null.
 */
namespace Dalie64.DcaApp.Converters
{
    using System;
    using System.Windows;
    using System.Windows.Data;

    [ValueConversion(typeof(Visibility), typeof(GridLength))]
    public class VisibilityToGridRowHeightConverter : IValueConverter
    {
        public object Convert(object theValue, Type targetType, Object theParameter, System.Globalization.CultureInfo culture)
        {
            // Hidden falls into the star case, so a hidden element's row keeps its space; only
            // Collapsed shrinks it.
            return (Visibility)theValue == Visibility.Collapsed ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
        }

        public object ConvertBack(object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }
}
