/*
 * Turns a chosen EMS2.4 file into a checked write plan. Normalize sorts the raw bytes by their
 * length into a program part and an EEPROM part for the chosen area. Prepare then builds a full
 * 0x840000-byte image and fills in from a full read of the same ECU whatever the file does not
 * bring, plus the 18 KB identity areas when the file holds only a TransData placeholder. It
 * compares that image with the read sector by sector to pick the blocks to erase, checks the boot
 * block and its two CRC-32 values whenever the boot block would change, and writes the log lines.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Welvetro
{
    /// <summary>
    /// A file opened for an EMS2.4 write. Code = the part for the program flash,
    /// Data = the part for the EEPROM. Either may be null - then that part of the
    /// ECU is kept from its own backup.
    /// </summary>
    sealed class Ems24Input
    {
        /// <summary>The part for the program flash (8,388,608 bytes), or null.</summary>
        public byte[] Code;
        /// <summary>The part for the EEPROM (262,144 bytes), or null.</summary>
        public byte[] Data;
        /// <summary>What the file is, for the log.</summary>
        public string Kind;
        /// <summary>The file name ends in .dtf or .mpc.</summary>
        public bool TdExtension;
        /// <summary>The title the window was opened with (MICRO / EEPROM / ECU).</summary>
        public string WriteTitle;
    }

    /// <summary>
    /// The result of comparing a file with an ECU. Image = the 8,650,752-byte image
    /// to write (9 sectors from the ECU take the place of a TransData placeholder).
    /// </summary>
    sealed class Ems24Plan
    {
        /// <summary>
        /// The area chosen for the write; it decides which parts came from the file and which from
        /// the backup.
        /// </summary>
        public Ems24Area Area;
        /// <summary>
        /// The full 0x840000-byte image that would be written; its sectors are compared with the
        /// backup to pick the blocks.
        /// </summary>
        public byte[] Image;
        /// <summary>
        /// Set when the program part was a TransData placeholder and the identity ranges were
        /// copied from the backup.
        /// </summary>
        public bool TdPlaceholder;
        public string TdReason;
        /// <summary>
        /// Either zero or IdentityBytes (18,432), because a placeholder always replaces both
        /// identity ranges whole.
        /// </summary>
        public int IdentityBytesReplaced;
        /// <summary>
        /// True when any byte of 0x00000-0x3FFFF differs from the backup; only then is the boot
        /// block checked.
        /// </summary>
        public bool BootBlockChanges;
        /// <summary>
        /// True when either identity range differs from the backup.
        /// </summary>
        public bool IdentityChanges;
        /// <summary>
        /// Read from the backup and from the new image, so that the log can show a unit change.
        /// </summary>
        public string SerialBefore;
        public string SerialAfter;
        public string HardwareBefore;
        public string HardwareAfter;
        /// <summary>Block numbers to erase and write, in write order (the boot block 0x00 last).</summary>
        public List<int> Blocks = new List<int>();
        /// <summary>
        /// The count of 2 KB sectors that differ from the backup, counted over every block, the
        /// boot block included.
        /// </summary>
        public int Sectors;
        /// <summary>Problems found before the first erase - the write refuses.</summary>
        public List<Ems24BootProblem> Problems = new List<Ems24BootProblem>();
        /// <summary>The plan, line by line, for the log.</summary>
        public List<string> Lines = new List<string>();
        /// <summary>
        /// A plan may be written only with no problems; every problem found keeps the whole write
        /// from starting.
        /// </summary>
        public bool Ok { get { return Problems.Count == 0; } }
    }

    /// <summary>
    /// The EMS2.4 image layout and the checks made before a write: the 8 MB program
    /// flash, the 256 KB EEPROM, the boot block with its boot code at 0x01000-0x03FFF
    /// and its container CRC-32 pair, and the production record at 0x40000.
    /// </summary>
    static class Ems24Scope
    {
        /// <summary>
        /// CodeSize + DataSize = 0x800000 + 0x40000 = 0x840000; the full image, and the required
        /// size of the backup.
        /// </summary>
        public const int AllSize = 8650752;
        /// <summary>The same image in a 16 KB-aligned layout: 0x840000 image + a 16 KB
        /// blank tail (as delivered in .mpc files).</summary>
        public const int MpcSize = AllSize + 0x4000;
        /// <summary>The program flash part (_IntFl): 8,388,608 bytes = 0x800000.</summary>
        public const int CodeSize = 0x800000;
        /// <summary>The data flash / EEPROM part (_EEprom, .e2p): 262,144 bytes = 0x40000.</summary>
        public const int DataSize = 0x40000;
        /// <summary>
        /// 2 KB: the unit in which the image is compared with the ECU and counted. 0x840000 / 0x800
        /// gives the 4224 sectors quoted in the log.
        /// </summary>
        public const int Sector = 0x800;
        /// <summary>
        /// The first 256 KB of the program flash, compared with the backup as one piece to decide
        /// whether it changes.
        /// </summary>
        public const int BootBlockSize = 0x40000;
        /// <summary>
        /// The inclusive range that the big-endian start address at offset 4 must fall in.
        /// </summary>
        public const uint EntryMin = 0x00800000;
        public const uint EntryMax = 0x00803FFF;
        /// <summary>
        /// The ASCII text of Banner must appear byte for byte at this offset, at the start of the
        /// boot code.
        /// </summary>
        public const int BannerAt = 0x1000;
        public const string Banner = "TRW BOOT-";
        public const int BootCodeStart = 0x1000;
        public const int BootCodeEnd = 0x4000;
        /// <summary>
        /// The production record (0x40000-0x407FF) sits just past the boot block, inside the
        /// program part.
        /// </summary>
        public const int RecordAt = 0x40000;
        public const int RecordSize = 0x800;
        /// <summary>
        /// Bytes 8 through 29 of the image (22 bytes) must all be ASCII letters or digits.
        /// </summary>
        public const int SerialAt = 8;
        public const int SerialEnd = 30;
        /// <summary>
        /// 0x4000 + 0x800 = 18,432 bytes, which is the sum of the two IdentityRanges lengths, or 9
        /// sectors of 0x800.
        /// </summary>
        public const int IdentityBytes = 18432;
        /// <summary>
        /// The smallest image for which ContainerLines can read both stored CRCs.
        /// </summary>
        public const int ContainerHeader = 0x1000;
        /// <summary>
        /// The first CRC-32 covers 0x180-0x3FB (636 bytes) and is stored big-endian at 0x3FC. The
        /// second covers 0x000-0xFFB and is stored at 0xFFC, so its range also includes the first
        /// stored CRC.
        /// </summary>
        public const int CalibStart = 0x180;
        public const int CalibCrcAt = 0x3FC;
        public const int HeaderCrcAt = 0xFFC;

        /// <summary>
        /// Each entry is {start, length}, not {start, end}: 0x0000 for 0x4000 bytes, and 0x40000
        /// for 0x800 bytes.
        /// </summary>
        public static readonly int[][] IdentityRanges =
        {
            new[] { 0x0000, BootCodeEnd },
            new[] { RecordAt, RecordSize }
        };

        /// <summary>The marker of the TransData identity placeholder.</summary>
        public static readonly byte[] TdMarker = { 0x72, 0x0C, 0x19, 0xEB, 0xF9, 0x6F, 0x17, 0x92,
            0xEA, 0xA7, 0x10, 0x27, 0x05, 0x59, 0xF2, 0x35 };

        /// <summary>
        /// The four bytes a valid boot block must begin with, compared at offset 0.
        /// </summary>
        static readonly byte[] BootWordBytes = { 0x01, 0x5A, 0x00, 0x00 };

        // --- which parts a file has ---

        /// <summary>Sorts a file out by its size: the full image (program 8 MB +
        /// EEPROM 256 KB = 0x840000, with a .mpc layout 16 KB blank tail at 0x844000),
        /// or one part alone (8,388,608 bytes = 0x800000 is the program, _IntFl;
        /// 262,144 bytes = 0x40000 is the EEPROM, _EEprom / .e2p). Null = refused:
        /// import nothing.</summary>
        public static Ems24Input Normalize(byte[] file, string fileName, Ems24Area area,
            out Ems24FileProblem problem)
        {
            // A refused file comes back as null with a problem set; an accepted file always leaves
            // problem as None.
            problem = Ems24FileProblem.None;
            if (file == null) { problem = Ems24FileProblem.WrongSize; return null; }
            // A null name counts as empty, and lower-casing lets ".DTF" and ".MPC" match as well.
            string name = (fileName ?? "").ToLowerInvariant();
            var input = new Ems24Input { TdExtension = name.EndsWith(".dtf") || name.EndsWith(".mpc") };
            switch (file.Length)
            {
                // AllSize: the full image as it is; the parts are cut out after the switch.
                case AllSize:
                    input.Kind = "full image (program 8 MB + EEPROM 256 KB)";
                    break;
                // MpcSize: accepted only if every byte of the 16 KB past AllSize is 0xFF, so the
                // tail never carries data that would be dropped.
                case MpcSize:
                    for (int i = AllSize; i < MpcSize; i++)
                        if (file[i] != 0xFF)
                        { problem = Ems24FileProblem.MpcTailNotBlank; return null; }
                    input.Kind = "full image in .mpc layout (program 8 MB + EEPROM 256 KB + a blank 16 KB tail)";
                    break;
                // CodeSize alone fits only a MICRO write. It returns early with Data left null, so
                // that Prepare takes the EEPROM from the backup.
                case CodeSize:
                    if (area != Ems24Area.Micro)
                    { problem = Ems24FileProblem.CodeOnlyNeedsMicro; return null; }
                    input.Kind = "program only (_IntFl, 8 MB)";
                    input.Code = Slice(file, 0, CodeSize);
                    return input;
                // DataSize alone fits only an EEPROM write. Code stays null, and Prepare takes the
                // program from the backup.
                case DataSize:
                    if (area != Ems24Area.Eeprom)
                    { problem = Ems24FileProblem.DataOnlyNeedsEeprom; return null; }
                    input.Kind = "EEPROM only (_EEprom / .e2p, 256 KB)";
                    input.Data = Slice(file, 0, DataSize);
                    return input;
                default:
                    problem = Ems24FileProblem.WrongSize;
                    return null;
            }
            // For a full image only the parts the area writes are kept. EEPROM leaves Code null,
            // MICRO leaves Data null, and any other area keeps both.
            if (area != Ems24Area.Eeprom) input.Code = Slice(file, 0, CodeSize);
            if (area != Ems24Area.Micro) input.Data = Slice(file, CodeSize, DataSize);
            return input;
        }

        /// <summary>
        /// length is used only in the WrongSize text, with invariant thousands separators (1000000
        /// becomes "1,000,000"); None and unknown values give an empty string.
        /// </summary>
        public static string ProblemText(Ems24FileProblem p, long length)
        {
            switch (p)
            {
                case Ems24FileProblem.MpcTailNotBlank:
                    return "This .mpc file has data after the EMS2.4 image (its last 16 KB is not blank). " +
                        "It is not a known EMS2.4 file. Nothing was sent to the ECU.";
                case Ems24FileProblem.CodeOnlyNeedsMicro:
                    return "This file holds the program only (8,388,608 bytes = 0x800000, _IntFl). " +
                        "Choose MICRO to write it. Nothing was sent to the ECU.";
                case Ems24FileProblem.DataOnlyNeedsEeprom:
                    return "This file holds the EEPROM only (262,144 bytes = 0x40000, _EEprom / .e2p). " +
                        "Choose EEPROM to write it. Nothing was sent to the ECU.";
                case Ems24FileProblem.WrongSize:
                    return "This file has " + length.ToString("N0", CultureInfo.InvariantCulture) +
                        " bytes. An EMS2.4 file has 8,650,752 bytes (0x840000: _All / .dtf), " +
                        "8,667,136 bytes (0x844000: .mpc), 8,388,608 bytes (0x800000: _IntFl, MICRO only) " +
                        "or 262,144 bytes (0x40000: _EEprom / .e2p, EEPROM only). Nothing was sent to the ECU.";
                default:
                    return "";
            }
        }

        // --- which parts an input brings ---

        static bool MarkerAt(byte[] b, int at)
        {
            // A range that would run past the array, a negative offset or a null array counts as
            // no match instead of throwing, so callers can scan up to the ends.
            if (b == null || at < 0 || at + TdMarker.Length > b.Length) return false;
            for (int i = 0; i < TdMarker.Length; i++)
                if (b[at + i] != TdMarker[i]) return false;
            return true;
        }

        public static bool HasTdMarkerPair(byte[] code)
        {
            // Both identity areas, at 0 and at 0x40000, must start with the marker; a match in
            // only one does not count here.
            return MarkerAt(code, 0) && MarkerAt(code, RecordAt);
        }

        public static bool TdMarkerInIdentity(byte[] img)
        {
            if (img == null) return false;
            // Each offset where the whole 16-byte marker still fits inside the range is tried; in
            // the first range that is 0x0000 through 0x3FF0.
            foreach (int[] r in IdentityRanges)
                for (int a = r[0]; a + TdMarker.Length <= r[0] + r[1]; a++)
                    if (MarkerAt(img, a)) return true;
            return false;
        }

        /// <summary>Whether the file's program part is the TransData placeholder.</summary>
        public static bool IsTdPlaceholder(Ems24Input input, out string reason)
        {
            reason = null;
            // Only the program part is looked at; an input with no program part is never a
            // placeholder.
            if (input == null || input.Code == null) return false;
            if (HasTdMarkerPair(input.Code))
            {
                reason = "the TransData identity placeholder starts both identity areas " +
                    "(boot block and production record)";
                return true;
            }
            // A .dtf or .mpc file without the marker pair still counts as a placeholder when its
            // boot block fails any check in CheckBootBlock, and the failed checks go into the
            // reason.
            if (input.TdExtension)
            {
                var bootProblems = CheckBootBlock(input.Code);
                if (bootProblems.Count > 0)
                {
                    reason = "a TransData file (.dtf / .mpc) whose boot block is not a valid EMS2.4 " +
                        "boot block (" + ProblemsText(bootProblems) + ")";
                    return true;
                }
            }
            return false;
        }

        static bool IsAlnum(byte b)
        {
            // ASCII 0-9, A-Z and a-z only; spaces, punctuation and 0x00 fail.
            return (b >= '0' && b <= '9') || (b >= 'A' && b <= 'Z') || (b >= 'a' && b <= 'z');
        }

        /// <summary>Everything in the boot block that is worth checking before any erase:
        /// boot word, entry, banner, serial, and the container CRC-32 pair at 0x3FC
        /// (bytes 0x180-0x3FB) and 0xFFC (bytes 0x000-0xFFB) - checked only and never
        /// repaired.</summary>
        public static List<Ems24BootProblem> CheckBootBlock(byte[] img)
        {
            var problems = new List<Ems24BootProblem>();
            // An image too short to reach the end of the production record (0x40800 bytes) is
            // reported only as a bad boot word, with no other checks run.
            if (img == null || img.Length < RecordAt + RecordSize)
            { problems.Add(Ems24BootProblem.BootWord); return problems; }
            // Each check adds at most one problem: the loops stop at the first bad byte.
            for (int i = 0; i < BootWordBytes.Length; i++)
                if (img[i] != BootWordBytes[i]) { problems.Add(Ems24BootProblem.BootWord); break; }
            // Big-endian, so bytes 00 80 10 00 at offset 4 read as 0x00801000, which falls inside
            // the allowed range.
            uint entry = Be32(img, 4);
            if (entry < EntryMin || entry > EntryMax) problems.Add(Ems24BootProblem.Entry);
            for (int i = 0; i < Banner.Length; i++)
                if (img[BannerAt + i] != (byte)Banner[i]) { problems.Add(Ems24BootProblem.Banner); break; }
            for (int i = SerialAt; i < SerialEnd; i++)
                if (!IsAlnum(img[i])) { problems.Add(Ems24BootProblem.Serial); break; }
            // The stored value is read big-endian and compared with the CRC computed over the same
            // bytes. Neither value is ever rewritten.
            if (Be32(img, CalibCrcAt) != Crc32(img, CalibStart, CalibCrcAt - CalibStart))
                problems.Add(Ems24BootProblem.CalibCrc);
            if (Be32(img, HeaderCrcAt) != Crc32(img, 0, HeaderCrcAt))
                problems.Add(Ems24BootProblem.HeaderCrc);
            // A placeholder anywhere inside either identity range also counts as a boot block
            // problem.
            if (TdMarkerInIdentity(img)) problems.Add(Ems24BootProblem.TdPlaceholder);
            return problems;
        }

        /// <summary>Comparing the boot block with this ECU's own: the start address and
        /// the boot code at 0x01000-0x03FFF must be the same, and every sector after the
        /// boot code must be blank or the same as in the ECU. A different boot code
        /// cannot be checked - it is never written.</summary>
        public static List<Ems24BootProblem> CheckBootCode(byte[] img, byte[] ecu)
        {
            var problems = new List<Ems24BootProblem>();
            // Both images need the whole 256 KB boot block; otherwise only BootCode is reported.
            if (img == null || ecu == null || img.Length < BootBlockSize || ecu.Length < BootBlockSize)
            { problems.Add(Ems24BootProblem.BootCode); return problems; }
            // The start address at offset 4 and the 12 KB of boot code at 0x1000-0x3FFF must match
            // the ECU exactly.
            if (Be32(img, 4) != Be32(ecu, 4) ||
                !Same(img, ecu, BootCodeStart, BootCodeEnd - BootCodeStart))
                problems.Add(Ems24BootProblem.BootCode);
            // The 120 sectors from 0x4000 to 0x3FFFF may each be blank (all 0xFF) or equal to the
            // ECU. The first one that is neither ends the scan with a single problem.
            for (int a = BootCodeEnd; a < BootBlockSize; a += Sector)
                if (!AllFF(img, a, Sector) && !Same(img, ecu, a, Sector))
                { problems.Add(Ems24BootProblem.BootBlockData); break; }
            return problems;
        }

        /// <summary>Whether the production record at 0x40000 in the ECU is still blank
        /// (never written, or a stopped write).</summary>
        public static bool RecordBlank(byte[] all)
        {
            // A missing or short image also counts as blank, so such a backup is never taken to
            // hold a production record.
            return all == null || all.Length < RecordAt + RecordSize || AllFF(all, RecordAt, RecordSize);
        }

        /// <summary>Whether a problem lies in the boot block itself - all but a blank
        /// production record.</summary>
        public static bool IsBootProblem(Ems24BootProblem p)
        {
            // Describe uses this to choose between the boot block refusal text and the plain one.
            return p != Ems24BootProblem.IdentityIncomplete;
        }

        public static string BootProblemText(Ems24BootProblem p)
        {
            switch (p)
            {
                case Ems24BootProblem.BootWord:
                    return "it does not start with the EMS2.4 boot word";
                case Ems24BootProblem.Entry:
                    return "its start address is outside the boot code";
                case Ems24BootProblem.Banner:
                    return "the boot code is missing";
                case Ems24BootProblem.Serial:
                    return "the unit serial is not letters and digits";
                case Ems24BootProblem.CalibCrc:
                    return "its first container checksum is wrong (damaged or edited file)";
                case Ems24BootProblem.HeaderCrc:
                    return "its second container checksum is wrong (damaged or edited file)";
                case Ems24BootProblem.TdPlaceholder:
                    return "the identity area holds the TransData placeholder, not real ECU data";
                case Ems24BootProblem.BootCode:
                    return "its boot code (or the start address into it) is not this ECU's own " +
                        "boot code - a different boot code cannot be checked, so it is never written";
                case Ems24BootProblem.BootBlockData:
                    return "it holds unknown data after the boot code";
                case Ems24BootProblem.IdentityIncomplete:
                    return "this ECU's production record is blank in the backup (for example after " +
                        "a stopped write) - first write the original backup of this ECU back, " +
                        "then this TransData file";
                default:
                    // Any value without its own text falls back to its enum name.
                    return p.ToString();
            }
        }

        public static string ProblemsText(List<Ems24BootProblem> problems)
        {
            var parts = new List<string>();
            foreach (Ems24BootProblem p in problems) parts.Add(BootProblemText(p));
            // The texts are joined with "; ", and an empty list gives an empty string.
            return string.Join("; ", parts.ToArray());
        }

        /// <summary>The two container CRC lines for the plan log.</summary>
        public static List<string> ContainerLines(byte[] img)
        {
            var lines = new List<string>();
            // The CRCs are computed again here so the log can show the stored and computed values
            // side by side. An image shorter than 0x1000 bytes gives no lines.
            if (img == null || img.Length < ContainerHeader) return lines;
            uint crc = Crc32(img, CalibStart, CalibCrcAt - CalibStart);
            uint stored = Be32(img, CalibCrcAt);
            uint crc2 = Crc32(img, 0, HeaderCrcAt);
            uint stored2 = Be32(img, HeaderCrcAt);
            lines.Add("container CRC-32 at 0x3FC (bytes 0x180..0x3FB): " + (stored == crc
                ? "OK (0x" + stored.ToString("X8") + ")"
                : "WRONG - stored 0x" + stored.ToString("X8") + ", computed 0x" + crc.ToString("X8") +
                    " (checked only, never repaired)"));
            lines.Add("container CRC-32 at 0xFFC (bytes 0x000..0xFFB): " + (stored2 == crc2
                ? "OK (0x" + stored2.ToString("X8") + ")"
                : "WRONG - stored 0x" + stored2.ToString("X8") + ", computed 0x" + crc2.ToString("X8") +
                    " (checked only, never repaired)"));
            return lines;
        }

        // --- the plan ---

        /// <summary>What would be written: the whole file, except identity sectors
        /// kept from the ECU where the file brings only a placeholder.</summary>
        public static Ems24Plan Prepare(Ems24Input input, byte[] backup, Ems24Area area)
        {
            // The preconditions throw instead of adding to Problems, since without a whole backup
            // of this ECU no plan can be built.
            if (input == null) throw new ArgumentNullException("input");
            if (backup == null || backup.Length != AllSize)
                throw new ArgumentException("the backup must be a full EMS2.4 read of THIS ECU " +
                    "(8,650,752 bytes = 0x840000)");
            // The backup supplies the identity for placeholder files, so it must not be a
            // placeholder itself.
            if (TdMarkerInIdentity(backup))
                throw new ArgumentException("the backup holds the TransData identity placeholder - " +
                    "it is not a read of this ECU");
            if (area != Ems24Area.Eeprom && (input.Code == null || input.Code.Length != CodeSize))
                throw new ArgumentException("the file has no program part for " + AreaShort(area));
            if (area != Ems24Area.Micro && (input.Data == null || input.Data.Length != DataSize))
                throw new ArgumentException("the file has no EEPROM part for " + AreaShort(area));
            var plan = new Ems24Plan { Area = area };
            // A new array, so the plan never changes the input's parts or the backup.
            var img = new byte[AllSize];
            // The area not being written always comes from the ECU itself.
            if (area == Ems24Area.Eeprom)
                Array.Copy(backup, 0, img, 0, CodeSize);
            else
                Array.Copy(input.Code, 0, img, 0, CodeSize);
            if (area == Ems24Area.Micro)
                Array.Copy(backup, CodeSize, img, CodeSize, DataSize);
            else
                Array.Copy(input.Data, 0, img, CodeSize, DataSize);
            string reason;
            // Only a write that includes the program is checked for a placeholder; an EEPROM write
            // takes the whole program from the backup anyway.
            if (area != Ems24Area.Eeprom && IsTdPlaceholder(input, out reason))
            {
                // Copies 0x0000-0x3FFF and 0x40000-0x407FF from the backup. The boot code then
                // always equals this ECU's own code, and so does the production record.
                foreach (int[] r in IdentityRanges)
                    Array.Copy(backup, r[0], img, r[0], r[1]);
                plan.TdPlaceholder = true;
                plan.TdReason = reason;
                plan.IdentityBytesReplaced = IdentityBytes;
                // If the backup's record is blank, the copied identity is blank too, so the plan
                // is refused until a full backup has been written back.
                if (RecordBlank(backup)) plan.Problems.Add(Ems24BootProblem.IdentityIncomplete);
            }
            plan.Image = img;
            // This compares the whole boot block, so a plan that only took its identity from the
            // backup can still be unchanged here.
            plan.BootBlockChanges = !Same(img, backup, 0, BootBlockSize);
            foreach (int[] r in IdentityRanges)
                if (!Same(img, backup, r[0], r[1])) plan.IdentityChanges = true;
            plan.SerialBefore = Ems24Protocol.UnitSerial(backup);
            plan.SerialAfter = Ems24Protocol.UnitSerial(img);
            plan.HardwareBefore = Ems24Protocol.HardwareNumber(backup);
            plan.HardwareAfter = Ems24Protocol.HardwareNumber(img);
            int sectors;
            // The block list and the sector count come from a single pass over the image and the
            // backup.
            plan.Blocks = DifferingBlocks(img, backup, out sectors);
            plan.Sectors = sectors;
            if (plan.BootBlockChanges)
            {
                // The boot block would be rewritten last: it must be a valid boot
                // block BEFORE the first byte is erased - a broken boot block may
                // never be written.
                plan.Problems.AddRange(CheckBootBlock(img));
                // The two check lists are merged without duplicates, so each problem is logged
                // once.
                foreach (Ems24BootProblem p in CheckBootCode(img, backup))
                    if (!plan.Problems.Contains(p)) plan.Problems.Add(p);
            }
            // The record at 0x40000 lies outside the boot block, so a placeholder there is caught
            // here even when the boot block is left unchanged.
            if (TdMarkerInIdentity(img) && !plan.Problems.Contains(Ems24BootProblem.TdPlaceholder))
                plan.Problems.Add(Ems24BootProblem.TdPlaceholder);
            plan.Lines.AddRange(Describe(plan, input));
            return plan;
        }

        /// <summary>Block numbers (NN) of the write protocol to erase for this image, in the
        /// order they are erased; the boot block (NN = 0) always last. A block is erased
        /// only if at least one of its sectors differs from the ECU; `sectors` is that
        /// count. Blocks whose whole new content is $FF come after the blocks with
        /// data.</summary>
        public static List<int> DifferingBlocks(byte[] image, byte[] ecu, out int sectors)
        {
            var nums = new List<int>();
            sectors = 0;
            // The boot block is held back from the list and added only after the reordering, so it
            // always comes last.
            bool boot = false;
            var blank = new HashSet<int>();
            foreach (Ems24WriteProtocol.Block b in Ems24WriteProtocol.Blocks)
            {
                bool differs = false;
                // Every 2 KB sector of a block is compared, not only up to the first difference,
                // so sectors counts every differing sector.
                for (int off = 0; off < b.Size; off += Sector)
                    if (!Same(image, ecu, b.FileOffset + off, Sector))
                    { differs = true; sectors++; }
                if (differs)
                {
                    if (b.NN == 0) boot = true; else nums.Add(b.NN);
                    // A block goes into this set when its whole new content is 0xFF, so writing it
                    // only erases.
                    if (IsBlank(image, b.FileOffset, b.Size)) blank.Add(b.NN);
                }
            }
            // Blocks that get data are written first, the blocks that only become
            // $FF after them, then the boot block.
            DataBlocksFirst(nums, nn => blank.Contains(nn));
            if (boot) nums.Add(0);
            return nums;
        }

        /// <summary>Moves the erase-only blocks to the end, keeping each group's own
        /// order - data blocks first, erase-only after.</summary>
        public static void DataBlocksFirst(List<int> blocks, Func<int, bool> eraseOnly)
        {
            // With no list or no test the list is left as it is.
            if (blocks == null || eraseOnly == null) return;
            // A stable split: [2, 4, 6] with 4 erase-only becomes [2, 6, 4], and each group keeps
            // its order.
            var data = blocks.FindAll(b => !eraseOnly(b));
            var tail = blocks.FindAll(b => eraseOnly(b));
            blocks.Clear();
            blocks.AddRange(data);
            blocks.AddRange(tail);
        }

        static bool IsBlank(byte[] img, int off, int n)
        {
            for (int i = off; i < off + n; i++) if (img[i] != 0xFF) return false;
            return true;
        }

        public static string AreaShort(Ems24Area a)
        {
            switch (a)
            {
                case Ems24Area.Micro: return "MICRO";
                case Ems24Area.Eeprom: return "EEPROM";
                // Every area other than MICRO and EEPROM is shown as "ECU".
                default: return "ECU";
            }
        }

        /// <summary>The title of the write window for the area being written.</summary>
        public static string AreaTitle(Ems24Area a)
        {
            switch (a)
            {
                case Ems24Area.Micro: return "MICRO (program 8 MB; the ECU keeps its own EEPROM)";
                case Ems24Area.Eeprom: return "EEPROM (data flash 256 KB; the program is never erased)";
                default: return "ECU (program 8 MB + EEPROM 256 KB)";
            }
        }

        static string BlockList(List<int> blocks)
        {
            var parts = new List<string>();
            // Two upper-case hex digits each, so [0x1A, 0] is shown as "1A 00".
            foreach (int nn in blocks) parts.Add(nn.ToString("X2"));
            return string.Join(" ", parts.ToArray());
        }

        static List<string> Describe(Ems24Plan p, Ems24Input input)
        {
            var lines = new List<string>();
            // The log header: what was asked + what the file is.
            lines.Add("=== EMS2.4 WRITE PLAN: " + (input.WriteTitle ?? AreaTitle(p.Area)) + " ===");
            if (input.Kind != null)
                lines.Add("  File type: " + input.Kind);
            lines.Add("  Written from the file: " +
                (p.Area == Ems24Area.Eeprom ? "EEPROM 256 KB" : p.Area == Ems24Area.Micro ? "program 8 MB" : "program 8 MB + EEPROM 256 KB"));
            // Lists what the backup supplied: the part the area does not write, plus the identity
            // when a placeholder was replaced.
            string fromBackup = p.Area == Ems24Area.Eeprom
                ? "its program (8 MB) and its identity"
                : p.Area == Ems24Area.Micro
                    ? (p.TdPlaceholder ? "its EEPROM (256 KB) and its identity" : "its EEPROM (256 KB)")
                    : (p.TdPlaceholder ? "its identity" : "nothing - the whole file is written");
            lines.Add("  Kept from this ECU: " + fromBackup);
            if (p.TdPlaceholder)
            {
                lines.Add("  TransData file: its identity area is only a placeholder - " +
                    "this ECU's own identity is kept (9 sectors, 18 KB).");
                lines.Add("    (" + p.TdReason + "; file 0x000000-0x003FFF and 0x040000-0x0407FF taken from the backup)");
            }
            // The identity is called this ECU's own only when both identity ranges are unchanged.
            // A serial that changes means the file holds another unit's identity.
            string identityNote = !p.IdentityChanges
                ? " - this ECU's own"
                : (p.SerialAfter != p.SerialBefore
                    ? " - from the file, ANOTHER unit (this ECU had serial " + p.SerialBefore + ")"
                    : " - from the file");
            lines.Add("  Identity after the write: serial " + p.SerialAfter + identityNote);
            // The hardware line appears when either image has a number; "(none)" and "none" fill
            // in for the side that is null.
            if (p.HardwareAfter != null || p.HardwareBefore != null)
                lines.Add("  Hardware number after the write: " + (p.HardwareAfter ?? "(none)") +
                    (p.HardwareAfter != p.HardwareBefore
                        ? " (this ECU had " + (p.HardwareBefore ?? "none") + ")" : ""));
            lines.Add("  Boot block: " + (p.Area == Ems24Area.Eeprom ? "not touched (an EEPROM write never erases the program)"
                : (p.BootBlockChanges ? "rewritten LAST (it differs from this ECU)" : "not touched (the same as in this ECU)")));
            // 4224 is AllSize divided by the 0x800 sector size.
            lines.Add("  Blocks to write: " + p.Blocks.Count + " of 36 (" + p.Sectors + " of 4224 sectors differ from the backup)");
            if (p.Blocks.Count > 0)
                lines.Add("    (blocks in write order: " + BlockList(p.Blocks) + ")");
            // Both container CRC lines are shown for every plan, even when the boot block is not
            // written.
            foreach (string line in ContainerLines(p.Image))
                lines.Add("    (" + line + ")");
            if (!p.Ok)
            {
                // Any boot block problem changes the refusal text to say the ECU could be left
                // unable to start; IdentityIncomplete alone gives the plain text.
                bool boot = p.Problems.Exists(IsBootProblem);
                lines.Add("!!! REFUSED before anything was sent to the ECU" +
                    (boot ? ": the result would not be a valid EMS2.4 boot block." : ":"));
                foreach (Ems24BootProblem prob in p.Problems)
                    lines.Add("!!!   - " + BootProblemText(prob));
                lines.Add(boot
                    ? "!!! Writing it would leave the ECU unable to start. NOTHING was erased or written."
                    : "!!! NOTHING was erased or written.");
            }
            return lines;
        }

        /// <summary>
        /// No bounds checks: Normalize checks the file length before every slice.
        /// </summary>
        static byte[] Slice(byte[] b, int off, int len)
        {
            var part = new byte[len];
            Array.Copy(b, off, part, 0, len);
            return part;
        }

        static bool AllFF(byte[] b, int off, int len)
        {
            for (int i = off; i < off + len; i++) if (b[i] != 0xFF) return false;
            return true;
        }

        /// <summary>
        /// Compares only the given range. Callers first make sure both arrays reach off + len.
        /// </summary>
        static bool Same(byte[] a, byte[] b, int off, int len)
        {
            for (int i = off; i < off + len; i++) if (a[i] != b[i]) return false;
            return true;
        }

        /// <summary>
        /// Reads four bytes most significant first: bytes 12 34 56 78 give 0x12345678.
        /// </summary>
        static uint Be32(byte[] d, int o)
        {
            return ((uint)d[o] << 24) | ((uint)d[o + 1] << 16) | ((uint)d[o + 2] << 8) | d[o + 3];
        }

        /// <summary>
        /// The common reflected CRC-32 (polynomial 0xEDB88320, starting at and finally XOR-ed with
        /// all ones), worked bit by bit without a table. The ASCII text "123456789" gives
        /// 0xCBF43926, and zero bytes give 0.
        /// </summary>
        public static uint Crc32(byte[] d, int off, int len)
        {
            uint crc = 0xFFFFFFFF;
            for (int i = off; i < off + len; i++)
            {
                crc ^= d[i];
                for (int k = 0; k < 8; k++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            return crc ^ 0xFFFFFFFF;
        }
    }
}
