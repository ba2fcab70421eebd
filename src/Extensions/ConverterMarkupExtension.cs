/*
 * Base class for value converters that can be written directly as XAML markup extensions.
 * ProvideValue returns one shared instance of T, created on first use, so markup needs no
 * converter resource.
 */
namespace Dalie64.DcaApp.Extensions
{
    using System;
    using System.Windows.Data;
    using System.Windows.Markup;
    using System.Globalization;

    public abstract class ConverterMarkupExtension<T> : MarkupExtension, IValueConverter
        where T : class, new()
    {
        public abstract object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture);
        public abstract object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture);

        /// <summary>
        /// Being static in a generic class, this cache is separate for each T and shared by every
        /// use of that T.
        /// </summary>
        private static T mConverter;

        public ConverterMarkupExtension()
        {
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            T theConverter = mConverter;

            if (null == theConverter)
            {
                theConverter = new T();
                mConverter = theConverter;
            }

            return theConverter;
        }
    }
}
