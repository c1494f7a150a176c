/*
 * Loads the translation table for the current UI culture and then maps UI strings through it. Any
 * text without an entry comes back unchanged, so a missing file leaves every string untranslated.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace BRIVERIAMiraCast
{
    /// <summary>
    /// Translations for the current UI culture, read from Language\CULTURE.txt beside the exe:
    /// one "text=translation" a line.
    /// </summary>
    public static class Multi_Language
    {
        private static Dictionary<string, string> table = new Dictionary<string, string>();

        public static void IniInitial()
        {
            var loaded = new Dictionary<string, string>();
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Language", CultureInfo.CurrentUICulture.Name + ".txt");
            if (File.Exists(file))
            {
                foreach (string line in File.ReadAllLines(file))
                {
                    int split = line.IndexOf('=');
                    // Only the first '=' splits, so "a=b=c" maps "a" to "b=c". Lines without '='
                    // or starting with it are skipped, and a later duplicate key overwrites an
                    // earlier one.
                    if (split > 0)
                        loaded[line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
                }
            }
            // The table is swapped in one assignment, so a call with no file clears earlier
            // translations.
            table = loaded;
        }

        public static string Translate(string text)
        {
            string translation;
            return table.TryGetValue(text, out translation) ? translation : text;
        }
    }
}
