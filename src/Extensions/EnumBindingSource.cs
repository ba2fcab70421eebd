/*
 * Markup extension that supplies an enum's values as a XAML item list. EnumType accepts an enum or
 * a nullable enum and rejects anything else. ProvideValue returns the plain values, or for a
 * nullable enum the same values after an extra null first entry, which can act as "no selection".
 */
namespace Dalie64.DcaApp.Extensions
{
    using System;
    using System.Windows.Markup;

    public class EnumBindingSource : MarkupExtension
    {
        private Type mEnumType;
        public Type EnumType
        {
            get { return mEnumType; }
            set
            {
                // Assigning the current type again skips the checks. Null or a non-enum type
                // throws. A nullable type is stored as given, so ProvideValue can tell the two
                // cases apart.
                if (value != mEnumType)
                {
                    Type enumType = null;
                    if (value != null)
                    {
                        enumType = Nullable.GetUnderlyingType(value) ?? value;
                    }
                    if (enumType == null || !enumType.IsEnum)
                    {
                        throw new ArgumentException("Type must be an Enum.");
                    }
                    mEnumType = value;
                }
            }
        }

        public EnumBindingSource()
        {
        }

        public EnumBindingSource(Type enumType)
        {
            this.EnumType = enumType;
        }

        public override object ProvideValue(IServiceProvider theServiceProvider)
        {
            if (null == mEnumType)
            {
                throw new InvalidOperationException("The EnumType must be specified.");
            }

            // For example, a nullable enum with three members gives an object array of four: null
            // first, then the members in order.
            Type actualEnumType = Nullable.GetUnderlyingType(mEnumType) ?? mEnumType;
            Array enumValues = Enum.GetValues(actualEnumType);

            if (actualEnumType == mEnumType)
            {
                return enumValues;
            }

            Array tempArray = Array.CreateInstance(typeof(object), enumValues.Length + 1);
            enumValues.CopyTo(tempArray, 1);
            return tempArray;
        }
    }
}
