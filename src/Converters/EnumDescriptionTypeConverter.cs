/*
 * An enum type converter that returns a value's description from Utils.GetEnumDescription, instead
 * of its member name, when asked for a string. Any other destination type gets the standard
 * EnumConverter behavior.
 */
namespace Dalie64.DcaApp.Converters
{
    using System;
    using System.ComponentModel;
    using System.Globalization;
    using System.Windows.Data;

    public class EnumDescriptionTypeConverter : EnumConverter
    {
        public EnumDescriptionTypeConverter(Type theType)
          : base(theType)
        {
        }

        public override object ConvertTo(ITypeDescriptorContext theContext, CultureInfo theCulture, object theValue, Type theDestinationType)
        {
            if (theDestinationType == typeof(String))
            {
                // A null value gives an empty string and never reaches the cast to Enum.
                if (theValue != null)
                {
                    return Utils.GetEnumDescription((Enum)theValue);
                }
                return string.Empty;
            }
            return base.ConvertTo(theContext, theCulture, theValue, theDestinationType);
        }

        /// <summary>
        /// This method does not override anything; it returns Binding.DoNothing, which tells a
        /// binding to leave its source unchanged.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }
}
