namespace Dalie64.DcaApp.Scenes
{
   /// <summary>
   /// Describes additional settings flags
   /// </summary>
   public enum SettingFlags
   {
      /// <summary>
      /// These are bit values, so KeepColor | KeepValue (3) keeps both.
      /// </summary>
      None = 0,
      KeepColor = 1 << 0,
      KeepValue = 1 << 1,
   }
}
