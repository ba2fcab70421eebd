using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;

namespace Dalie64.Localization
{
    /// <summary>
    /// The texts of one language, read from an XML dictionary beside the add-in:
    /// Dalie64Dca.&lt;culture&gt;.xml holding &lt;text key="..."&gt;...&lt;/text&gt; elements.
    /// </summary>
    public class XmlLangDictionary
    {
        #region Fields

        private readonly Dictionary<string, string> mTexts = new Dictionary<string, string>();

        #endregion

        #region Public Methods

        /// <summary>
        /// The text of the given key in the active language, else the default text.
        /// </summary>
        public static string Get(string theKey, string theDefaultText)
        {
            XmlLangDictionary theDictionary = LanguageContext.Instance.Dictionary;
            string theText;
            return theDictionary != null && theKey != null && theDictionary.mTexts.TryGetValue(theKey, out theText) ? theText : theDefaultText;
        }

        /// <summary>
        /// Loads the dictionary of the culture (or of its language) from the add-in's folder; null when there is none.
        /// </summary>
        public static XmlLangDictionary LoadDictionary(CultureInfo theCulture)
        {
            string theFolder = Path.GetDirectoryName(typeof(XmlLangDictionary).Assembly.Location);
            // Walks from the given culture up through its parents, for example de-AT then de. It
            // stops at the invariant culture, whose Name is empty, so "Dalie64Dca..xml" is never
            // tried. The first file found wins, and parent files are not merged into it.
            for (CultureInfo theItem = theCulture; theItem != null && theItem.Name.Length > 0; theItem = theItem.Parent)
            {
                string theFile = Path.Combine(theFolder, "Dalie64Dca." + theItem.Name + ".xml");
                if (File.Exists(theFile))
                {
                    XmlDocument theDocument = new XmlDocument();
                    // A malformed file makes Load throw, and the exception reaches the caller.
                    theDocument.Load(theFile);
                    XmlLangDictionary theDictionary = new XmlLangDictionary();
                    foreach (XmlElement theText in theDocument.SelectNodes("//text[@key]"))
                    {
                        // If a key appears more than once, the last element read keeps its text.
                        theDictionary.mTexts[theText.GetAttribute("key")] = theText.InnerText;
                    }
                    return theDictionary;
                }
            }
            // Null means no file exists for the culture or any of its parents, so Get returns its
            // default texts.
            return null;
        }

        #endregion
    }

    /// <summary>
    /// The active language: setting the culture loads its dictionary through the factory.
    /// </summary>
    public class LanguageContext
    {
        #region Fields

        private static readonly LanguageContext mInstance = new LanguageContext();
        private Func<CultureInfo, XmlLangDictionary> mFactory;
        private CultureInfo mCulture;

        #endregion

        #region Properties

        public static LanguageContext Instance
        {
            get { return mInstance; }
        }

        public XmlLangDictionary Dictionary { get; private set; }

        public CultureInfo Culture
        {
            get { return mCulture; }
            set
            {
                mCulture = value;
                // The dictionary is loaded only here. A factory set after the culture has no
                // effect until the culture is assigned again, and a null culture clears the
                // dictionary.
                Dictionary = mFactory != null && value != null ? mFactory(value) : null;
            }
        }

        #endregion

        #region Public Methods

        public LanguageContext SetFactory(Func<CultureInfo, XmlLangDictionary> theFactory)
        {
            mFactory = theFactory;
            // Returns this so the culture can be set in the same statement.
            return this;
        }

        #endregion
    }
}
