/*
 * Combines several bound values into one flat list, for example as the items of a tree. The
 * parameter is a comma-separated list of header keys that pair with the values by position. A
 * value whose header text is not empty is wrapped in a FolderItem with that text as DisplayName,
 * and any other value has its items added straight into the list in order. Converting back does
 * nothing.
 */
namespace Dalie64.DcaApp.Converters
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Windows.Data;
    using System.Collections;
    using Dalie64.Localization;

    class FolderItemConverter : IMultiValueConverter
    {
        #region IMultiValueConverter Members

        public Object Convert(Object[] values, Type targetType, Object parameter, CultureInfo culture)
        {
            var folderNames = ((parameter as String) ?? "").Split(',').Select(f => f.Trim()).ToList();

            // Pads the header list with empty names so that values beyond the parameter's entries
            // are added inline and never index past the end of the list.
            while (values.Length > folderNames.Count)
            {
                folderNames.Add(String.Empty);
            }

            var folderItems = new List<Object>();
            for (int i = 0; i < values.Length; i++)
            {
                // A value that is not a collection is wrapped in a one-item list, so that both
                // branches below can enumerate it.
                IEnumerable value = values[i] as IEnumerable;

                if (null == value)
                {
                    value = new List<Object> { values[i] };
                }

                // The trimmed key is looked up with itself as the second argument. The test below
                // checks the looked-up text, so a value is added inline whenever that text is
                // empty.
                String header = XmlLangDictionary.Get(folderNames[i], folderNames[i]);
                if (header != String.Empty)
                {
                    var folderItem = new FolderItem
                    {
                        DisplayName = header,
                        Items = value
                    };
                    folderItems.Add(folderItem);
                }
                else
                {
                    foreach (var item in value)
                        folderItems.Add(item);
                }
            }

            return folderItems;
        }

        public Object[] ConvertBack(Object value, Type[] targetTypes, Object parameter, System.Globalization.CultureInfo culture)
        {
            return Array.ConvertAll(targetTypes, t => Binding.DoNothing);
        }

        #endregion
    }
}
