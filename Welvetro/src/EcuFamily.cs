/*
 * The ECU generations the program knows (EMS2.2, EMS2.3, EMS2.4): their names, micros, flash
 * sizes and folders, and the last one chosen. Each generation is one object, so the lists and the
 * combo compare them by reference.
 */
using System;
using System.IO;

namespace Welvetro
{
    public sealed class EcuFamily
    {
        public static readonly EcuFamily Unknown = new EcuFamily(EcuFamilyId.Unknown, "Unknown", "", "", false, false, new int[0], "");

        public static readonly EcuFamily[] All =
        {
            new EcuFamily(EcuFamilyId.Ems22, "EMS2.2", "MPC5554", "2 MB", true, false, new[] { 0x200000, 0x201000 },
                "66687aadf862bd776c8fc18b8e9f8e20089714856ee233b3902a591d0d5f2925"),
            new EcuFamily(EcuFamilyId.Welvetro, "EMS2.3", "NXP MPC5674F", "4 MB", true, true, new[] { 0x400000, 0x408000 },
                "5341e6b2646979a70e57653007a1f310169421ec9bdd9f1a5648f75ade005af1"),
            new EcuFamily(EcuFamilyId.Ems24, "EMS2.4", "NXP MPC5777C", "8.25 MB", true, true, new[] { 0x840000, 0x844000, 0x800000, 0x40000 },
                "5341e6b2646979a70e57653007a1f310169421ec9bdd9f1a5648f75ade005af1"),
        };

        public static EcuFamily Ems22 { get { return ById(EcuFamilyId.Ems22); } }

        public static EcuFamily ById(EcuFamilyId id)
        {
            foreach (EcuFamily f in All) if (f.Id == id) return f;
            return Unknown;
        }

        public readonly EcuFamilyId Id;
        public readonly string Name;
        public readonly string Micro;
        public readonly string FlashSizeText;
        public readonly bool ReadImplemented;
        public readonly bool WriteImplemented;
        /// <summary>SHA-256 (hex) of the loader this generation uploads (for EMS2.2: its upload frames end to end).</summary>
        public readonly string LoaderSha256;
        private readonly int[] _sizes;

        private EcuFamily(EcuFamilyId id, string name, string micro, string flashSize, bool read, bool write, int[] sizes, string loaderSha256)
        {
            Id = id; Name = name; Micro = micro; FlashSizeText = flashSize;
            ReadImplemented = read; WriteImplemented = write; _sizes = sizes; LoaderSha256 = loaderSha256;
        }

        public bool Implemented { get { return ReadImplemented || WriteImplemented; } }

        public bool AcceptsImageSize(int length) { return Array.IndexOf(_sizes, length) >= 0; }

        /// <summary>The program's own folder for settings and logs; created on first use.</summary>
        public static string RootFolder
        {
            get
            {
                string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ECU-Studio");
                Directory.CreateDirectory(d);
                return d;
            }
        }

        /// <summary>Desktop\HPT-Files\EMS2.x\Reads, created on first use.</summary>
        public string ReadsFolder { get { return Folder("Reads"); } }

        public string BackupsFolder { get { return Folder("Backups"); } }

        private string Folder(string kind)
        {
            string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "HPT-Files", Name, kind);
            Directory.CreateDirectory(d);
            return d;
        }

        private static string LastPath { get { return Path.Combine(RootFolder, "ecu-type.ini"); } }

        /// <summary>The generation chosen last time; EMS2.3 when none was saved.</summary>
        public static EcuFamily LoadLastSelected()
        {
            try
            {
                string name = File.ReadAllText(LastPath).Trim();
                foreach (EcuFamily f in All) if (f.Name == name) return f;
            }
            catch { }
            return ById(EcuFamilyId.Welvetro);
        }

        public static void SaveLastSelected(EcuFamily f)
        {
            try { File.WriteAllText(LastPath, f.Name); }
            catch { }
        }

        public override string ToString() { return Name; }
    }
}
