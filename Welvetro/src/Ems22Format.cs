/*
 * Builds, writes and classifies the files of one EMS2.2 read. Mpc and E2p derive the .mpc and the
 * .e2p from the 0x200000 byte image and the 0x400 byte shadow block, and WriteSet writes all
 * three. WriteInfo writes the _info.txt from an Ems22Identity that IdentityFromImage or
 * IdentityFromBlocks takes out of the flash. Every file goes through WriteChecked, which writes a
 * working copy, compares it read back and only then renames it. Stopped reads go to .bin analysis
 * files: their names carry a mark for IsNotForWriting, and PartialLength keeps their length off
 * every set size.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Welvetro
{
    /// <summary>
    /// The EMS2.2 (MPC5554) file set: the 0x200000 byte flash image (.dtf), the
    /// image with the 0x400 byte shadow block register set behind it (.mpc), the
    /// EEPROM block read from 0x20000 (.e2p) and the _info.txt. Reads that did not
    /// end go to analysis files (.bin) that are never taken for a complete set.
    /// </summary>
    internal static class Ems22Format
    {
        /// <summary>
        /// Mpc and E2p copy from fixed offsets only after RequireDtf has held the image to exactly
        /// this length.
        /// </summary>
        public const int DtfSize   = 0x200000;
        /// <summary>
        /// 0x201000 is DtfSize plus MpcTailSize: 0x200000 image bytes, 0x400 shadow bytes, then
        /// 0xC00 bytes of 0xFF.
        /// </summary>
        public const int MpcSize   = 0x201000; // the image, the shadow block register set, then 0xFF up to the end
        /// <summary>
        /// E2p copies bytes 0x20000 to 0x3FFFF of the image, so the block lies wholly inside
        /// DtfSize.
        /// </summary>
        public const int E2pStart  = 0x020000; // the EEPROM block, written out in its own file
        public const int E2pSize   = 0x020000;
        public const int ShadowSize = 0x400;   // the shadow BLOCK REGISTER SET
        public const int MpcTailSize = 0x1000;

        public const string DtfExt  = ".dtf";
        public const string MpcExt  = ".mpc";
        public const string E2pExt  = ".e2p";
        public const string InfoSuffix = "_info.txt";

        // The identity fields in the flash image.
        public const int HardwareOffset  = 0x016;
        /// <summary>
        /// These two fields lie 0x10 and 0xC bytes into the identity blocks at 0x040000 and
        /// 0x1E0000, which lets IdentityFromBlocks find them with the low ten bits of these
        /// offsets.
        /// </summary>
        public const int SoftwareOffset  = 0x40010;
        public const int UpdateSoftwareOffset = 0x1E000C;
        public const int PartNumberLength = 11;
        /// <summary>
        /// Both ends are inclusive, so VinLength is 0x7B3 - 0x790 + 1 = 36 bytes.
        /// </summary>
        public const int VinStart = 0x011790;
        public const int VinEnd = 0x0117B3;

        /// <summary>
        /// Every _info.txt line is a key, this separator, then the value, so the Micro line reads
        /// "Micro: \tMPC5554".
        /// </summary>
        public const string InfoSeparator = ": \t";
        public const string InfoConnectionMode = "Bench (CAN, VOCOM)";
        public const string InfoMicro = "MPC5554";
        public const string InfoEeprom = "Present";
        public const string InfoMode = "BENCH MODE";
        public const string InfoPlugin = "HPT TRW EMS2.2 (MPC5554)";
        public const string InfoVehicleEmpty = "     ";
        public const string InfoHardwareType = "VOCOM";

        /// <summary>
        /// WorkExt names the working copy that WriteChecked writes before the rename, and
        /// IsNotForWriting refuses any name ending in it.
        /// </summary>
        public const string WorkExt = ".part";
        /// <summary>
        /// Both marks go into analysis file names, and IsNotForWriting matches them without regard
        /// to case.
        /// </summary>
        public const string PartialMark = "_PARTIAL_upto_";
        public const string UnverifiedMark = "_UNVERIFIED";
        public const string AnalysisExt = ".bin"; // an analysis file is never .dtf / .mpc / .e2p

        /// <summary>
        /// The size of one identity block and of the shadow block register set; IdentityFromBlocks
        /// uses BlockSize - 1 = 0x3FF as the mask for the offset within a block.
        /// </summary>
        private const int BlockSize = 0x400;

        /// <summary>A complete set: the image plus the shadow block register set at 0x200000.</summary>
        public static byte[] Mpc(byte[] dtf, byte[] shadow)
        {
            // Both checks run before the buffer is made, so a wrong image or shadow length throws
            // and nothing is built.
            RequireDtf(dtf);
            RequireShadow(shadow);
            var s = new byte[MpcSize];
            Buffer.BlockCopy(dtf, 0, s, 0, DtfSize);
            Buffer.BlockCopy(shadow, 0, s, DtfSize, BlockSize);
            // Fills 0x200400 up to 0x201000, the 0xC00 bytes that MpcTailIsBlank checks later.
            for (int i = DtfSize + BlockSize; i < MpcSize; i++) s[i] = 0xFF;
            return s;
        }

        /// <summary>The EEPROM block: the 0x20000 bytes of the image from 0x20000, for
        /// its own file next to the .dtf.</summary>
        public static byte[] E2p(byte[] dtf)
        {
            RequireDtf(dtf);
            var e = new byte[E2pSize];
            // Copies bytes 0x20000 to 0x3FFFF of the image; the .dtf still holds them as well.
            Buffer.BlockCopy(dtf, E2pStart, e, 0, E2pSize);
            return e;
        }

        /// <summary>The shadow block register set of an .mpc, or null for any other input.</summary>
        public static byte[] ShadowFromMpc(byte[] mpc)
        {
            // Only an array of exactly 0x201000 bytes counts as an .mpc; a .dtf or a cut file
            // gives null, and the tail is not looked at here.
            if (mpc == null || mpc.Length != MpcSize) return null;
            var s = new byte[BlockSize];
            Buffer.BlockCopy(mpc, DtfSize, s, 0, BlockSize);
            return s;
        }

        /// <summary>Is everything behind the shadow block register set all 0xFF?</summary>
        public static bool MpcTailIsBlank(byte[] mpc)
        {
            if (mpc == null || mpc.Length != MpcSize) return false;
            // Scans from 0x200400, right behind the shadow block, to the end; a null or wrongly
            // sized array gives false, not blank.
            for (int i = DtfSize + BlockSize; i < MpcSize; i++) if (mpc[i] != 0xFF) return false;
            return true;
        }

        /// <summary>The set beneath a base path: .dtf, .mpc, .e2p and the _info.txt.</summary>
        public static string[] SetPaths(string basePath)
        {
            // The order is fixed: WriteSet takes index 0, 1 and 2 as the .dtf, .mpc and .e2p, and
            // the info path at index 3 is written by WriteInfo, not by WriteSet.
            return new[] { basePath + DtfExt, basePath + MpcExt, basePath + E2pExt, basePath + InfoSuffix };
        }

        public static string InfoPath(string basePath)
        {
            return basePath + InfoSuffix;
        }

        /// <summary>Writes the .dtf, the .mpc and the .e2p beneath a base path.
        /// Returns the files written.</summary>
        public static List<string> WriteSet(byte[] dtf, byte[] shadow, string basePath)
        {
            if (string.IsNullOrEmpty(basePath)) throw new ArgumentException("EMS2.2 files: no output name.", "basePath");
            // Both derived arrays are built first, so a wrongly sized image or shadow throws
            // before any file is touched.
            var image = Mpc(dtf, shadow);
            var e2p = E2p(dtf);
            var p = SetPaths(basePath);
            var saved = new List<string>();
            // Each path is added only after WriteChecked has returned, so the list names just the
            // files whose read-back matched.
            WriteChecked(p[0], dtf);   saved.Add(p[0]); // .dtf = the flash image
            WriteChecked(p[1], image); saved.Add(p[1]); // .mpc = the image with the shadow block register set behind it
            WriteChecked(p[2], e2p);   saved.Add(p[2]); // .e2p = the EEPROM on its own
            return saved;
        }

        /// <summary>The identity blocks in read order.</summary>
        public static int[] IdentityBlocks()
        {
            // Returns a copy, so a caller cannot change the shared read order.
            return (int[])IdentityBlockList.Clone();
        }
        private static readonly int[] IdentityBlockList = { 0x000000, 0x040000, 0x1E0000, 0x011400 };

        /// <summary>The identity from the read image: hardware, software and update
        /// software number plus the VIN. Fields that do not hold one are null.</summary>
        public static Ems22Identity IdentityFromImage(byte[] dtf)
        {
            return new Ems22Identity
            {
                Hardware = PartNumber(dtf, HardwareOffset),
                Software = PartNumber(dtf, SoftwareOffset),
                UpdateSoftware = PartNumber(dtf, UpdateSoftwareOffset),
                Vin = VinField(dtf, VinStart),
            };
        }

        /// <summary>The same identity from the four identity blocks, before the rest of
        /// the flash is in hand.</summary>
        public static Ems22Identity IdentityFromBlocks(byte[] block000000, byte[] block040000, byte[] block1E0000, byte[] block011400)
        {
            // These are the image offsets taken within each block: 0x40010 & 0x3FF = 0x010 and
            // 0x1E000C & 0x3FF = 0x00C, while the hardware field at 0x016 already lies in the
            // block at 0.
            return new Ems22Identity
            {
                Hardware = PartNumber(block000000, HardwareOffset),
                Software = PartNumber(block040000, SoftwareOffset & (BlockSize - 1)),
                UpdateSoftware = PartNumber(block1E0000, UpdateSoftwareOffset & (BlockSize - 1)),
                Vin = VinField(block011400, 0x390), // 0x011790 in flash
            };
        }

        /// <summary>A part number: eleven characters, digits except for a 'P' at index 8.</summary>
        public static bool IsPartNumber(string s)
        {
            // Example: "12345678P12" passes, "123456789P1" fails at index 8, which holds '9', and
            // a null or ten character string fails on its length.
            if (s == null || s.Length != PartNumberLength) return false;
            for (int i = 0; i < PartNumberLength; i++)
            {
                char c = s[i];
                if (i == 8) { if (c != 'P') return false; }
                else if (c < '0' || c > '9') return false;
            }
            return true;
        }

        private static string PartNumber(byte[] b, int off)
        {
            // A field that runs past the array gives null rather than an exception, so
            // IdentityFromBlocks can be handed short or missing blocks.
            if (b == null || off < 0 || off + PartNumberLength > b.Length) return null;
            var chars = new char[PartNumberLength];
            // Each byte becomes the char of the same code, so only ASCII digits and 'P' can pass
            // the check that follows.
            for (int i = 0; i < PartNumberLength; i++) chars[i] = (char)b[off + i];
            var s = new string(chars);
            return IsPartNumber(s) ? s : null;
        }

        /// <summary>The VIN: the 36 character field, printable ASCII only, without the
        /// blanks at its ends. An all blank field is not a VIN.</summary>
        private static string VinField(byte[] b, int start)
        {
            // Reads VinLength, 36 bytes, from start; a field running past the end of the array
            // gives null.
            if (b == null || start < 0 || start + VinLength > b.Length) return null;
            int from = -1, to = -1;
            for (int i = 0; i < VinLength; i++)
            {
                byte x = b[start + i];
                // Any byte outside 0x20 to 0x7E, such as 0x00 or 0xFF, rejects the whole field
                // instead of cutting it off.
                if (x < 0x20 || x > 0x7E) return null;
                // from and to end at the first and last non-blank byte; a field of 36 blanks
                // leaves from at -1. Example: blanks at 0 to 2 and text at 3 to 19 give from 3, to
                // 19 and a 17 character result.
                if (x != 0x20) { if (from < 0) from = i; to = i; }
            }
            if (from < 0) return null;
            var chars = new char[to - from + 1];
            for (int i = 0; i < chars.Length; i++) chars[i] = (char)b[start + from + i];
            return new string(chars);
        }

        public const int VinLength = VinEnd - VinStart + 1;

        /// <summary>The base of the predicted names: the software number, with every
        /// character a file name may not hold replaced and the blanks and dots at the
        /// ends taken out; "EMS22" when nothing is left.</summary>
        public static string SuggestName(Ems22Identity id)
        {
            // With no identity or no software number the name starts empty and falls through to
            // "EMS22".
            string s = (id != null && id.Software != null) ? id.Software : "";
            // Each character that Windows does not allow in a file name becomes '_'.
            foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
            // Blanks and dots are cut only at the ends, the places where Windows drops them from
            // file names itself.
            s = s.Trim(' ', '.');
            return s.Length > 0 ? s : "EMS22";
        }

        public static string SuggestName(Ems22Identity id, DateTime when)
        {
            // Appends an underscore and the time as yyyyMMdd-HHmmss in the invariant culture, so
            // the name sorts by time and holds no ':' or '/'.
            return SuggestName(id) + "_" + when.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        }

        /// <summary>The keys of the _info.txt of an EMS2.2 directory, in the order they stand in it.</summary>
        public static string[] InfoKeys()
        {
            // Returns a copy, so callers cannot reorder the keys that InfoBytes pairs with its
            // values.
            return (string[])InfoKeyList.Clone();
        }
        private static readonly string[] InfoKeyList = {
            "Date", "Time", "Version", "Client code", "Serial number",
            "Connection Mode", "Micro", "Eeprom", "Mode", "Work configuration", "Plugin identified",
            "Plugin", "Writing protection zone", "Plugin type", "Customer name", "Vehicle",
            "Vehicle licence plate", "Hardware Nr.", "Software Nr." , "Update Software Nr.", "VIN", "Spare part number",
            "System type", "Engine type", "Original", "Notes", "Hardware type" };

        /// <summary>The _info.txt in the order of InfoKeys, UTF-8 with a signature. An
        /// empty value is not omitted.</summary>
        public static byte[] InfoBytes(Ems22Identity id, string plate, string vin, string engine, string customer, string notes, DateTime end, string appVersion)
        {
            var c = CultureInfo.InvariantCulture;
            // A null identity becomes an empty one, so every part number and the ECU VIN come out
            // empty and Plugin identified is NO.
            if (id == null) id = new Ems22Identity();
            var ok = id.ChipOk;
            // A number that is not a valid part number is written as an empty value, never as its
            // raw text.
            string hardware = IsPartNumber(id.Hardware) ? id.Hardware : "";
            string software = IsPartNumber(id.Software) ? id.Software : "";
            string update = IsPartNumber(id.UpdateSoftware) ? id.UpdateSoftware : "";
            // The VIN typed by the user wins; the ECU's own VIN is used only when this one is
            // empty after Clean.
            string customerVin = Clean(vin);
            string version = Clean(appVersion);
            // The values must stand in exactly the order of InfoKeyList, so a new key needs its
            // value at the same index.
            var v = new[] {
                end.ToString("dd/MM/yyyy", c),                     // Date
                end.ToString("HH:mm:ss", c),                       // Time
                version.Length > 0 ? "HPT " + version : "HPT",     // Version
                "",                                               // Client code
                "",                                               // Serial number
                InfoConnectionMode,   // Connection Mode
                ok ? InfoMicro : "",                                          // Micro
                InfoEeprom,           // Eeprom
                InfoMode,             // Mode
                "",                                               // Work configuration
                ok && hardware.Length > 0 && software.Length > 0 ? "YES" : "NO",            // Plugin identified
                InfoPlugin,           // Plugin
                "",                                               // Writing protection zone
                "",                                               // Plugin type
                Clean(customer),      // Customer name
                InfoVehicleEmpty,                                  // Vehicle
                Clean(plate),         // Vehicle licence plate
                hardware,                                            // Hardware Nr.
                software,                                            // Software Nr.
                update,                                              // Update Software Nr.
                customerVin.Length > 0 ? customerVin : EcuVin(id.Vin),       // VIN
                "",                                               // Spare part number
                "",                                               // System type
                Clean(engine),        // Engine type
                "",                                               // Original
                Clean(notes),         // Notes
                InfoHardwareType,     // Hardware type
            };
            // Guards that pairing: a length mismatch throws rather than writing keys next to the
            // wrong values.
            if (v.Length != InfoKeyList.Length) throw new InvalidOperationException("EMS2.2 _info.txt: key / value count differs.");
            var t = new StringBuilder(1024);
            // Every line ends in CR LF, the last one too.
            for (int i = 0; i < v.Length; i++) t.Append(InfoKeyList[i]).Append(InfoSeparator).Append(v[i]).Append("\r\n");
            // The encoder is made without a signature and the three signature bytes are put in
            // front by hand, so the file always starts with EF BB BF.
            var data = new UTF8Encoding(false).GetBytes(t.ToString());
            var f = new byte[3 + data.Length];
            f[0] = 0xEF; f[1] = 0xBB; f[2] = 0xBF; // UTF-8 signature
            Buffer.BlockCopy(data, 0, f, 3, data.Length);
            return f;
        }

        public static void WriteInfo(string path, Ems22Identity id, string plate, string vin, string engine, string customer, string notes, DateTime end, string appVersion)
        {
            if (string.IsNullOrEmpty(path)) throw new ArgumentException("EMS2.2 _info.txt: no file name.", "path");
            // Goes through WriteChecked like the binary files, so a half-written _info.txt never
            // takes the final name.
            WriteChecked(path, InfoBytes(id, plate, vin, engine, customer, notes, end, appVersion));
        }

        private static string Clean(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length);
            // Control characters such as CR, LF and tab, and the Unicode line and paragraph
            // separators, become blanks, so a user value cannot break its line or start a line of
            // its own.
            foreach (char ch in s) sb.Append(char.IsControl(ch) || ch == 0x2028 || ch == 0x2029 ? ' ' : ch);
            return sb.ToString().Trim();
        }

        /// <summary>The ECU's own VIN without the blanks at its ends; empty unless it
        /// holds printable ASCII only.</summary>
        private static string EcuVin(string s)
        {
            if (s == null) return "";
            // Any character outside 0x20 to 0x7E makes the whole VIN empty, the same printable
            // range that VinField accepts.
            foreach (char ch in s) if (ch < 0x20 || ch > 0x7E) return "";
            var t = s.Trim(' ');
            return t.Length > 0 ? t : "";
        }

        /// <summary>Writes to a working copy, reads it back and only when the bytes are
        /// identical moves it over to the final name.</summary>
        public static void WriteChecked(string path, byte[] data)
        {
            if (data == null) throw new ArgumentNullException("data");
            if (string.IsNullOrEmpty(path)) throw new ArgumentException("EMS2.2 files: no file name.", "path");
            // Missing folders are made first; the working copy sits in the same folder as the
            // target, so the final move is a rename on one volume.
            EnsureFolder(path);
            string w = path + WorkExt;
            try
            {
                // WriteThrough and Flush(true) ask Windows to put the bytes on the disk, not only
                // in its cache, before the read-back; FileShare.None keeps other processes out
                // while writing.
                using (var fs = new FileStream(w, FileMode.Create, FileAccess.Write, FileShare.None, 65536, FileOptions.WriteThrough))
                {
                    fs.Write(data, 0, data.Length);
                    fs.Flush(true);
                }
                // The whole working copy is read back and compared byte for byte with the data in
                // memory.
                var back = ReadBack(w);
                if (!Same(back, data))
                    throw new IOException("the file read back through Windows is NOT identical to the data written (disk full or faulty?): " + path);
            }
            catch (Exception)
            {
                // On any failure the working copy is removed, a failure of that removal is
                // ignored, and the original exception goes on to the caller; the final name is
                // never touched.
                try { File.Delete(w); } catch (Exception) { }
                throw;
            }
            // Windows scans and indexes new files and keeps them open for a moment:
            // the rename then says "being used by another process". Hold and retry.
            for (int tries = 1; ; tries++)
            {
                try
                {
                    // File.Move in .NET Framework fails when the target exists, so an older file
                    // of that name is deleted first and the new one replaces it.
                    if (File.Exists(path)) File.Delete(path);
                    File.Move(w, path);
                    return;
                }
                catch (IOException) { if (tries >= 30) throw; }
                catch (UnauthorizedAccessException) { if (tries >= 30) throw; }
                // Up to 30 tries 100 ms apart, about three seconds; the 30th IOException or
                // UnauthorizedAccessException goes to the caller, and any other exception goes at
                // once.
                System.Threading.Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Internal and not read-only, so code in this assembly can put another reader behind the
        /// read-back check.
        /// </summary>
        internal static Func<string, byte[]> ReadBack = File.ReadAllBytes;

        /// <summary>Is the file an analysis file or a working copy, one that must never
        /// go back on the chip?</summary>
        public static bool IsNotForWriting(string path)
        {
            // A null path counts as an empty name, which carries no mark and gives false.
            string name = path ?? "";
            // Path.GetFileName throws on characters not allowed in a path; then the whole string
            // is searched, which can only find more marks, not fewer.
            try { name = Path.GetFileName(name) ?? ""; }
            catch (ArgumentException) { }
            // Only the name is checked, so a folder named with a mark does not mark the files
            // inside it.
            return name.IndexOf(PartialMark, StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf(UnverifiedMark, StringComparison.OrdinalIgnoreCase) >= 0
                || name.EndsWith(WorkExt, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The analysis file of a partial read: the base path with
        /// _PARTIAL_upto_XXXXXX (the bytes read, in hex) and .bin.</summary>
        public static string PartialPath(string basePath, int upto)
        {
            // Example: 0x123400 bytes read gives the base path plus "_PARTIAL_upto_123400.bin"; X6
            // pads to six hex digits, which covers any count up to DtfSize.
            return basePath + PartialMark + upto.ToString("X6", CultureInfo.InvariantCulture) + AnalysisExt;
        }

        /// <summary>The analysis file of an unverified read: the base path with
        /// _UNVERIFIED and .bin.</summary>
        public static string UnverifiedPath(string basePath)
        {
            return basePath + UnverifiedMark + AnalysisExt;
        }

        /// <summary>The length of an analysis file of `bytes` bytes: one byte shorter
        /// when it would have the size of a .dtf, .mpc or .e2p.</summary>
        public static int PartialLength(int bytes)
        {
            // Example: a stop at 0x200000 bytes gives a 0x1FFFFF byte file and one at 0x20000
            // gives 0x1FFFF, so no analysis file can pass the size check of a .dtf, .mpc or .e2p.
            return bytes == DtfSize || bytes == MpcSize || bytes == E2pSize ? bytes - 1 : bytes;
        }

        /// <summary>Saves the first `upto` bytes of a partial read as an analysis file.
        /// Returns the path written, or null when there is nothing to write.</summary>
        public static string WritePartial(string basePath, byte[] pass1, int upto)
        {
            if (string.IsNullOrEmpty(basePath)) throw new ArgumentException("EMS2.2 files: no output name.", "basePath");
            if (pass1 == null) throw new ArgumentNullException("pass1");
            // upto may equal the array length; 0 passes here and gives null below.
            if (upto < 0 || upto > pass1.Length) throw new ArgumentOutOfRangeException("upto");
            // The file name keeps the real upto, while the file itself may be one byte shorter.
            int n = PartialLength(upto);
            // Only upto 0 gives n of 0: nothing is written and null is returned.
            if (n <= 0) return null;
            var d = new byte[n];
            Buffer.BlockCopy(pass1, 0, d, 0, n);
            string path = PartialPath(basePath, upto);
            WriteChecked(path, d);
            return path;
        }

        /// <summary>Saves an unverified read as an _UNVERIFIED analysis file: the image
        /// bytes, then the shadow bytes, cut to PartialLength. Returns the path, or null
        /// when there is nothing to keep.</summary>
        public static string WriteUnverified(string basePath, byte[] dtf, byte[] shadow)
        {
            if (string.IsNullOrEmpty(basePath)) throw new ArgumentException("EMS2.2 files: no output name.", "basePath");
            // Either part may be null and then counts as zero bytes.
            int a = dtf != null ? dtf.Length : 0;
            int s = shadow != null ? shadow.Length : 0;
            // Example: a full image plus a 0x400 byte shadow is 0x200400 bytes and is kept whole,
            // while the image alone, 0x200000 bytes, is cut to 0x1FFFFF.
            int n = PartialLength(a + s);
            if (n <= 0) return null;
            var d = new byte[n];
            // The image bytes come first and fill up to n, and the shadow gets what is left, so a
            // byte that is cut is always taken from the end.
            int f = Math.Min(a, n);
            if (f > 0) Buffer.BlockCopy(dtf, 0, d, 0, f);
            int g = Math.Min(s, n - f);
            if (g > 0) Buffer.BlockCopy(shadow, 0, d, f, g);
            string path = UnverifiedPath(basePath);
            WriteChecked(path, d);
            return path;
        }

        private static void RequireDtf(byte[] dtf)
        {
            if (dtf == null) throw new ArgumentNullException("dtf");
            if (dtf.Length != DtfSize) throw new ArgumentException("EMS2.2 files: the flash image must be 0x" + DtfSize.ToString("X") + " bytes, not 0x" + dtf.Length.ToString("X") + ".", "dtf");
        }

        private static void RequireShadow(byte[] shadow)
        {
            if (shadow == null) throw new ArgumentNullException("shadow");
            if (shadow.Length != BlockSize) throw new ArgumentException("EMS2.2 files: the shadow block must be 0x" + BlockSize.ToString("X") + " bytes, not 0x" + shadow.Length.ToString("X") + ".", "shadow");
        }

        private static void EnsureFolder(string filePath)
        {
            // GetFullPath resolves a bare file name against the current directory so that
            // GetDirectoryName has a folder to return; for a root path it returns null and nothing
            // is made.
            string folder = Path.GetDirectoryName(Path.GetFullPath(filePath));
            if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder)) Directory.CreateDirectory(folder);
        }

        private static bool Same(byte[] x, byte[] y)
        {
            // A null on either side never counts as the same; only equal lengths and equal bytes
            // do.
            if (x == null || y == null || x.Length != y.Length) return false;
            for (int i = 0; i < x.Length; i++) if (x[i] != y[i]) return false;
            return true;
        }
    }
}
