/*
 * Builds Value/Key/Label entries for the enum value that the SourceEnum binding produces.
 * ProvideValue binds SourceEnum to a private attached property on the target element, reads the
 * value back, and lists every member of that value's enum type. With no dependency-object target,
 * it returns itself. With no value yet, it returns an empty collection view.
 */
namespace Dalie64.DcaApp.Extensions
{
    using System;
    using System.Collections;
    using System.Linq;
    using System.Windows;
    using System.Windows.Data;
    using System.Windows.Markup;

    public class EnumToItemsArray : MarkupExtension
    {
        /// <summary>
        /// Serves only as a place to evaluate SourceEnum against the target element; its value is
        /// read once, right after the binding is set.
        /// </summary>
        private static DependencyProperty SourceEnumBindingSinkProperty =
          DependencyProperty.RegisterAttached("SourceEnumBindingSink", typeof(Enum), typeof(EnumToItemsArray),
          new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));

        public BindingBase SourceEnum
        {
            get;
            set;
        }

        public override object ProvideValue(IServiceProvider theServiceProvider)
        {
            DependencyObject targetObject;

            // The XAML service provides an IProvideValueTarget service that can tell you information about
            // what object and property the markup extension applies to.
            IProvideValueTarget provideValueTarget = theServiceProvider.GetService(typeof(IProvideValueTarget)) as IProvideValueTarget;

            if ((null != provideValueTarget) &&
                 (provideValueTarget.TargetObject is DependencyObject) &&
                 (provideValueTarget.TargetProperty is DependencyProperty))
            {
                targetObject = (DependencyObject)provideValueTarget.TargetObject;
            }
            else
            {
                // When there is no dependency-object target, as inside a template, returning the
                // extension itself lets WPF evaluate it again later on a real element.
                return this;
            }

            BindingOperations.SetBinding(targetObject, SourceEnumBindingSinkProperty, SourceEnum);
            // The value is read at once, so a binding whose source is not yet resolved yields null
            // and falls through to the empty view below.
            object enumValue = targetObject.GetValue(SourceEnumBindingSinkProperty);

            if (enumValue != null)
            {
                Type enumType = enumValue.GetType();
                // An enum type's BaseType is System.Enum, so this test lets only enum values
                // through.
                if (enumType.BaseType != typeof(Enum))
                    return this;

                // Key is the member name and Label is its description; Value keeps the enum value
                // itself for selection bindings.
                return Enum.GetValues(enumType)
                             .Cast<Enum>()
                             .Select(e => new { Value = e, Key = e.ToString(), Label = Utils.GetEnumDescription(e) });
            }

            return new ListCollectionView(new ArrayList());
        }
    }
}
