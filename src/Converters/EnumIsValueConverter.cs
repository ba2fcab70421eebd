/*
 * Binds a bool, such as a radio button's checked state, to one enum value. The bool is true when
 * the bound value equals the parameter, and converting true back yields the parameter.
 */
namespace Dalie64.DcaApp.Converters
{
    using System;
    using System.Windows.Data;

    class EnumIsValueConverter : IValueConverter
    {
        #region IValueConverter Members

        public Object Convert(Object theValue, Type theTargetType, Object theParameter, System.Globalization.CultureInfo theCulture)
        {
            return (int)theValue == (int)theParameter;
        }

        public Object ConvertBack(Object theValue, Type theTargetType, Object theParameter, System.Globalization.CultureInfo theCulture)
        {
            // A false value gives the enum value zero, parsed from "0" into the target type.
            if ((bool)theValue)
                return theParameter;
            else
                return Enum.Parse(theTargetType, "0");
        }

        #endregion
    }
}
