/*
 * Reads an element from an object whose indexer is resolved at runtime. The first bound value is
 * indexed by the second, and a non-null parameter supplies a second index for two-key indexers.
 * Because the call is dynamic, a missing indexer or a wrong key type throws at runtime, not at
 * compile time. Converting back does nothing.
 */
namespace Dalie64.DcaApp.Converters
{
    using System;
    using System.Windows.Data;
    using System.Globalization;

    public class IndexerConverter : IMultiValueConverter
    {
        public object Convert(object[] value, Type targetType, Object parameter, CultureInfo culture)
        {
            //array: multivalue
            //first element: array value
            //second element: indexer key
            //parameter (optional): second indexer key

            return parameter == null ? ((dynamic)value[0])[((dynamic)value[1])] : ((dynamic)value[0])[((dynamic)value[1]), ((dynamic)parameter)];
        }

        public System.Object[] ConvertBack(System.Object value, Type[] targetType, Object parameter, System.Globalization.CultureInfo culture)
        {
            return Array.ConvertAll(targetType, t => Binding.DoNothing);
        }
    }
}
