using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Quadania.Common
{
    /// <summary>
    /// Builds an INI file: categories ([name]) in the order added, each with its key=value lines.
    /// Category names are matched without regard to case, as Windows reads INI files.
    /// </summary>
    public class IniHandler
    {
        /// <summary>
        /// A list instead of a dictionary keeps categories in the order they were added.
        /// </summary>
        private readonly List<KeyValuePair<string, List<KeyValuePair<string, string>>>> _categories = new List<KeyValuePair<string, List<KeyValuePair<string, string>>>>();

        public void AddCategory(string category)
        {
            // A repeated category in any casing is not added again, and the first spelling is
            // kept.
            if (Find(category) == null)
            {
                _categories.Add(new KeyValuePair<string, List<KeyValuePair<string, string>>>(category, new List<KeyValuePair<string, string>>()));
            }
        }

        public void AddValue(string category, string key, string value)
        {
            AddCategory(category);
            // Keys are not checked, so adding the same key twice writes two lines.
            Find(category).Add(new KeyValuePair<string, string>(key, value));
        }

        private List<KeyValuePair<string, string>> Find(string category)
        {
            // For a missing name FirstOrDefault gives a default pair whose Value is null.
            return _categories.FirstOrDefault(c => string.Equals(c.Key, category, StringComparison.OrdinalIgnoreCase)).Value;
        }

        public override string ToString()
        {
            var text = new StringBuilder();
            foreach (var category in _categories)
            {
                // Lines end in "\r\n" on every platform, and each category is followed by a blank
                // line.
                text.Append("[").Append(category.Key).Append("]\r\n");
                foreach (var value in category.Value)
                {
                    text.Append(value.Key).Append("=").Append(value.Value).Append("\r\n");
                }
                text.Append("\r\n");
            }
            return text.ToString();
        }

        public static void WriteIni(IniHandler iniHandler, string path)
        {
            // Replaces any existing file and writes UTF-8 without a byte order mark.
            File.WriteAllText(path, iniHandler.ToString());
        }
    }
}
