/*
 * Describes the memory-image layout for one controller type: an 8 MB code area followed by a 256
 * KB data area, forming the 8,650,752-byte full image, plus a larger form padded with 16 KB of
 * 0xFF. Raw reads are cut into per-extension files by Slice and written through WriteChecked,
 * which reads each file back and compares it byte for byte. Identity is taken from a boot block
 * and software headers located by the protocol helpers, and WriteInfo turns it into a text sheet.
 * CollectHints scans folders for earlier saved reads, drops duplicates by content hash and widens
 * each to a full image with HintImage. CompareLines and VerifyResultLines count differing 2 KB
 * sectors and treat the identity ranges specially.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Welvetro
{
    /// <summary>
    /// All members are static, and ReadBack is the only field that can be changed. Every size check
    /// is exact, so a buffer one byte short or long is rejected rather than trimmed or padded.
    /// </summary>
    internal static class Ems24Format
    {
        /// <summary>
        /// CodeSize plus DataSize: 8,388,608 + 262,144 = 8,650,752, with the code area first and
        /// the data area starting at offset CodeSize.
        /// </summary>
        public const int AllSize = 8650752;
        /// <summary>
        /// AllSize plus MpcTail (8,650,752 + 16,384). The tail is always written as 0xFF, and
        /// HintImage and StreamKey require it to be all 0xFF when such a file is read back in.
        /// </summary>
        public const int MpcSize = 8667136;
        public const int CodeSize = 8388608;
        public const int DataSize = 262144;
        public const int MpcTail = 16384;
        /// <summary>
        /// Comparison step used by CompareLines; because each sector is 2048 bytes, the reports
        /// turn a sector count into KB by multiplying it by 2.
        /// </summary>
        private const int Sector = 2048;

        /// <summary>
        /// Appended to the info sheet for every area except Eeprom, because only those reads
        /// produce .mpc and .dtf files.
        /// </summary>
        public const string NotForTransDataInfo = "WARNING: this .mpc / .dtf holds THIS ECU's real identity (boot block and serial). Do NOT write it with TransData - write it only with ALVIRIO.";

        /// <summary>
        /// Label for the sheet's Read line when no readName is given. Any area other than Eeprom
        /// and Micro, including All, is labelled ECU.
        /// </summary>
        public static string Title(Ems24Area area)
        {
            switch (area)
            {
                case Ems24Area.Eeprom:
                    return "EEPROM";
                case Ems24Area.Micro:
                    return "MICRO";
            }
            return "ECU";
        }

        /// <summary>
        /// Default extension set that WriteSet uses when the caller passes none; files are written
        /// and listed in this order.
        /// </summary>
        public static string[] Extensions(Ems24Area area)
        {
            switch (area)
            {
                case Ems24Area.Micro:
                    return new string[] { ".mpc", ".dtf" };
                case Ems24Area.Eeprom:
                    return new string[] { ".e2p" };
                default:
                    return new string[] { ".mpc", ".e2p", ".dtf" };
            }
        }

        /// <summary>
        /// Only Eeprom reads the data area alone. Micro and All reads are both expected at
        /// full-image size, so a Micro read is judged by the same length as All.
        /// </summary>
        public static int RawSize(Ems24Area area)
        {
            return area != Ems24Area.Eeprom ? AllSize : DataSize;
        }

        /// <summary>
        /// Returns the bytes to save for one extension, or null when the extension does not apply
        /// to the area or raw is not exactly RawSize long. The match ignores case because ext is
        /// lowered first.
        /// </summary>
        public static byte[] Slice(Ems24Area area, byte[] raw, string ext)
        {
            if (raw == null || raw.Length != RawSize(area) || ext == null) return null;
            ext = ext.ToLowerInvariant();

            // For Eeprom only .e2p is accepted, and raw itself is returned rather than a copy.
            if (area == Ems24Area.Eeprom) return ext == ".e2p" ? raw : null;

            // The same array instance as raw is returned, so any change to the result also shows
            // in raw.
            if (ext == ".dtf") return raw;
            if (ext == ".mpc")
            {
                // Example: the .mpc buffer is 8,667,136 bytes, with the first 8,650,752 copied
                // from raw and the last 16,384 set to 0xFF.
                byte[] mpc = new byte[MpcSize];
                Array.Copy(raw, mpc, AllSize);
                for (int i = AllSize; i < MpcSize; i++) mpc[i] = 0xFF;
                return mpc;
            }
            // Only the All area yields a separate data-area file. A Micro read asked for .e2p
            // falls through to null.
            if (ext == ".e2p" && area == Ems24Area.All) return Part(raw, CodeSize, DataSize);
            return null;
        }

        /// <summary>
        /// Writes one verified file at basePath + ext per extension and returns the paths written.
        /// Extensions that Slice rejects are skipped silently, and an empty list means raw had the
        /// wrong length. A failed write or read-back throws out of the loop and leaves earlier
        /// files in place.
        /// </summary>
        public static List<string> WriteSet(Ems24Area area, byte[] raw, string basePath, string[] exts = null)
        {
            List<string> written = new List<string>();
            if (raw == null || raw.Length != RawSize(area)) return written;

            foreach (string ext in exts ?? Extensions(area))
            {
                byte[] data = Slice(area, raw, ext);
                if (data == null) continue;
                string path = basePath + ext;
                WriteChecked(path, data);
                written.Add(path);
            }
            return written;
        }

        /// <summary>
        /// Writes suffix-named copies instead of extension-named ones. Eeprom gives only _EEprom;
        /// Micro gives _All and _IntFl (the first 8 MB); All also adds _EEprom, cut from offset
        /// CodeSize. HintName and BaseName recognise the same suffixes, so these copies are later
        /// picked up as hints.
        /// </summary>
        public static List<string> WriteKt200Copies(Ems24Area area, byte[] raw, string basePath)
        {
            List<string> written = new List<string>();
            if (raw == null || raw.Length != RawSize(area)) return written;

            if (area == Ems24Area.Eeprom)
            {
                WriteChecked(basePath + "_EEprom", raw);
                written.Add(basePath + "_EEprom");
                return written;
            }

            WriteChecked(basePath + "_All", raw);
            written.Add(basePath + "_All");
            WriteChecked(basePath + "_IntFl", Part(raw, 0, CodeSize));
            written.Add(basePath + "_IntFl");
            if (area == Ems24Area.All)
            {
                WriteChecked(basePath + "_EEprom", Part(raw, CodeSize, DataSize));
                written.Add(basePath + "_EEprom");
            }
            return written;
        }

        /// <summary>
        /// Creates or overwrites the file, then reads it back through ReadBack and throws
        /// IOException if the content differs. A mismatch therefore still leaves the faulty file on
        /// disk.
        /// </summary>
        public static void WriteChecked(string path, byte[] data)
        {
            if (data == null) throw new ArgumentNullException("data");

            using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 65536, FileOptions.WriteThrough))
            {
                fs.Write(data, 0, data.Length);
                // Flush(true) pushes the operating system's buffers to the device before the
                // stream closes, so the data has been handed to the disk before the read-back
                // below.
                fs.Flush(true);
            }

            byte[] back = ReadBack(path);
            if (!Same(back, data))
                throw new IOException("the file read back through Windows is NOT identical to the data written (disk full or faulty?): " + path);
        }

        /// <summary>
        /// Returns false instead of throwing on any error. The length on disk is checked first, so
        /// a size mismatch is caught without loading the file.
        /// </summary>
        public static bool SameFile(string path, byte[] data)
        {
            try
            {
                if (data == null || !File.Exists(path) || new FileInfo(path).Length != data.Length) return false;
                return Same(File.ReadAllBytes(path), data);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Names containing _PARTIAL_upto_ or _UNVERIFIED, or ending in .raw, are the ones Collect
        /// excludes from hints. The match ignores case, and null is treated as an empty name.
        /// </summary>
        public static bool IsNotForWriting(string path)
        {
            string name = Path.GetFileName(path ?? "") ?? "";
            return name.IndexOf("_PARTIAL_upto_", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("_UNVERIFIED", StringComparison.OrdinalIgnoreCase) >= 0
                || name.EndsWith(".raw", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Shortens a count by one byte when it lands exactly on one of the four image sizes, so a
        /// partial length can never equal a valid size. Any other count, including zero, is
        /// returned unchanged. Example: 262,144 becomes 262,143.
        /// </summary>
        public static int PartialLength(int bytesRead)
        {
            switch (bytesRead)
            {
                case DataSize:
                case CodeSize:
                case AllSize:
                case MpcSize:
                    return bytesRead - 1;
            }
            return bytesRead;
        }

        /// <summary>
        /// Builds a full image that is 0xFF wherever a part is missing or has the wrong length.
        /// Code fills offsets 0 to CodeSize and Data fills from CodeSize onward, so a null input
        /// yields an all-0xFF image.
        /// </summary>
        public static byte[] Candidate(Ems24Input input)
        {
            byte[] image = Ff(AllSize);
            if (input != null && input.Code != null && input.Code.Length == CodeSize)
                Array.Copy(input.Code, 0, image, 0, CodeSize);
            if (input != null && input.Data != null && input.Data.Length == DataSize)
                Array.Copy(input.Data, 0, image, CodeSize, DataSize);
            return image;
        }

        /// <summary>
        /// The serial is taken only when the boot block is at least 30 bytes long and the result is
        /// not just question marks and spaces. Headers that parse are kept in the caller's order
        /// and listed in Headers. Software, Upgrades, Chassis and Vin are then derived from that
        /// filtered list.
        /// </summary>
        public static Ems24Identity IdentityFromBlocks(byte[] boot1k, IList<KeyValuePair<int, byte[]>> heads)
        {
            Ems24Identity id = new Ems24Identity();
            if (boot1k != null && boot1k.Length >= 30)
            {
                string serial = Ems24Protocol.UnitSerial(boot1k);
                if (serial.Trim('?', ' ').Length > 0) id.Serial = serial;
            }
            id.Hardware = Ems24Protocol.HardwareNumber(boot1k);

            List<KeyValuePair<int, byte[]>> valid = new List<KeyValuePair<int, byte[]>>();
            string software, calibration, date;
            if (heads != null)
            {
                foreach (KeyValuePair<int, byte[]> head in heads)
                {
                    if (head.Value != null && Ems24Protocol.ParseHeader(head.Value, out software, out calibration, out date) != null)
                    {
                        valid.Add(head);
                        // Each row holds the header address as six hex digits, the three parsed
                        // fields and the header's f value.
                        id.Headers.Add(new string[] { head.Key.ToString("X6"), software, calibration, date, Ems24Protocol.HeaderValue(head.Value, "f") });
                    }
                }
            }

            // Ranks run from 0 to 4 in order, so a lower-ranked header wins Software wherever it
            // sits in heads. Headers whose rank is outside 0 to 4 never contribute a software
            // number.
            for (int rank = 0; rank <= 4; rank++)
            {
                foreach (KeyValuePair<int, byte[]> head in valid)
                {
                    if (Ems24Protocol.HeaderRank(Ems24Protocol.HeaderValue(head.Value, "f")) != rank) continue;
                    Ems24Protocol.ParseHeader(head.Value, out software, out calibration, out date);
                    if (string.IsNullOrEmpty(software)) continue;
                    software = software.Trim();
                    // The first non-empty trimmed number sets Software. Each later, different
                    // number is added to Upgrades once.
                    if (id.Software == null) id.Software = software;
                    else if (software != id.Software && !id.Upgrades.Contains(software)) id.Upgrades.Add(software);
                }
            }

            // Each field keeps the first non-null value across the valid headers in input order,
            // regardless of rank.
            foreach (KeyValuePair<int, byte[]> head in valid)
            {
                if (id.Chassis == null) id.Chassis = Ems24Protocol.ChassisNumber(head.Value);
                if (id.Vin == null) id.Vin = Ems24Protocol.Vin(head.Value);
            }
            return id;
        }

        /// <summary>
        /// Null or input shorter than CodeSize gives an empty identity. Header addresses are
        /// controller addresses, and subtracting CodeSize maps the code area (starting at 0x800000)
        /// to file offset 0. Part pads with 0xFF any 1 KB block that runs past the end of the
        /// array.
        /// </summary>
        public static Ems24Identity IdentityFromImage(byte[] all)
        {
            if (all == null || all.Length < CodeSize) return new Ems24Identity();

            List<KeyValuePair<int, byte[]>> heads = new List<KeyValuePair<int, byte[]>>();
            HashSet<int> seen = new HashSet<int>();
            bool found = false;
            string software, calibration, date;
            foreach (int addr in Ems24Protocol.SoftwareHeaderAddrs)
            {
                // Addresses listed more than once are read only once.
                if (!seen.Add(addr)) continue;
                byte[] head = Part(all, addr - CodeSize, 1024);
                heads.Add(new KeyValuePair<int, byte[]>(addr, head));
                if (Ems24Protocol.ParseHeader(head, out software, out calibration, out date) != null) found = true;
            }

            // When no listed address holds a parseable header, every 256 KB step from 0x800000 up
            // to 0x1000000 is offered instead. That gives 32 candidates across the code area,
            // skipping addresses already tried.
            if (!found)
            {
                for (int addr = CodeSize; addr < 16777216; addr += DataSize)
                {
                    if (seen.Add(addr))
                        heads.Add(new KeyValuePair<int, byte[]>(addr, Part(all, addr - CodeSize, 1024)));
                }
            }
            // The boot block is the first 1 KB of the image, which is the start of the code area.
            return IdentityFromBlocks(Part(all, 0, 1024), heads);
        }

        /// <summary>
        /// Keeps only characters above space and replaces each character Windows forbids in file
        /// names with an underscore; null gives an empty string. Example: " AB/12 " becomes AB_12.
        /// </summary>
        public static string FileName(string chassis)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char ch in chassis ?? "")
            {
                if (ch > ' ')
                    sb.Append(Array.IndexOf(Path.GetInvalidFileNameChars(), ch) >= 0 ? '_' : ch);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Tries the cleaned chassis number, then the software number, then EMS24_ plus the serial,
        /// and finally ecu. Only the chassis step drops spaces; the fallbacks just have forbidden
        /// characters replaced.
        /// </summary>
        public static string SuggestName(Ems24Identity id)
        {
            string name = FileName(id != null ? id.Chassis : null);
            if (name.Length > 0) return name;

            string fallback = id != null && !string.IsNullOrEmpty(id.Software) ? id.Software
                : id != null && !string.IsNullOrEmpty(id.Serial) ? "EMS24_" + id.Serial : null;
            if (fallback == null) return "ecu";
            foreach (char ch in Path.GetInvalidFileNameChars()) fallback = fallback.Replace(ch, '_');
            return fallback;
        }

        /// <summary>
        /// Builds a tab-separated key/value sheet with CRLF line ends and writes it as UTF-8 with a
        /// byte order mark, overwriting path. A null id is replaced by an empty one, so every key
        /// still appears, with an empty value.
        /// </summary>
        public static void WriteInfo(string path, Ems24Area area, Ems24Identity id, string plate, string vin, string engineCode, string customer,
                                     TimeSpan duration, DateTime when, IEnumerable<string> files, string appVersion, string readName = null)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            if (id == null) id = new Ems24Identity();
            StringBuilder sb = new StringBuilder();
            Action<string, string> add = (key, value) => sb.Append(key).Append(":\t").Append(value ?? "").Append("\r\n");

            // Invariant culture keeps the date and time digits the same whatever the machine's
            // regional settings.
            add("Date", when.ToString("dd/MM/yyyy", inv));
            add("Time", when.ToString("HH:mm:ss", inv));
            add("Program", "ALVIRIO" + (string.IsNullOrEmpty(appVersion) ? "" : " " + appVersion));
            add("ECU", "EMS2.4  (NXP MPC5777C)");
            add("Mode", "BENCH MODE");
            add("Read", readName ?? Title(area));
            add("Duration of the operation", Hms(duration));
            add("Hardware number", id.Hardware);
            add("Software number", id.Software);
            add("Software upgrade number", string.Join(" ", id.Upgrades.ToArray()));
            add("Chassis number", id.Chassis);
            string givenVin = (vin ?? "").Trim();
            // A VIN entered by the caller takes precedence. The controller's own VIN gets a second
            // line only when both exist and differ, ignoring case.
            add("VIN", givenVin.Length > 0 ? givenVin : id.Vin);
            if (givenVin.Length > 0 && id.Vin != null && !string.Equals(givenVin, id.Vin, StringComparison.OrdinalIgnoreCase))
                add("VIN in the ECU", id.Vin);
            add("ECU serial", id.Serial);
            add("License plate", plate);
            add("Engine code", engineCode);
            add("Customer name", customer);

            sb.Append("\r\n").Append("Files:\r\n");
            if (files != null)
            {
                foreach (string file in files)
                {
                    long length = 0;
                    // A file that cannot be inspected is listed with length 0 rather than stopping
                    // the sheet.
                    try { length = new FileInfo(file).Length; } catch { }
                    sb.Append("  ").Append(Path.GetFileName(file)).Append("\t").Append(length.ToString(inv))
                      .Append(" bytes (0x").Append(length.ToString("X", inv)).Append(")\r\n");
                }
            }

            sb.Append("\r\n");
            // Eeprom reads produce only .e2p, so they get the short legend. Every other area gets
            // the full-image legend plus the warning line.
            if (area == Ems24Area.Eeprom)
            {
                sb.Append(".e2p = data flash 256 KB (ECU 0x000000-0x03FFFF)\r\n");
            }
            else
            {
                sb.Append(".dtf = program flash 8 MB (ECU 0x800000-0xFFFFFF) + data flash 256 KB (ECU 0x000000-0x03FFFF)   .mpc = .dtf + 16 KB blank (FF), TransData's size   .e2p = data flash 256 KB\r\n");
                sb.Append(NotForTransDataInfo).Append("\r\n");
            }
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
        }

        /// <summary>
        /// Hours are not wrapped at 24, so 25 hours 3 minutes 4 seconds prints 25:03:04. A negative
        /// span prints 00:00:00.
        /// </summary>
        public static string Hms(TimeSpan t)
        {
            if (t < TimeSpan.Zero) t = TimeSpan.Zero;
            CultureInfo inv = CultureInfo.InvariantCulture;
            return ((int)t.TotalHours).ToString("00", inv) + ":" + t.Minutes.ToString("00", inv) + ":" + t.Seconds.ToString("00", inv);
        }

        /// <summary>
        /// Widens any of the four accepted file sizes to a full image and returns null for any
        /// other length. A full-size file is returned as the same array, not a copy. A padded file
        /// is accepted only if its whole 16 KB tail is 0xFF.
        /// </summary>
        public static byte[] HintImage(byte[] file)
        {
            if (file == null) return null;
            switch (file.Length)
            {
                case AllSize:
                    return file;
                case MpcSize:
                    for (int i = AllSize; i < MpcSize; i++)
                        if (file[i] != 0xFF) return null;
                    return Part(file, 0, AllSize);
                // A code-only file goes at offset 0 and a data-only file at offset CodeSize, with
                // the missing area left 0xFF.
                case CodeSize:
                    {
                        byte[] image = Ff(AllSize);
                        Array.Copy(file, 0, image, 0, CodeSize);
                        return image;
                    }
                case DataSize:
                    {
                        byte[] image = Ff(AllSize);
                        Array.Copy(file, 0, image, CodeSize, DataSize);
                        return image;
                    }
                default:
                    return null;
            }
        }

        /// <summary>
        /// Uses the same suffix list as BaseName; a file must end with one of these suffixes to be
        /// considered a saved read.
        /// </summary>
        private static bool HintName(string name)
        {
            string n = name ?? "";
            foreach (string suffix in new string[] { ".dtf", ".mpc", ".e2p", "_All", "_IntFl", "_EEprom" })
                if (n.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        private static bool HintSize(long len)
        {
            return len == AllSize || len == MpcSize || len == CodeSize || len == DataSize;
        }

        /// <summary>
        /// Walks dir and up to depth levels of subfolders, adding files that have a saved-read
        /// suffix and an accepted size. seen holds lower-cased full paths, so a file reached
        /// through two folder entries is added only once. An error in a folder silently ends the
        /// walk of that folder, including its remaining subfolders.
        /// </summary>
        private static void Collect(string dir, int depth, List<FileInfo> into, HashSet<string> seen)
        {
            if (string.IsNullOrEmpty(dir)) return;
            try
            {
                DirectoryInfo di = new DirectoryInfo(dir);
                if (!di.Exists) return;

                foreach (FileInfo fi in di.GetFiles())
                {
                    if (!HintName(fi.Name) || IsNotForWriting(fi.Name)) continue;
                    long len;
                    try { len = fi.Length; } catch { continue; }
                    if (HintSize(len) && seen.Add(fi.FullName.ToLowerInvariant())) into.Add(fi);
                }

                if (depth > 0)
                {
                    foreach (DirectoryInfo sub in di.GetDirectories())
                        Collect(sub.FullName, depth - 1, into, seen);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Strips the first matching saved-read suffix, so AB_12.dtf, AB_12_All and AB_12_IntFl all
        /// give AB_12 and count as files of one read. Any other name loses only its extension.
        /// </summary>
        private static string BaseName(string path)
        {
            string name = Path.GetFileName(path ?? "") ?? "";
            foreach (string suffix in new string[] { ".dtf", ".mpc", ".e2p", "_All", "_IntFl", "_EEprom" })
                if (name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) return name.Substring(0, name.Length - suffix.Length);
            return Path.GetFileNameWithoutExtension(name);
        }

        /// <summary>
        /// Streams the file through SHA-256 so duplicates are found without loading every file. A
        /// padded file is hashed only over its first AllSize bytes and its tail must be 0xFF, so a
        /// .dtf and its matching .mpc get the same key. The kind prefix separates code, data and
        /// full contents. Null means the file is unreadable, short or has a non-blank tail.
        /// </summary>
        private static string StreamKey(FileInfo fi)
        {
            try
            {
                long length = fi.Length;
                long hashed = length == MpcSize ? AllSize : length;
                using (SHA256 sha = SHA256.Create())
                using (FileStream fs = new FileStream(fi.FullName, FileMode.Open, FileAccess.Read, FileShare.Read, 65536))
                {
                    byte[] buf = new byte[65536];
                    long pos = 0;
                    while (pos < length)
                    {
                        int n = fs.Read(buf, 0, buf.Length);
                        // A read that returns nothing before the expected length means the file
                        // ended early, and the file is treated as unusable.
                        if (n <= 0) return null;
                        // take is the part of this buffer that still lies inside the hashed range.
                        // With full 64 KB reads of a padded file, 132 buffers cover exactly
                        // 8,650,752 bytes. The final 16 KB buffer gets take 0 and is only checked
                        // for 0xFF.
                        int take = (int)Math.Max(0L, Math.Min(n, hashed - pos));
                        if (take > 0) sha.TransformBlock(buf, 0, take, null, 0);
                        for (int i = take; i < n; i++)
                            if (buf[i] != 0xFF) return null;
                        pos += n;
                    }
                    sha.TransformFinalBlock(new byte[0], 0, 0);
                    string kind = length == CodeSize ? "code" : length == DataSize ? "data" : "all";
                    return kind + ":" + BitConverter.ToString(sha.Hash);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Gathers files from each folder using its matching depth (0 when depths is shorter),
        /// orders them, caps the list at maxFiles and returns up to maxHints distinct full images
        /// labelled by file name. maxHints of zero or less gives an empty list, and maxFiles of
        /// zero or less means no cap. note may be null.
        /// </summary>
        public static List<KeyValuePair<string, byte[]>> CollectHints(IList<string> folders, IList<int> depths, string filePath, Ems24Area area,
                                                                    int maxHints, int maxFiles, Action<string> note)
        {
            List<KeyValuePair<string, byte[]>> hints = new List<KeyValuePair<string, byte[]>>();
            if (note == null) note = s => { };

            List<FileInfo> found = new List<FileInfo>();
            HashSet<string> seen = new HashSet<string>();
            if (folders != null)
            {
                for (int i = 0; i < folders.Count; i++)
                    Collect(folders[i], depths != null && i < depths.Count ? depths[i] : 0, found, seen);
            }

            string self = null;
            string selfDir = null;
            string selfBase = null;
            try
            {
                if (!string.IsNullOrEmpty(filePath))
                {
                    self = Path.GetFullPath(filePath).ToLowerInvariant();
                    selfDir = (Path.GetDirectoryName(Path.GetFullPath(filePath)) ?? "").ToLowerInvariant();
                    selfBase = BaseName(filePath).ToLowerInvariant();
                }
            }
            catch (Exception)
            {
            }

            // Only for the All area is the file being worked on removed from its own hints; for
            // other areas it stays in the list.
            if (area == Ems24Area.All && self != null)
                found.RemoveAll(f => f.FullName.ToLowerInvariant() == self);

            // A sibling is in the same folder as filePath and shares its base name, meaning
            // another saved form of the same read. Siblings go first, in the order Collect found
            // them.
            Func<FileInfo, bool> sibling = f =>
                selfDir != null
                && (f.DirectoryName ?? "").ToLowerInvariant() == selfDir
                && BaseName(f.Name).ToLowerInvariant() == selfBase;

            List<FileInfo> ordered = new List<FileInfo>();
            ordered.AddRange(found.FindAll(f => sibling(f)));
            List<FileInfo> others = found.FindAll(f => !sibling(f));
            // The remaining files sort newest first by last write time. Ties fall back to ordinal
            // path order so the result does not depend on enumeration order, and files whose time
            // cannot be read sort last.
            others.Sort((x, y) =>
            {
                DateTime tx;
                try { tx = x.LastWriteTimeUtc; } catch { tx = DateTime.MinValue; }
                DateTime ty;
                try { ty = y.LastWriteTimeUtc; } catch { ty = DateTime.MinValue; }
                int cmp = ty.CompareTo(tx);
                return cmp == 0 ? string.CompareOrdinal(x.FullName, y.FullName) : cmp;
            });
            ordered.AddRange(others);
            // The cap applies after ordering, so siblings and the newest files are the ones kept.
            if (maxFiles > 0 && ordered.Count > maxFiles) ordered.RemoveRange(maxFiles, ordered.Count - maxFiles);

            HashSet<string> keys = new HashSet<string>();
            foreach (FileInfo fi in ordered)
            {
                if (hints.Count >= maxHints) break;
                // The content key is checked before the whole file is loaded, so a duplicate costs
                // one hashing pass and is skipped without a note. An unusable file is noted but
                // does not count toward maxHints.
                string key = StreamKey(fi);
                if (key == null)
                {
                    note("  (saved read not usable: " + fi.Name + ")");
                }
                else if (keys.Add(key))
                {
                    byte[] image;
                    try { image = HintImage(File.ReadAllBytes(fi.FullName)); }
                    catch (Exception) { image = null; }
                    if (image == null) note("  (saved read not usable: " + fi.Name + ")");
                    else hints.Add(new KeyValuePair<string, byte[]>(fi.Name, image));
                }
            }
            return hints;
        }

        /// <summary>
        /// Files ending in .dtf or .mpc, in any case, are the ones passed to IsTdPlaceholder with
        /// TdExtension set.
        /// </summary>
        private static bool IsTdName(string n)
        {
            n = (n ?? "").ToLowerInvariant();
            return n.EndsWith(".dtf") || n.EndsWith(".mpc");
        }

        /// <summary>
        /// Convenience overload that discards the two flags.
        /// </summary>
        public static List<string> CompareLines(byte[] a, string nameA, byte[] b, string nameB)
        {
            bool differs, anyCompared;
            return CompareLines(a, nameA, b, nameB, out differs, out anyCompared);
        }

        /// <summary>
        /// Widens both files with HintImage, then walks every block in Ems24WriteProtocol.Blocks in
        /// 2 KB sectors, counting differing sectors and blocks separately for code and data. If
        /// either file has an unaccepted size, only the rejection lines are returned, with differs
        /// true and anyCompared false.
        /// </summary>
        public static List<string> CompareLines(byte[] a, string nameA, byte[] b, string nameB, out bool differs, out bool anyCompared)
        {
            List<string> lines = new List<string>();
            differs = true;
            anyCompared = false;
            byte[] imageA = HintImage(a);
            byte[] imageB = HintImage(b);
            if (imageA == null || imageB == null)
            {
                if (imageA == null) lines.Add("  not an EMS2.4 file (size or .mpc tail): " + Path.GetFileName(nameA ?? ""));
                if (imageB == null) lines.Add("  not an EMS2.4 file (size or .mpc tail): " + Path.GetFileName(nameB ?? ""));
                return lines;
            }

            // Any size other than DataSize carries code and any size other than CodeSize carries
            // data, so full and padded files count as both. An area is compared only when both
            // files hold it.
            bool codeA = a.Length != DataSize;
            bool codeB = b.Length != DataSize;
            bool dataA = a.Length != CodeSize;
            bool dataB = b.Length != CodeSize;
            int codeSectors = 0, codeBlocks = 0, dataSectors = 0, dataBlocks = 0;
            bool onlyIdentity = true;

            foreach (Ems24WriteProtocol.Block block in Ems24WriteProtocol.Blocks)
            {
                // Blocks whose NN is below 32 are counted as code and the rest as data.
                bool isCode = block.NN < 32;
                if (isCode ? !(codeA && codeB) : !(dataA && dataB)) continue;

                bool blockDiffers = false;
                for (int s = 0; s < block.Size; s += Sector)
                {
                    int offset = block.FileOffset + s;
                    if (SameRange(imageA, imageB, offset, Sector)) continue;
                    blockDiffers = true;
                    if (isCode) codeSectors++; else dataSectors++;
                    // onlyIdentity becomes false as soon as one differing sector starts outside
                    // every identity range. It stays true when nothing differs.
                    if (!InIdentity(offset)) onlyIdentity = false;
                }
                if (blockDiffers)
                {
                    if (isCode) codeBlocks++; else dataBlocks++;
                }
            }

            bool placeholderA = false;
            bool placeholderB = false;
            // The placeholder check runs only when both files hold both areas, the data area is
            // identical and every differing code sector lies inside the identity ranges.
            if (codeA && codeB && codeSectors > 0 && onlyIdentity && dataA && dataB && dataSectors == 0)
            {
                string reason;
                placeholderA = Ems24Scope.IsTdPlaceholder(new Ems24Input { Code = Part(imageA, 0, CodeSize), TdExtension = IsTdName(nameA) }, out reason);
                placeholderB = Ems24Scope.IsTdPlaceholder(new Ems24Input { Code = Part(imageB, 0, CodeSize), TdExtension = IsTdName(nameB) }, out reason);
            }

            // A single line replaces the area report only when exactly one of the two files is
            // judged a placeholder. Two placeholders, or none, get the normal per-area counts.
            if (placeholderA != placeholderB)
            {
                lines.Add("  Only the 9 identity sectors differ: one file is a TransData file of the same ECU (placeholder) - program and EEPROM are identical.");
            }
            else
            {
                // Example: 3 differing code sectors in 2 blocks reads "3 sector(s) (6 KB) differ
                // in 2 of 32 blocks".
                if (codeA && codeB)
                    lines.Add(codeSectors == 0 ? "  program flash: identical"
                        : "  program flash: " + codeSectors + " sector(s) (" + codeSectors * 2 + " KB) differ in " + codeBlocks + " of 32 blocks");
                else
                    lines.Add("  program flash: not in both files");

                if (dataA && dataB)
                    lines.Add(dataSectors == 0 ? "  EEPROM: identical"
                        : "  EEPROM: " + dataSectors + " sector(s) (" + dataSectors * 2 + " KB) differ in " + dataBlocks + " of 4 blocks");
                else
                    lines.Add("  EEPROM: not in both files");
            }

            // This is reached only after HintImage has accepted the padded file, which requires
            // its tail to be 0xFF, so the tail is blank here.
            if (a.Length == MpcSize || b.Length == MpcSize) lines.Add("  .mpc tail (16 KB): blank");

            // differs is based only on the sector counts, so a placeholder pair still reports
            // differs true.
            anyCompared = (codeA && codeB) || (dataA && dataB);
            differs = codeSectors > 0 || dataSectors > 0;
            return lines;
        }

        /// <summary>
        /// Turns the controller addresses of sectors that failed verification into a verdict; a
        /// null or empty list means a full match. Each address is mapped to a file offset to test
        /// the identity ranges and the code/data split. It is also mapped to its containing block,
        /// so each block is counted only once.
        /// </summary>
        public static List<string> VerifyResultLines(IList<int> diffEcu, int totalSectors, bool tdFile, bool codeCompared)
        {
            List<string> lines = new List<string>();
            if (diffEcu == null || diffEcu.Count == 0)
            {
                lines.Add("=== VERIFY OK: the ECU equals the file (" + totalSectors + " sectors). ===");
                return lines;
            }

            bool onlyIdentity = true;
            bool onlyData = true;
            HashSet<int> blocks = new HashSet<int>();
            foreach (int ecuAddr in diffEcu)
            {
                int offset = Ems24WriteProtocol.FileOffset(ecuAddr);
                if (!InIdentity(offset)) onlyIdentity = false;
                // Offsets below CodeSize lie in the code area, so one such sector means the
                // difference is not confined to the data area.
                if (offset < CodeSize) onlyData = false;
                foreach (Ems24WriteProtocol.Block block in Ems24WriteProtocol.Blocks)
                {
                    if (ecuAddr >= block.EcuBase && ecuAddr < block.EcuBase + block.Size)
                    {
                        blocks.Add(block.NN);
                        break;
                    }
                }
            }

            // For a file flagged tdFile, differences confined to the identity ranges are reported
            // as a match.
            if (tdFile && onlyIdentity)
            {
                lines.Add("=== MATCH except the 9 identity sectors: the file is a TransData file (placeholder) - this ECU keeps its real identity there. ===");
                return lines;
            }

            lines.Add("=== DIFFERENT: " + diffEcu.Count + " sector(s) (" + diffEcu.Count * 2 + " KB) in " + blocks.Count + " of 36 blocks differ from the file. ===");
            // The data-only note is added only when code was compared; otherwise a data-only
            // difference gets just the count line.
            if (onlyData && codeCompared)
                lines.Add("    Only the EEPROM (data blocks 0x20-0x23) differs - normal after the ECU has run.");
            return lines;
        }

        /// <summary>
        /// Each IdentityRanges entry is read as a file offset and a length, with the end excluded.
        /// </summary>
        private static bool InIdentity(int fileOffset)
        {
            foreach (int[] range in Ems24Scope.IdentityRanges)
                if (fileOffset >= range[0] && fileOffset < range[0] + range[1]) return true;
            return false;
        }

        /// <summary>
        /// Copies len bytes from off and fills with 0xFF whatever lies past the end of source, so a
        /// block read near the end of a shorter image still has full length. Example: with a
        /// 1,000-byte source, off 900 and len 1,024, it copies 100 bytes and pads 924.
        /// </summary>
        private static byte[] Part(byte[] source, int off, int len)
        {
            byte[] part = new byte[len];
            int count = Math.Max(0, Math.Min(len, source.Length - off));
            for (int i = count; i < len; i++) part[i] = 0xFF;
            if (count > 0) Array.Copy(source, off, part, 0, count);
            return part;
        }

        private static byte[] Ff(int n)
        {
            byte[] buf = new byte[n];
            for (int i = 0; i < n; i++) buf[i] = 0xFF;
            return buf;
        }

        /// <summary>
        /// Null on either side counts as unequal, even when both are null.
        /// </summary>
        private static bool Same(byte[] x, byte[] y)
        {
            if (x == null || y == null || x.Length != y.Length) return false;
            for (int i = 0; i < x.Length; i++)
                if (x[i] != y[i]) return false;
            return true;
        }

        /// <summary>
        /// No bounds check: both arrays must hold at least off + len bytes, or the indexing throws.
        /// </summary>
        private static bool SameRange(byte[] x, byte[] y, int off, int len)
        {
            for (int i = off; i < off + len; i++)
                if (x[i] != y[i]) return false;
            return true;
        }

        /// <summary>
        /// Read-back used by WriteChecked. Because it is a settable static field, replacing it
        /// changes verification for every caller in the process.
        /// </summary>
        internal static Func<string, byte[]> ReadBack = File.ReadAllBytes;
    }
}
