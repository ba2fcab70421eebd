using System;
using Dalie64.DcaApp;
using System.Windows;

namespace Dalie64.DcaApp
{
   /// <summary>
   /// Message Display Interface
   /// </summary>
   public interface IMessageDisplay
   {
      /// <summary>
      /// Display a message box
      /// </summary>
      /// <param name="theMessage"></param>
      /// <param name="theCaption"></param>
      /// <param name="theButtons"></param>
      /// <param name="theIcon"></param>
      /// <returns></returns>
      MessageBoxResult ShowMessageBox(
         string theMessage,
         string theCaption = null,
         MessageBoxButton theButtons = MessageBoxButton.OK,
         MessageBoxImage theIcon = MessageBoxImage.None);
   }

   /// <summary>
   /// Progress Indicator interface
   /// </summary>
   public interface IProgressIndicator : IMessageDisplay
   {
      /// <summary>
      /// Display the given message
      /// </summary>
      /// <param name="theMessage">The message</param>
      void LogMessage(string theMessage);

      /// <summary>
      /// Display the progress indicator
      /// </summary>
      /// <param name="theValue">Value, valid range is 0..100</param>
      /// <param name="theMessage">The message</param>
      void ShowProgress(int theValue, string theMessage = null);

      /// <summary>
      /// Reset the progress indicator
      /// </summary>
      void ResetProgressIndicator();
   }
}
