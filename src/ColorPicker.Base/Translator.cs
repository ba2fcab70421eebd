namespace ColorPicker.Base
{
   using Dalie64.Localization;

   /// <summary>
   /// Dynamically translate the given item
   /// </summary>
   public static class Translator
   {
      /// <summary>
      /// Every call goes to the dictionary lookup; nothing is cached here.
      /// </summary>
      public static string DoTranslate(string theItem, string theDefault)
      {
         return XmlLangDictionary.Get(theItem, theDefault);
      }
   }
}
