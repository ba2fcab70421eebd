/*
 * Checks how the UI language is chosen. XML dictionaries are written next to the assembly, the
 * culture is switched, and the lookups by key and by enum description are checked. A missing key,
 * or a culture with no file, falls back to the given default or the attribute text.
 */
using System;
using System.Globalization;
using System.IO;
using ColorPicker.Base;
using Dalie64.DcaApp;
using Dalie64.Localization;
using Xunit;

namespace Dalie64Dca.Tests
{
    // One class: the language is global, so these run one after the other.
    public class LocalizationTests
    {
        private static string WriteDictionary(string theCulture, string theTexts)
        {
            // The dictionary is looked for beside the assembly as Dalie64Dca.<culture>.xml, so the
            // test writes its files there and must delete them afterwards.
            string theFile = Path.Combine(Path.GetDirectoryName(typeof(XmlLangDictionary).Assembly.Location), "Dalie64Dca." + theCulture + ".xml");
            File.WriteAllText(theFile, "<?xml version=\"1.0\" encoding=\"utf-8\"?><texts>" + theTexts + "</texts>");
            return theFile;
        }

        [Fact]
        public void CultureLoadsItsOwnOrItsLanguagesDictionaryElseDefaults()
        {
            string theFr = WriteDictionary("fr", "<text key=\"TST_HELLO\">Bonjour</text><text key=\"COLORVALUETYPE_ITEM_COLORXY\">Couleur XY</text>");
            string theFrCa = WriteDictionary("fr-CA", "<text key=\"TST_HELLO\">Allo</text>");
            try
            {
                // The factory has to be set before the culture, because the culture setter loads
                // the dictionary. fr-CA has its own file, and it wins over fr.
                LanguageContext.Instance.SetFactory(XmlLangDictionary.LoadDictionary).Culture = new CultureInfo("fr-CA");
                Assert.Equal("Allo", XmlLangDictionary.Get("TST_HELLO", "Hello"));
                Assert.Equal("Missing", XmlLangDictionary.Get("TST_NO_SUCH_KEY", "Missing"));

                // fr-BE has no file, so the lookup falls back to the neutral fr dictionary. The
                // enum description is then also read from that dictionary by key.
                LanguageContext.Instance.Culture = new CultureInfo("fr-BE");
                Assert.Equal("Bonjour", XmlLangDictionary.Get("TST_HELLO", "Hello"));
                Assert.Equal("Couleur XY", ColorValueType.ColorXY.GetEnumDescription());

                // No file exists for de-CH or de, so there is no dictionary at all and every
                // lookup returns its default.
                LanguageContext.Instance.Culture = new CultureInfo("de-CH");
                Assert.Null(LanguageContext.Instance.Dictionary);
                Assert.Equal("Hello", XmlLangDictionary.Get("TST_HELLO", "Hello"));
            }
            finally
            {
                // Setting the culture back to null and deleting the files keeps later tests on the
                // default language.
                LanguageContext.Instance.Culture = null;
                File.Delete(theFr);
                File.Delete(theFrCa);
            }
        }

        [Fact]
        public void EnumDescriptionComesFromAttributeElseFromName()
        {
            // With no dictionary loaded, the description attribute is used, and an enum value
            // without one falls back to its name.
            Assert.Equal("Colour XY", ColorValueType.ColorXY.GetEnumDescription());
            Assert.Equal("ColorXYZ", ColorValueType.ColorXYZ.GetEnumDescription());
        }
    }
}
