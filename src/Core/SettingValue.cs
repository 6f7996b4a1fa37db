/*
 * Pairs a setting definition with its loaded and edited text and compares them after normalizing,
 * so "true", "TRUE" and "1" count as equal.
 */
using System;

namespace BradaBex.Core
{
    public class SettingValue
    {
        public SettingDef Def { get; set; }
        public string Current { get; set; }
        public string Edited { get; set; }

        public bool IsDefault
        {
            get { return string.Equals(Normalize(Edited), Normalize(Def.DefaultValue), StringComparison.OrdinalIgnoreCase); }
        }

        public bool IsDirty
        {
            get { return !string.Equals(Normalize(Edited), Normalize(Current), StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// Turns null or whitespace into "", trims other text, and maps "1"/"0" to "True"/"False".
        /// Any other text stays trimmed, and callers compare it case-insensitively.
        /// </summary>
        private static string Normalize(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return "";
            var t = s.Trim();
            if (t.Equals("true", StringComparison.OrdinalIgnoreCase) || t == "1") return "True";
            if (t.Equals("false", StringComparison.OrdinalIgnoreCase) || t == "0") return "False";
            return t;
        }
    }
}
