/*
 * The EMS2.3 twin of Ems24Format: the files of one read. A read of the ECU, MICRO or TUNING FILE
 * area is the 4 MB flash plus its 32 KB shadow tail (0x408000 bytes); an EEPROM read is the
 * 160 KB data area at 0x018000. .mpc = the whole read (_IntFl is the same bytes), .dtf = the 4 MB
 * flash, .e2p = the data area (_EEprom), _All = _IntFl followed by _EEprom. Files are written
 * through Ems24Format.WriteChecked. It also holds the block starts used for the step lines and
 * the file-to-ECU address map.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Welvetro
{
    internal static class TdFormat
    {
        public const int DataStart = 0x018000;
        public const int DataSize = 0x28000;

        /// <summary>What the save dialog asks for a read.</summary>
        public sealed class Vehicle
        {
            public string Plate, Vin, EngineCode, Customer;
        }

        static Ems24Area As24(EcuArea area)
        {
            return area == EcuArea.Eeprom ? Ems24Area.Eeprom : area == EcuArea.Ecu ? Ems24Area.All : Ems24Area.Micro;
        }

        public static string Title(EcuArea area) { return area == EcuArea.Tuning ? "TUNING FILE" : Ems24Format.Title(As24(area)); }

        public static string[] Extensions(EcuArea area) { return Ems24Format.Extensions(As24(area)); }

        /// <summary>The bytes of one file of the set, or null when the read has the wrong size.</summary>
        static byte[] Slice(EcuArea area, byte[] raw, string ext)
        {
            if (area == EcuArea.Eeprom) return raw != null && raw.Length == DataSize ? raw : null;
            if (raw == null || raw.Length != FlashMap.Ems23IntFl) return null;
            switch (ext)
            {
                case ".dtf": return Part(raw, 0, FlashMap.Ems23Size, 0);
                case ".e2p": case "_EEprom": return Part(raw, DataStart, DataSize, 0);
                case "_All":
                    byte[] all = Part(raw, 0, FlashMap.Ems23IntFl, DataSize);
                    Array.Copy(raw, DataStart, all, FlashMap.Ems23IntFl, DataSize);
                    return all;
            }
            return raw;
        }

        static byte[] Part(byte[] src, int off, int len, int extra)
        {
            byte[] b = new byte[len + extra];
            Array.Copy(src, off, b, 0, len);
            return b;
        }

        static List<string> Write(EcuArea area, byte[] raw, string basePath, string[] names)
        {
            List<string> written = new List<string>();
            foreach (string n in names)
            {
                byte[] data = Slice(area, raw, n);
                if (data == null) return written;
                Ems24Format.WriteChecked(basePath + n, data);
                written.Add(basePath + n);
            }
            return written;
        }

        /// <summary>Writes the area's files; an empty list means the read had the wrong size.</summary>
        public static List<string> WriteSet(EcuArea area, byte[] image, string autoBase)
        {
            return Write(area, image, autoBase, Extensions(area));
        }

        public static IEnumerable<string> WriteKt200Copies(EcuArea area, byte[] image, string basePath)
        {
            return Write(area, image, basePath, area == EcuArea.Eeprom ? new[] { "_EEprom" }
                : area == EcuArea.Ecu ? new[] { "_All", "_IntFl", "_EEprom" } : new[] { "_All", "_IntFl" });
        }

        /// <summary>The 4 MB flash of a read, or null for an EEPROM read.</summary>
        public static byte[] Flash4Mb(EcuArea area, byte[] image)
        {
            return area == EcuArea.Eeprom || image == null || image.Length < FlashMap.Ems23Size ? null : Part(image, 0, FlashMap.Ems23Size, 0);
        }

        /// <summary>The software number, else EMS23_ and the serial, else ecu.</summary>
        public static string SuggestName(byte[] flash4)
        {
            if (flash4 == null) return "ecu";
            string name = FileName(Ems23SafeWriter.SoftwareId(flash4));
            if (name.Length > 0 && name != "(none)") return name;
            name = FileName(Ems23SafeWriter.UnitSerial(flash4).Trim('?', ' '));
            return name.Length > 0 ? "EMS23_" + name : "ecu";
        }

        public static string FileName(string chassis) { return Ems24Format.FileName(chassis); }

        public static string Hms(TimeSpan t) { return Ems24Format.Hms(t); }

        /// <summary>The info sheet: tab-separated key/value lines, UTF-8 with a byte order mark.</summary>
        public static void WriteInfo(string path, EcuFamily fam, EcuArea area, byte[] flash4, Vehicle v, TimeSpan took, DateTime at,
                                     IEnumerable<string> files, string appVersion)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            if (v == null) v = new Vehicle();
            StringBuilder sb = new StringBuilder();
            Action<string, string> add = (key, value) => sb.Append(key).Append(":\t").Append(value ?? "").Append("\r\n");
            add("Date", at.ToString("dd/MM/yyyy", inv));
            add("Time", at.ToString("HH:mm:ss", inv));
            add("Program", "ECU-Studio" + (string.IsNullOrEmpty(appVersion) ? "" : " " + appVersion));
            add("ECU", fam.Name + "  (" + fam.Micro + ")");
            add("Mode", "BENCH MODE");
            add("Read", Title(area));
            add("Duration of the operation", Hms(took));
            add("Software number", flash4 != null ? Ems23SafeWriter.SoftwareId(flash4) : null);
            add("ECU serial", flash4 != null ? Ems23SafeWriter.UnitSerial(flash4) : null);
            add("VIN", v.Vin);
            add("License plate", v.Plate);
            add("Engine code", v.EngineCode);
            add("Customer name", v.Customer);
            sb.Append("\r\nFiles:\r\n");
            foreach (string file in files ?? new string[0])
            {
                long length = 0;
                try { length = new FileInfo(file).Length; } catch { }
                sb.Append("  ").Append(Path.GetFileName(file)).Append("\t").Append(length.ToString(inv)).Append(" bytes\r\n");
            }
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
        }

        /// <summary>A .mpc or .dtf file, as TransData exports them.</summary>
        public static bool IsTransDataFlashFile(string path)
        {
            string ext = (Path.GetExtension(path) ?? "").ToLowerInvariant();
            return ext == ".mpc" || ext == ".dtf";
        }

        /// <summary>Copies the ECU's programming-history sector 0x014000..0x017FFF into image;
        /// returns how many of its bytes differed.</summary>
        public static int KeepOwnSector14(byte[] image, byte[] ecu)
        {
            int differ = 0;
            for (int i = 0x014000; i < 0x018000; i++)
            {
                if (image[i] != ecu[i]) differ++;
                image[i] = ecu[i];
            }
            return differ;
        }

        /// <summary>Block starts in the file: the window edges and the two 16 KB shadow blocks.</summary>
        static readonly List<uint> Starts = BlockStarts();

        static List<uint> BlockStarts()
        {
            var s = new SortedSet<uint> { 0x404000 };
            foreach (int[] r in Ems23WriteProtocol.Regions) { s.Add((uint)r[0]); s.Add((uint)(r[0] + r[1])); }
            return new List<uint>(s);
        }

        public static bool IsBlockStart(uint fileAddress) { return Starts.BinarySearch(fileAddress) >= 0; }

        public static uint BlockStartOf(uint fileAddress)
        {
            int i = Starts.BinarySearch(fileAddress);
            return Starts[i >= 0 ? i : ~i - 1];
        }

        public static uint EcuAddress(uint fileAddress) { return BenchRead.FileToEcuAddr(fileAddress); }
    }
}
