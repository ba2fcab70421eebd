/*
 * Turns a value into a brush for WPF bindings: a truthy value gets one color, a falsy one gets
 * another, and null gets a transparent brush. The converter parameter may hold
 * "trueColor;falseColor". Each part is a color name or hex code that ColorFromName resolves, and
 * an empty or missing part keeps the default. Converting back is not supported.
 */
namespace Dalie64.DcaApp.Converters
{
    using System;
    using System.Windows.Data;
    using System.Windows.Media;
    using Colors = System.Windows.Media.Colors;

    public class BoolToColorConverter : IValueConverter
    {
        public Object Convert(Object theValue, Type targetType, Object theParameter, System.Globalization.CultureInfo culture)
        {
            // These defaults apply whenever the parameter leaves out a color: Cornsilk for true
            // and Transparent for false.
            Color trueColor = Colors.Cornsilk;
            Color falseColor = Colors.Transparent;

            // Null is checked before System.Convert.ToBoolean runs, so it always gives
            // transparent, whatever colors the parameter holds.
            if (null == theValue)
            {
                return new SolidColorBrush(Colors.Transparent);
            }

            if (null != theParameter)
            {
                String colorFilter = theParameter.ToString();

                if (false == String.IsNullOrEmpty(colorFilter))
                {
                    // For example "Red;#80FF0000" sets true to Red and false to semi-transparent
                    // red, while ";Blue" keeps Cornsilk for true because the first part is empty.
                    String[] unfilterColors = colorFilter.Split(';');

                    Int32 colorCount = unfilterColors.Length;

                    if ((colorCount > 0) && (false == String.IsNullOrEmpty(unfilterColors[0])))
                    {
                        trueColor = ColorFromName(unfilterColors[0]);
                    }

                    if ((colorCount > 1) && (false == String.IsNullOrEmpty(unfilterColors[1])))
                    {
                        falseColor = ColorFromName(unfilterColors[1]);
                    }
                }
            }

            return System.Convert.ToBoolean(theValue) ? new SolidColorBrush(trueColor) : new SolidColorBrush(falseColor);
        }

        public Object ConvertBack(Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        public static Color ColorFromName(String theColorName)
        {
            System.Drawing.Color color;

            // Hex strings longer than seven characters, such as "#80FF0000", go to the WPF
            // ColorConverter so the alpha byte is kept; shorter "#rrggbb" strings go through
            // System.Drawing.
            if (theColorName.StartsWith("#"))
            {
                if (theColorName.Length > 7) // #aarrggbb
                {
                    return (Color)ColorConverter.ConvertFromString(theColorName);
                }

                // #rrggbb
                color = System.Drawing.ColorTranslator.FromHtml(theColorName);
            }
            else
            {
                // System.Drawing.Color.FromName gives an all-zero ARGB value for a name it does
                // not know, so a mistyped name yields a transparent color instead of an exception.
                color = System.Drawing.Color.FromName(theColorName);
            }

            // The System.Drawing components are copied into a WPF Color, which is what
            // SolidColorBrush needs.
            return System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B);
        }
    }
}
