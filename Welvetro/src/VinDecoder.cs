/*
 * Turns a typed VIN into a list of labelled rows for display. Decode normalizes the input and
 * rejects it with an error sentence unless it has 17 characters with no I, O or Q. It then cuts
 * fixed positions and looks each slice up in the static tables, CheckDigit and ModelYears. An
 * unknown code still yields a row, whose meaning is the result of L.T("not in the table"). The
 * tables are built once, when the class is first used, and are only read afterwards.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Welvetro
{
    // Decodes a Volvo VIN number into one row per character group:
    //   1-3   World manufacturer identifier = place of manufacture
    //   4     Cab type        5-7   Engine code
    //   8     Axle / brake configuration      9  Check digit
    //  10     Model year code                11  Assembly factory
    //  12-17  Chassis serial
    public static class VinDecoder
    {
        /// <summary>
        /// Display record for one character group. All four fields are public strings set by the
        /// constructor, and Meaning holds either the looked-up text or a fallback.
        /// </summary>
        public sealed class Row
        {
            public string Position;   // which characters
            public string Name;       // what the group is
            public string Code;       // the characters themselves
            public string Meaning;    // what Volvo means by them
            public Row(string p, string n, string c, string m) { Position = p; Name = n; Code = c; Meaning = m; }
        }

        // World manufacturer identifier -> country, for the codes a Volvo shows.
        private static readonly Dictionary<string, string> Wmi = new Dictionary<string, string>
        {
            {"YV2","Sweden / Belgium"},{"YB3","Belgium"},{"SCV","Scotland"},
            {"9BV","Brazil"},{"PMV","Malaysia"},{"X9P","Russia"},{"NAD","Iran"},{"YV5","Australia"},
        };

        /// <summary>
        /// Cab letter at position 4. Decode puts "Volvo " before the found value, so 'A' shows as
        /// Volvo FH.
        /// </summary>
        private static readonly Dictionary<char, string> Cab = new Dictionary<char, string>
        {
            {'A',"FH"},{'J',"FM"},{'R',"FH4"},{'X',"FM4"},
        };

        // VIN engine code -> engine name with horsepower.
        private static readonly Dictionary<string, string> Engine = BuildEngines();

        /// <summary>
        /// Position 8 accepts a letter or a digit for the same layout; both 'D' and '4' give 6x4.
        /// 'K' and 'L' have no digit twin.
        /// </summary>
        private static readonly Dictionary<char, string> Axle = new Dictionary<char, string>
        {
            {'A',"4x2"},{'1',"4x2"},{'B',"4x4"},{'2',"4x4"},{'C',"6x2"},{'3',"6x2"},
            {'D',"6x4"},{'4',"6x4"},{'E',"6x6"},{'5',"6x6"},{'F',"8x2"},{'6',"8x2"},
            {'G',"8x4"},{'7',"8x4"},{'H',"8x6"},{'8',"8x6"},{'J',"8x8"},{'9',"8x8"},
            {'K',"10x4"},{'L',"10x6"},
        };

        /// <summary>
        /// Position 11. Several letters may share a country ('N' and 'U' both give USA). Values
        /// pass through Loc, so a " / " inside one would be split.
        /// </summary>
        private static readonly Dictionary<char, string> Factory = new Dictionary<char, string>
        {
            {'A',"Sweden"},{'B',"Europe"},{'C',"Britain"},{'D',"Australia"},{'E',"Brazil"},
            {'F',"Portugal"},{'G',"Peru"},{'H',"Morocco"},{'J',"Iraq"},{'K',"Kenya"},
            {'L',"Uruguay"},{'M',"Africa"},{'N',"USA"},{'P',"Iran (Zamyad)"},{'S',"Thailand"},
            {'T',"Iran (Saipa)"},{'U',"USA"},{'V',"Venezuela"},{'W',"Russia"},
            {'X',"Malaysia"},{'Y',"Taiwan"},{'0',"Saudi Arabia"},{'1',"Poland"},
            {'2',"Botswana"},{'3',"Zimbabwe"},{'4',"Egypt"},{'5',"Pakistan"},
            {'6',"Tunisia"},{'7',"Indonesia"},{'8',"India"},{'9',"China"},
        };

        // VIN letter/number -> the two possible years, 30 years apart.
        // Empty when the character is no year code.
        public static int[] ModelYears(char c)
        {
            int y;
            // Each branch turns the character's place in its sequence into the first year. '0',
            // 'U', 'Z' and anything outside the three sequences fall through to the empty result.
            if (c >= '1' && c <= '9') y = 2000 + (c - '0');                 // 1=2001 .. 9=2009
            else if ("ABCDEFGHJKLMNP".IndexOf(c) >= 0) y = 2010 + "ABCDEFGHJKLMNP".IndexOf(c);  // A=2010 .. P=2023
            else if ("RSTVWXY".IndexOf(c) >= 0) y = 1994 + "RSTVWXY".IndexOf(c);  // R=1994 .. Y=2000
            else return new int[0];
            // The second year is always thirty later, and Decode picks which one to show first.
            // For example, 'R' gives 1994 and 2024.
            return new int[] { y, y + 30 };
        }

        // ISO 3779 weighted check digit over all 17 characters; remainder 10
        // is written as X. Null when a character is not allowed in a VIN.
        public static char? CheckDigit(string vin)
        {
            // The index of a character in map selects its entry in value, so value must keep the
            // same order and length (33) as map. Lowercase letters are absent from map and make
            // the method return null.
            const string map = "0123456789ABCDEFGHJKLMNPRSTUVWXYZ"; // no I O Q
            int[] value =
            {   0,1,2,3,4,5,6,7,8,9,       // 0-9
                1,2,3,4,5,6,7,8,           // A-H
                1,2,3,4,5,7,9,             // J-R (no I)
                2,3,4,5,6,7,8,9 };          // S-Z (no O)
            // The ninth weight is 0, so the check character itself never affects the sum.
            int[] weight = { 8,7,6,5,4,3,2,10,0,9,8,7,6,5,4,3,2 };

            int sum = 0;
            // Reads vin[0] to vin[16] without checking the length; Decode calls this only after
            // confirming 17 characters.
            for (int i = 0; i < 17; i++)
            {
                int v = map.IndexOf(vin[i]);
                if (v < 0) return null;
                sum += value[v] * weight[i];
            }
            // For example, a sum of 351 leaves 351 % 11 = 10, which is returned as 'X'. A
            // remainder of 7 becomes the character '7'.
            int r = sum % 11;
            return r == 10 ? 'X' : (char)('0' + r);
        }

        public static string Normalize(string s)
        {
            StringBuilder b = new StringBuilder();
            // A null input becomes empty. Separators such as spaces and hyphens are dropped and
            // letters are uppercased, so "yv2-a 4c" yields "YV2A4C". char.IsLetterOrDigit also
            // keeps non-ASCII letters, which later make CheckDigit return null.
            foreach (char c in (s ?? "").ToUpperInvariant())
                if (char.IsLetterOrDigit(c)) b.Append(c);
            return b.ToString();
        }

        // Null error = decoded. Otherwise a sentence to show and no rows.
        public static List<Row> Decode(string input, out string error)
        {
            // Every failure path returns the empty rows list together with error, so callers test
            // error rather than the list.
            error = null;
            List<Row> rows = new List<Row>();

            string vin = Normalize(input);
            if (vin.Length != 17)
            {
                // An input of one to eight characters gets an extra hint appended; an empty input
                // reports only the count 0.
                error = L.T("A VIN has 17 characters - this one has") + " " + vin.Length + "."
                      + (vin.Length > 0 && vin.Length <= 8 ? "   " + L.T("The short chassis number on the ECU (e.g. VP 420227) is only the last part.") : "");
                return rows;
            }
            // Runs only after the length test, so a 17-character input containing I, O or Q
            // reports this message instead.
            foreach (char c in vin)
                if (c == 'I' || c == 'O' || c == 'Q')
                { error = L.T("A VIN never contains I, O or Q - check the number."); return rows; }

            // Fixed zero-based slices covering characters 1-3, 5-7 and 12-17 of the VIN.
            string wmi = vin.Substring(0, 3);
            string engCode = vin.Substring(4, 3);
            string serial = vin.Substring(11, 6);

            string country;
            string notKnown = L.T("not in the table");
            // Row names are plain literals that are not passed through L.T; the country meaning
            // goes through Loc.
            rows.Add(new Row("1-3", "Place of manufacture", wmi, Wmi.TryGetValue(wmi, out country) ? Loc(country) : notKnown));

            string cab;
            rows.Add(new Row("4", "Cab", vin[3].ToString(), Cab.TryGetValue(vin[3], out cab) ? "Volvo " + cab : notKnown));

            string engName;
            string engText = notKnown;
            if (Engine.TryGetValue(engCode, out engName))
            {
                int cut = engName.Length;                 // split "D13K460" into code + hp
                while (cut > 0 && char.IsDigit(engName[cut - 1])) cut--;
                // cut walks back over trailing digits. For "D13K460" it stops at 4, so the suffix
                // "460" becomes the horsepower; a name ending in a letter gets no horsepower part.
                engText = engName + (cut < engName.Length ? "   ·   " + engName.Substring(cut) + " " + L.T("hp") : "");
            }
            rows.Add(new Row("5-7", "Engine", engCode, engText));

            string axle;
            rows.Add(new Row("8", "Axles / brakes", vin[7].ToString(), Axle.TryGetValue(vin[7], out axle) ? axle : notKnown));

            char? check = CheckDigit(vin);
            // A null from CheckDigit shows "-". Otherwise the computed digit is compared with the
            // ninth character, and the text passed to L.T is chosen by that comparison.
            rows.Add(new Row("9", "Check digit", vin[8].ToString(),
                             check == null ? "-" : L.T(check.Value == vin[8] ? "valid" : "not used")));

            int[] years = ModelYears(vin[9]);
            string or = L.T("or");
            // The later year leads when it is at most one year past the current year; otherwise
            // the earlier one leads. For example, 'R' shows "1994  (or 2024)" until the current
            // year reaches 2023.
            string yr = years.Length == 0 ? notKnown
                      : years[1] <= DateTime.Now.Year + 1 ? years[1] + "  (" + or + " " + years[0] + ")"
                      : years[0] + "  (" + or + " " + years[1] + ")";
            rows.Add(new Row("10", "Model year", vin[9].ToString(), yr));

            string fac;
            rows.Add(new Row("11", "Assembly factory", vin[10].ToString(), Factory.TryGetValue(vin[10], out fac) ? Loc(fac) : notKnown));
            // The serial is not looked up, so its code is repeated as its meaning.
            rows.Add(new Row("12-17", "Chassis serial", serial, serial));
            return rows;
        }

        // Lookup values may join several English names with " / ";
        // each name is translated on its own.
        private static string Loc(string english)
        {
            // Splits only on the exact " / " separator. "Sweden / Belgium" passes "Sweden" and
            // "Belgium" through L.T separately and then joins them again.
            string[] parts = english.Split(new[] { " / " }, StringSplitOptions.None);
            for (int i = 0; i < parts.Length; i++) parts[i] = L.T(parts[i]);
            return string.Join(" / ", parts);
        }

        // Each line: engine name with horsepower, then the VIN codes that stand for it.
        private static Dictionary<string, string> BuildEngines()
        {
            string[] lines = new string[] {
                "D9A260 4CH HC0","D9A300 4CN HN0","D9A340 4CJ HV0","D9A380 4CK H30",
                "D9B300 L40","D9B340 L60","D9B380 L80","D9K320 A10",
                "D11A330 M10","D11A370 M30","D11A430 H90","D11B350 1A1","D11B390 1B1","D11B430 1C1",
                "D11C330 1D1","D11C370 1E1","D11C410 1F1","D11C450 1G1","D11K330 9J0","D11K370 922","D11K410 Z22","D11K450 ZX0",
                "D12A340 4B1 NH0","D12A380 4B2 NT0","D12A420 4B3 N10",
                "D12C340 4DP NJ0","D12C380 4DM NU0","D12C420 4DA N30","D12C460 4DB P10",
                "D12D340 4CL ND0","D12D380 4CM N50","D12D420 4CF N60","D12D460 4CE P40","D12D500 4CD RD0",
                "D13A360 RR0","D13A380 W60",
                "D13A400 4EA SG0","D13A440 4EB S02","D13A480 4EC SW0","D13A520 4ED S50",
                "D13B360 E02","D13B400 BP0","D13B440 FY0","D13B500 BS0",
                "D13C380 G00","D13C420 G10","D13C460 G20","D13C500 G30","D13C540 G40",
                "G13C420 Z70","G13C460 Z80",
                "D13K420 TW0","D13K460 TY0","D13K500 T40","D13K540 T60",
                "D16A470 4B4 TF0","D16A520 4B5 TT0",
                "D16B470 6A9 TG0","D16B520 4BA TU0","D16B600 4BB TZ0",
                "D16C550 8A1 UE0","D16C610 8A2 T10",
                "D16E540 HF0","D16E580 UF0","D16E600 W70","D16E660 UJ0","D16E700 W80",
                "D16G540 G90","D16G600 P80","D16G700 P90","D16G750 ZZ0",
                "D16K550 0N0","D16K650 002","D16K750 0P0",
            };
            var d = new Dictionary<string, string>();
            foreach (string line in lines)
            {
                string[] p = line.Split(' ');
                // Token 0 is the engine name, and every later token is a code for it. Codes are
                // uppercased to match the normalized VIN, and a code repeated on a later line
                // would take that line's name.
                for (int i = 1; i < p.Length; i++) d[p[i].ToUpperInvariant()] = p[0];
            }
            return d;
        }
    }
}
