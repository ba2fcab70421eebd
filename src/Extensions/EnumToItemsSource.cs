/*
 * Lists every member of the enum type given in XAML as entries with the value, its name as Key and
 * its description as Label. A type that is not an enum makes Enum.GetValues throw.
 */
namespace Dalie64.DcaApp.Extensions
{
    using System;
    using System.Linq;
    using System.Windows.Markup;

    public class EnumToItemsSource : MarkupExtension
    {
        private readonly Type mType;

        public EnumToItemsSource(Type theType)
        {
            mType = theType;
        }

        public override object ProvideValue(IServiceProvider theServiceProvider)
        {
            return Enum.GetValues(mType)
                  .Cast<Enum>()
                  .Select(e => new { Value = e, Key = e.ToString(), Label = Utils.GetEnumDescription(e) });
        }
    }
}
