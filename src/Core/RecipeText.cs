using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace BearRiding.Core
{
    /// <summary>The config's texts: costs "Item:amount,Item:amount", stations "prefab:level" and name lists.</summary>
    public static class RecipeText
    {
        /// <summary>
        /// The entries of a cost line in order. An entry that is not a name and a positive
        /// whole amount goes to <paramref name="bad"/> (which may be null); empty entries are
        /// skipped.
        /// </summary>
        public static List<KeyValuePair<string, int>> Parse(string text, List<string> bad)
        {
            var list = new List<KeyValuePair<string, int>>();
            foreach (string raw in (text ?? "").Split(','))
            {
                string entry = raw.Trim();
                if (entry.Length == 0) continue;
                string[] part = entry.Split(':');
                if (part.Length == 2 && part[0].Trim().Length > 0
                    && int.TryParse(part[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) && n > 0)
                    list.Add(new KeyValuePair<string, int>(part[0].Trim(), n));
                else
                    bad?.Add(entry);
            }
            return list;
        }

        /// <summary>"forge:2" gives forge and 2. A missing or unreadable level is 1; an empty text an empty name.</summary>
        public static KeyValuePair<string, int> Station(string text)
        {
            string[] part = (text ?? "").Split(':');
            int level = part.Length > 1 && int.TryParse(part[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? n : 1;
            return new KeyValuePair<string, int>(part[0].Trim(), level);
        }

        /// <summary>Whether a prefab name is in a comma separated list, '*' matching any run of characters, ignoring case.</summary>
        public static bool Matches(string prefabName, string list)
        {
            if (string.IsNullOrEmpty(prefabName) || string.IsNullOrEmpty(list)) return false;
            foreach (string raw in list.Split(','))
            {
                string pattern = raw.Trim();
                if (pattern.Length == 0) continue;
                string regex = "^" + Regex.Escape(pattern).Replace("\\*", ".*") + "$";
                if (Regex.IsMatch(prefabName, regex, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) return true;
            }
            return false;
        }
    }
}
