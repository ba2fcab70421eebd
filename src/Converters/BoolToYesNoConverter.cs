/*
 * Shows a truthy value as the localized "Yes" text and anything else as the localized "No" text.
 * Converting back throws.
 */
namespace Dalie64.DcaApp.Converters
{
    using System;
    using System.Windows.Data;
    using Dalie64.Localization;

    public class BoolToYesNoConverter : IValueConverter
    {
        public Object Convert(Object theValue, Type targetType, Object theParameter, System.Globalization.CultureInfo culture)
        {
            // System.Convert.ToBoolean treats null as false, so a null value shows the "No" text.
            if (!System.Convert.ToBoolean(theValue))
                return XmlLangDictionary.Get("TEXT_NO", "No");

            return XmlLangDictionary.Get("TEXT_YES", "Yes");
        }

        public Object ConvertBack(Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
