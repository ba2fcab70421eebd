/*
 * Returns one of several bound values as text, using the parameter as a zero-based index into
 * them. Converting back does nothing.
 */
namespace Dalie64.DcaApp.Converters
{
    using System;
    using System.Windows.Data;
    using System.Globalization;

    class TextSelectConverter : IMultiValueConverter
    {
        #region IMultiValueConverter Members

        public Object Convert(Object[] value, Type targetType, Object parameter, CultureInfo culture)
        {
            int index = System.Convert.ToInt32(parameter);
            // An out-of-range index or a null value gives an empty string. For example, parameter
            // "1" with values {"a", 5} returns "5", and a null parameter converts to 0, which
            // selects the first value.
            return index < 0 || index >= value.Length ? "" : (value[index]?.ToString() ?? "");
        }

        public Object[] ConvertBack(Object value, Type[] targetType, Object parameter, System.Globalization.CultureInfo culture)
        {
            return Array.ConvertAll(targetType, t => Binding.DoNothing);
        }

        #endregion
    }
}
