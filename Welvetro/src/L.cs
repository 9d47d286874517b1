/*
 * Localizes interface text at runtime and keeps mixed-direction text readable. The static class L
 * holds the active language code. Save writes it to language.ini under EcuFamily.RootFolder, and
 * Load reads it back, falling back to "en" when the file is missing, holds an unknown code or
 * cannot be read. T maps English text to the active language's column in Table. Ltr, Bidi and
 * Caption add Unicode direction marks only while the language is right-to-left.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Ports;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Welvetro
{
    // Runtime UI localization. All strings are stored in English, and translated through T()
    // when drawn.  Value N of the Table dictionary corresponds to Codes[N+1] (i.e. Codes minus "en").
    public static partial class L
    {
        public static readonly string[] Codes = { "en", "es", "de", "fr", "it", "pt", "ro", "ru", "pl", "tr", "ar", "fa", "zh-CN", "ja", "ku" };

        public static readonly string[] Names = {
            "English", "Español", "Deutsch", "Français", "Italiano", "Português", "Română",
            "Русский", "Polski", "Türkçe", "العربية", "فارسی", "简体中文", "日本語", "Soranî / کوردی"
        };

        /// <summary>
        /// T and RightToLeft read this value. Save sets it even when writing the file fails, so the
        /// choice still holds for the rest of the session.
        /// </summary>
        public static string Code = "en";

        private static readonly Dictionary<string, string[]> Table;

        public static bool RightToLeft { get { return Code == "ar" || Code == "ku" || Code == "fa"; } }
        /// <summary>
        /// A code missing from Codes gives index -1 and is shown as English.
        /// </summary>
        public static string Name { get { int i = Array.IndexOf(Codes, Code); return i < 0 ? "English" : Names[i]; } }

        private static string FilePath { get { return Path.Combine(EcuFamily.RootFolder, "language.ini"); } }

        private static string Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    string c = File.ReadAllText(FilePath).Trim();
                    if (Array.IndexOf(Codes, c) >= 0) return c;
                }
            }
            catch { }
            return "en";
        }

        public static void Save(string code)
        {
            try { Directory.CreateDirectory(EcuFamily.RootFolder); File.WriteAllText(FilePath, code); }
            catch { }
            Code = code;
        }

        public static string T(string en)
        {
            if (string.IsNullOrEmpty(en)) return en;
            // The lookup in Table uses the full text, prefix included, while every fallback returns
            // the stripped key, so "short:Read" is looked up as "short:Read" but falls back to
            // "Read".
            string key = en.StartsWith("short:", StringComparison.Ordinal) ? en.Substring(6) : en;
            if (Code == "en") return key;
            // Because "en" has no column, the column is the index minus one: "de" sits at index 2
            // and reads v[1]. A missing row, a row that is too short or an empty entry all fall
            // back to the key.
            int col = Array.IndexOf(Codes, Code) - 1;
            string[] v;
            if (col < 0 || !Table.TryGetValue(en, out v) || col >= v.Length || string.IsNullOrEmpty(v[col])) return key;
            return v[col];
        }

        // Keep a piece of text left-to-right: technical values (PIN, part numbers, telephone numbers, file
        // paths) become hard to read inside right-to-left sentences because of the punctuation that ends up
        // on the wrong side. Wrapping them in LEFT-TO-RIGHT EMBEDDING (U+202A ... U+202C) keeps reading order.
        public static string Ltr(string s)
        {
            if (!RightToLeft || string.IsNullOrEmpty(s)) return s;
            return "\u202A" + s + "\u202C";
        }

        // Arabic, Kurdish and Persian share the same character blocks (U+0600–U+06FF, etc.).
        public static bool HasRtl(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            foreach (char ch in s)
                if ((ch >= 0x0590 && ch <= 0x08FF) || (ch >= 0xFB1D && ch <= 0xFDFF) || (ch >= 0xFE70 && ch <= 0xFEFF)) return true;
            return false;
        }

        // Split a right-to-left message around part numbers, 8-character values, numbers and file paths
        // (with '\' or '/' as the separator),
        // wrap left-to-right fragments in LEFT-TO-RIGHT EMBEDDING/POP blocks and anchor the matched values
        // with RIGHT-TO-LEFT MARKs.
        private static readonly Regex Sep = new Regex(@"([A-Z][0-9][0-9][0-9][0-9][0-9][0-9][0-9][0-9][0-9] ?Rev [0-9A-Z]+|V[0-9][0-9][0-9][0-9][0-9][0-9][0-9][0-9]|[0-9][0-9:]+|[\\/][^\r\n]+|[A-Za-z]:[\\/][^\r\n]+)");

        public static string Bidi(string s)
        {
            if (!RightToLeft || string.IsNullOrEmpty(s)) return s;
            // Text with no right-to-left letters is wrapped whole as one left-to-right block.
            if (!HasRtl(s)) return "\u202A" + s + "\u202C";
            string[] parts = Sep.Split(s);
            StringBuilder sb = new StringBuilder();
            // Split() also returns the captured separators at odd indexes; isolate them so their
            // direction belongs to themselves.
            for (int i = 0; i < parts.Length; i++)
            {
                // In "الرقم 1234 تم", the captured "1234" is flanked by RIGHT-TO-LEFT MARKs. Even
                // parts that hold only left-to-right text are embedded, while blank or
                // right-to-left parts pass unchanged.
                if (i % 2 == 1) sb.Append("\u200F" + parts[i] + "\u200F");
                else sb.Append(parts[i].Trim().Length > 0 && !HasRtl(parts[i]) ? "\u202A" + parts[i] + "\u202C" : parts[i]);
            }
            return sb.ToString();
        }

        // Title bars: wrap the text in a RIGHT-TO-LEFT EMBEDDING block (U+202B ... U+202C).
        public static string Caption(string s)
        {
            if (!RightToLeft || !HasRtl(s)) return s;
            // The RIGHT-TO-LEFT EMBEDDING wraps the already processed Bidi output, so its inner
            // embeddings nest inside it.
            return "\u202B" + Bidi(s) + "\u202C";
        }
    }
}
