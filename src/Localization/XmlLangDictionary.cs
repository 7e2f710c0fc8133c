using System.Collections.Generic;
using System.Xml;

namespace Localization
{
    /// <summary>
    /// Texts of the user interface by key, from a loaded language table; without one, the default texts
    /// </summary>
    public static class XmlLangDictionary
    {
        private static readonly Dictionary<string, string> mTexts = new Dictionary<string, string>();

        /// <summary>
        /// Loads a language table: a root element with &lt;text key="..."&gt;...&lt;/text&gt; children
        /// </summary>
        public static void Load(string theFile)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(theFile);
            lock (mTexts)
            {
                mTexts.Clear();
                foreach (XmlElement item in doc.DocumentElement.SelectNodes("text"))
                    mTexts[item.GetAttribute("key")] = item.InnerText;
            }
        }

        /// <summary>
        /// Gets the text for the key, or the default text
        /// </summary>
        public static string Get(string theKey, string theDefault)
        {
            lock (mTexts)
                return mTexts.TryGetValue(theKey, out string text) ? text : theDefault;
        }
    }
}
