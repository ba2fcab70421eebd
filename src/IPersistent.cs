using System.Xml;

namespace Dalie64.DcaApp
{
   /// <summary>
   /// Interface for persistant classes
   /// </summary>
   interface IPersistent
   {
      /// <summary>
      /// Returns an xml element
      /// </summary>
      /// <param name="theDevice"></param>
      /// <param name="theDocument"></param>
      /// <returns></returns>
      XmlElement ToXml(DeviceWrapper theDevice, XmlDocument theDocument);

      /// <summary>
      /// Inititalises a new dca object with the given xml element, this method overrides the parameters the originally were saved with  
      /// </summary>
      /// <param name="theDevice"></param>
      /// <param name="theElement"></param>
      void InitWithXml(DeviceWrapper theDevice, XmlElement theElement);
   }
}
