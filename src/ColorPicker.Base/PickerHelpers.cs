/*
 * Holds the picker's shared types. ColorValueType names colour models as bit flags, and eDrawStyle
 * chooses the channel a spectrum is drawn by. IColorEditor is an editor exposing its colour as RGB
 * and HSB with a change event. A separate EventHandler delegate is declared in the Controls
 * namespace.
 */
namespace ColorPicker.Base
{
   #region Using Directives

   using System;
   using System.ComponentModel;
   using System.Drawing;
   using System.Drawing.Design;
   using System.Windows.Forms;
   using ColorPicker.Controls;

   #endregion

   /// <summary>
   /// Type of ColorValue
   /// </summary>
   [FlagsAttribute]
   public enum ColorValueType
   {
      /// <summary>
      /// 0xFF sets all eight low bits, so None contains every flag from ColorXY to ColorXYZ when
      /// tested bitwise. NoColor is the empty value 0.
      /// </summary>
      [Description("None")]
      None = 0xFF,
      [Description("No Colour")]
      NoColor = 0,
      [Description("Colour XY")]
      ColorXY = 1 << 0,
      [Description("Colour Temperature")]
      ColorTemperature = 1 << 1,
      [Description("Colour RGB")]
      ColorRGB = 1 << 2,
      [Description("Colour RGBW")]
      ColorRGBW = 1 << 3,
      [Description("Colour HSV")]
      ColorHSV = 1 << 4,
      [Description("Colour HSVW")]
      ColorHSVW = 1 << 5,
      ColorXYZ = 1 << 6,
   };

   /// <summary>
   /// Draw Style of spectrum
   /// </summary>
   public enum eDrawStyle
   {
      Hue = 0,
      Saturation,
      Brightness,
      Red,
      Green,
      Blue,
      Temperature,
      XY
   }

   internal interface IColorEditor
   {
      #region Abstract Operations

      Color RGB
      {
         get;
         set;
      }

      ColorSpaces.HSB HSB
      {
         get;
         set;
      }

      event System.EventHandler ValueChanged;

      #endregion
   }

}

namespace ColorPicker.Controls
{
   /// <summary>
   /// It has the same signature as System.EventHandler but is a distinct type; IColorEditor names
   /// System.EventHandler explicitly.
   /// </summary>
   public delegate void EventHandler(object sender, System.EventArgs e);
}
