/*
 * Loads a pipe-delimited text file into a static list, taking from each line the column chosen by
 * a language code read from the current user's registry. Entries are then read back by position.
 * Load must run before Get, which returns an empty string for any index outside the list.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;

namespace Launcher
{
    public class gTextManager
    {
        public static List<string> GlobalText = new List<string>();
        private static int _langColumn = 1; // 1=Eng, 2=Spn, 3=Por

        public static void Load(string path)
        {
            _langColumn = GetColumnIndex(ReadLanguageFromRegistry());
            GlobalText.Clear();
            foreach (string line in File.ReadAllLines(path))
            {
                if (!string.IsNullOrWhiteSpace(line))
                {
                    string[] cols = line.Split('|');
                    // Lines without a pipe are dropped, so an index counts only the kept lines,
                    // not the lines of the file.
                    if (cols.Length >= 2)
                    {
                        // Falls back to column 1 when the line is too short: with Por (column 3),
                        // "7|Hi|Hola" has only three columns, so "Hi" is used.
                        string text = _langColumn < cols.Length ? cols[_langColumn] : cols[1];
                        GlobalText.Add(text.Trim());
                    }
                }
            }
        }

        private static string ReadLanguageFromRegistry()
        {
            try
            {
                using(RegistryKey key = Registry.CurrentUser
                    .OpenSubKey(@"SOFTWARE\Webzen\Mu2\Config"))
                {
                    if (key != null)
                        return (string)key.GetValue("LangSelection", "Eng");
                }
            } catch { }
            // A missing key, a thrown exception or a non-string value (the cast throws) all lead
            // here.
            return "Eng";
        }

        private static int GetColumnIndex(string lang)
        {
            switch (lang)
            {
                case "Spn":
                    return 2;
                case "Por":
                    return 3;
                default:
                    return 1;
            }
        }

        public static string Get(int index)
        {
            if (index < 0 || index >= GlobalText.Count) return "";
            return GlobalText[index];
        }
    }
}
