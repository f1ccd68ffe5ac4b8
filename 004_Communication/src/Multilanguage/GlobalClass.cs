using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml.Linq;

namespace ZalreFen.Multilanguage
{
    /// <summary>
    /// The language of the screens and their texts, read from the Strings.xml resource.
    /// </summary>
    public static class GlobalClass
    {
        private const string DefaultCulture = "zh-cn";
        private static readonly Dictionary<string, Dictionary<string, string>> _tables = Load();
        private static string _culture = CultureInfo.CurrentUICulture.Name.ToLowerInvariant();

        /// <summary>
        /// The current culture name in lower case, e.g. "zh-cn" or "en-us".
        /// </summary>
        public static string GetCultureName()
        {
            return _culture;
        }

        public static void ChangeLanguage(string culture)
        {
            if (!string.IsNullOrWhiteSpace(culture))
                _culture = culture.Trim().ToLowerInvariant();
        }

        /// <summary>
        /// The text of <paramref name="key"/> in the current language; the key itself when no
        /// text exists.
        /// </summary>
        public static string GetString(string key)
        {
            if (key == null)
                return string.Empty;
            string text;
            if (Table(_culture).TryGetValue(key, out text) || Table(DefaultCulture).TryGetValue(key, out text))
                return text;
            return key;
        }

        private static Dictionary<string, string> Table(string culture)
        {
            Dictionary<string, string> table;
            if (_tables.TryGetValue(culture, out table))
                return table;
            // "en-gb" falls back to the first table of the same language.
            string language = culture.Split('-')[0];
            foreach (KeyValuePair<string, Dictionary<string, string>> t in _tables)
                if (t.Key.Split('-')[0] == language)
                    return t.Value;
            return new Dictionary<string, string>();
        }

        private static Dictionary<string, Dictionary<string, string>> Load()
        {
            Dictionary<string, Dictionary<string, string>> tables = new Dictionary<string, Dictionary<string, string>>();
            using (Stream s = typeof(GlobalClass).Assembly.GetManifestResourceStream("ZalreFen.Multilanguage.Strings.xml"))
            {
                if (s == null)
                    return tables;
                foreach (XElement lang in XDocument.Load(s).Root.Elements("language"))
                {
                    Dictionary<string, string> table = new Dictionary<string, string>();
                    foreach (XElement str in lang.Elements("string"))
                        table[(string)str.Attribute("key")] = str.Value;
                    tables[((string)lang.Attribute("culture")).ToLowerInvariant()] = table;
                }
            }
            return tables;
        }
    }
}
