/*
 * Turns a copier's maker and raw model string into a Korean display name, and guesses the maker
 * from free text. CopierInfo.Name calls Names.Display on every read. Display tries three steps in
 * turn: a substring match against the Sindoh marker table, then a leading "SINDOH <model>"
 * pattern, then the maker's Korean name plus a trimmed model. Known uses the same table and
 * normalization, so it is true exactly when Display's first step would match.
 */
using System;

namespace Syderio
{
    public class CopierInfo
    {
        public string Ip = "";
        public string Maker = "unknown";   // konica | sindoh | canon | ricoh | unknown
        public string Model = "";          // raw, e.g. "Generic 36c-0i/22 4.2.1"

        /// <summary>
        /// Computed on each read, so it follows later changes to Model or Maker.
        /// </summary>
        public string Name { get { return Names.Display(this); } }
    }

    public static class Names
    {
        // Sindoh model-name markers → display model. Order sets the match order.
        static readonly string[][] Sindoh = new string[][]
        {
            new[]{"36BW-8","N502"}, new[]{"28BW-8","N501"},
            new[]{"22C-6E","D410"}, new[]{"28C-6E","D411"}, new[]{"36C-6E","D412"},
            new[]{"65C-0I","D732"}, new[]{"C650I","D732"},
            new[]{"55C-0I","D731"}, new[]{"C550I","D731"},
            new[]{"45C-0I","D730"}, new[]{"C450I","D730"},
            new[]{"36C-0I","D452"}, new[]{"30C-0I","D451"}, new[]{"25C-0I","D450"},
            new[]{"C360I","D452"}, new[]{"C300I","D451"}, new[]{"C250I","D450"},
            new[]{"C036DNI","D472"}, new[]{"C030DNI","D471"}, new[]{"C025DNI","D470"},
            new[]{"36C-1I","D472"}, new[]{"30C-1I","D471"}, new[]{"25C-1I","D470"},
            new[]{"C368","D420"}, new[]{"C364","D412"}, new[]{"C284","D411"}, new[]{"C224","D410"},
            new[]{"22C-7I","D320"},
            new[]{"BIZHUB758","N910"}, new[]{"BIZHUB808","N911"}, new[]{"BIZHUB958","N912"},
        };

        public static bool Known(string model)
        {
            // Uppercasing and dropping spaces lets "Generic 36c-0i" become "GENERIC36C-0I", which
            // contains the marker "36C-0I".
            string u = (model ?? "").ToUpperInvariant().Replace(" ", "");
            foreach (var pair in Sindoh)
                if (u.Contains(pair[0])) return true;
            return false;
        }

        public static string MakerKr(string m)
        {
            switch (m)
            {
                case "sindoh":  return "신도리코";
                case "konica":  return "코니카미놀타";
                case "canon":   return "캐논";
                case "ricoh":   return "리코";
                default:        return "";
            }
        }

        public static string Display(CopierInfo c)
        {
            string u = (c.Model ?? "").ToUpperInvariant().Replace(" ", "");
            // Example: "Generic 36c-0i/22 4.2.1" normalizes to "GENERIC36C-0I/224.2.1", matches
            // "36C-0I" and yields "신도리코 D452".
            foreach (var pair in Sindoh)
                if (u.Contains(pair[0])) return "신도리코 " + pair[1];
            // A model this table doesn't know — show the number the machine itself reports.
            var m = System.Text.RegularExpressions.Regex.Match(c.Model ?? "", @"(?i)^\s*SINDOH\s+(\S.*?)\s*$");
            // Example: "Sindoh X100 " captures "X100", since the lazy group and trailing \s* drop
            // the end spaces.
            if (m.Success) return "신도리코 " + m.Groups[1].Value;

            // Keeps only the text before the first '/'.
            string raw = (c.Model ?? "").Split('/')[0].Trim();
            string clean = raw.Replace("Canon ", "").Replace("RICOH ", "");
            // Drops a trailing dotted version: "iR-ADV C5535 1.2" becomes "iR-ADV C5535".
            clean = System.Text.RegularExpressions.Regex.Replace(clean, @"\s+\d+(\.\d+)+$", "");
            // Trim removes the leading space left when MakerKr returns "" for an unknown maker.
            return (MakerKr(c.Maker) + " " + clean).Trim();
        }

        public static string GuessMaker(string text)
        {
            string t = (text ?? "").ToLowerInvariant();
            // Checks run in a fixed order, so text naming two makers gets the earlier one.
            if (t.Contains("sindoh") || t.Contains("신도리코")) return "sindoh";
            if (t.Contains("konica") || t.Contains("bizhub") ||
                t.Contains("pagescope") || t.Contains("web connection") ||
                t.Contains("/wcd/") || t.Contains("generic 36c") ||
                System.Text.RegularExpressions.Regex.IsMatch(t, @"generic \d\d(c|bw)-")) return "konica";
            if (t.Contains("canon") || t.Contains("imagerunner") ||
                t.Contains("remote ui") || t.Contains("/rps/")) return "canon";
            if (t.Contains("ricoh") || t.Contains("web image monitor")) return "ricoh";
            return "unknown";
        }
    }
}
