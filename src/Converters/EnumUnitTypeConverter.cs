/*
 * Formats an enum value as its number followed by a unit string taken from the member's
 * EnumUnitAttribute. A member without the attribute, a null value or a non-string target falls
 * back to the standard EnumConverter output.
 */
namespace Dalie64.DcaApp.Converters
{
    using System;
    using System.ComponentModel;
    using System.Globalization;
    using Dalie64.DcaApp.Scenes;

    class EnumUnitTypeConverter : EnumConverter
    {
        public EnumUnitTypeConverter(Type theType)
          : base(theType)
        {
        }

        public override object ConvertTo(ITypeDescriptorContext theContext, CultureInfo theCulture, object theValue, Type theDestinationType)
        {
            if (theDestinationType == typeof(String))
            {
                if (theValue != null)
                {
                    EnumUnitAttribute attribValue = Utils.GetAttribute<EnumUnitAttribute>((Enum)theValue);
                    if (attribValue != null)
                        return string.Format("{0:d}{1:s}", (int)theValue, attribValue.Unit);
                }
            }
            return base.ConvertTo(theContext, theCulture, theValue, theDestinationType);
        }
    }
}
