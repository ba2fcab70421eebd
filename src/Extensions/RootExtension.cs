namespace Dalie64.DcaApp.Extensions
{
    using System;
    using System.Windows.Markup;
    using System.Xaml;

    public class RootExtension : MarkupExtension
    {
        /// <summary>
        ///             When implemented in a derived class, returns an object that is set as the
        /// value of the target property for this markup extension.
        /// 
        /// </summary>
        /// <param name="serviceProvider">Object that can provide services for the markup extension.</param><exception cref="T:System.ArgumentNullException">The <paramref name="serviceProvider"/> parameter of <see cref="M:System.Windows.Markup.MarkupExtension.ProvideValue(System.IServiceProvider)"/> implementation of class deriving from <see cref="T:System.Windows.Markup.MarkupExtension"/> is null.</exception>
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            // Gives the root object of the XAML being loaded, such as the Window or UserControl.
            // Bindings can then reach it without naming an element.
            IRootObjectProvider xmlService = serviceProvider.GetService(typeof(IRootObjectProvider)) as IRootObjectProvider;

            if (null != xmlService)
            {
                return xmlService.RootObject;
            }

            // Without an IRootObjectProvider the target property gets null.
            return null;
        }
    }
}
