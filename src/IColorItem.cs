namespace Dalie64.DcaApp
{
   /// <summary>
   /// Interface for items carrying a colour
   /// </summary>
   internal interface IColorItem
   {
      /// <summary>
      /// The default colour type
      /// </summary>
      ColorPicker.Base.ColorValueType DefaultColorType
      {
         // Get-only, so callers can read this value but never assign it through this interface.
         get;
      }

      /// <summary>
      /// The initial colour
      /// </summary>
      ColorPicker.Base.ColorValue InitColor
      {
         get;
      }
   }
}
