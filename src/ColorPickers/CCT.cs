namespace ColorPickers
{
   /// <summary>
   /// Colour control types of the "colourcontroltype" parameter (values as the ECG maps them, ECG.DefaultColorType)
   /// </summary>
   public enum CCT : uint
   {
      /// <summary>
      /// Numbers must match the parameter's value mapping; renumbering changes what stored values
      /// mean.
      /// </summary>
      TW5CCT = 4,
      RGB16CCT = 5,
      RGBW8CCT = 6,
      RGB8CCT = 7,
   }
}
