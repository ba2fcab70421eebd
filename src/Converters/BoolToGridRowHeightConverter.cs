/*
 * Maps a bool to a grid row height: true gives a star row that fills the remaining space, and
 * false collapses the row to zero. Converting back returns null.
 */
namespace Dalie64.DcaApp.Converters
{
    using System;
    using System.Windows;
    using System.Windows.Data;

    [ValueConversion(typeof(bool), typeof(GridLength))]
    public class BoolToGridRowHeightConverter : IValueConverter
    {
        public Object Convert(Object theValue, Type targetType, Object theParameter, System.Globalization.CultureInfo culture)
        {
            // The direct cast throws if the bound value is null or is not a bool.
            return (bool)theValue ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        }

        public Object ConvertBack(Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }
}
