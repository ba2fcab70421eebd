namespace Dalie64.DcaApp.Converters
{
    using System;
    using System.Windows.Data;

    /// <summary>
    /// Maps one flag bit to a bool. ConverterParameter is the mask and must be a boxed Int32, as
    /// must the bound value.
    /// </summary>
    public class EnumFlagsConverter : IValueConverter
    {
        int mTargetValue;

        public Object Convert(Object theValue, Type theTargetType, Object theParameter, System.Globalization.CultureInfo theCulture)
        {
            Int32 mask = (Int32)theParameter;

            mTargetValue = (Int32)theValue;

            return (mask & mTargetValue) != 0;
        }

        public Object ConvertBack(Object theValue, Type theTargetType, Object theParameter, System.Globalization.CultureInfo theCulture)
        {
            // Update bit field to represent the logical flag position being updated
            // by theValue.  This is accomplished with the exclusive or operator.
            mTargetValue ^= (Int32)theParameter;

            // Need to construct appropriate Enum value from integer bit field
            return Enum.Parse(theTargetType, mTargetValue.ToString());
        }
    }
}
