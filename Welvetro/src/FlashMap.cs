/*
 * Describes the erase-block layout of the Welvetro and Ems24 families and uses it to place, align and
 * check flash data. The per-family block tables are built once from the write-protocol region
 * lists, and every query (BlocksOf, BlockAt, HolesOf, RegionsOf) is a linear pass over those
 * tables. AlignRange snaps a requested range outwards to region edges, and AlignForErase adds the
 * rule that every byte must lie in a block. TryPlace decides from a file's size or its "v=1;"
 * header whether it is a whole image or one block and where it goes. ExpandPartial then pads a
 * single block into a full 0xFF image.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Welvetro
{
    /// <summary>
    /// One erase block of the EMS 2.3 / EMS 2.4 flash.
    /// </summary>
    public sealed class FlashBlock
    {
        /// <summary>Block name, e.g. "L0", "H3".</summary>
        public string Name;
        /// <summary>Checksum / write-protocol family the block belongs to.</summary>
        public ChecksumFamily Family;
        /// <summary>ECU flash address of the first byte.</summary>
        public int Address;
        /// <summary>Size in bytes.</summary>
        public int Size;
        /// <summary>Offset of the block inside a full image file.</summary>
        public int FileOffset;
        /// <summary>True when the tool erases this block.</summary>
        public bool ErasedByTool;

        /// <summary>End address (exclusive).</summary>
        public int End { get { return Address + Size; } }

        /// <summary>Human-readable one-liner.</summary>
        /// <returns>"Name  0xADDR-0xEND  (KB)".</returns>
        public override string ToString()
        {
            // The end shown is inclusive and the size is in whole KB by integer division. For
            // example, Address 0x014000 with Size 0x4000 prints as 0x014000-0x017FFF (16 KB).
            return Name + "  0x" + Address.ToString("X6") + "-0x" + (Address + Size - 1).ToString("X6") +
                   "  (" + (Size / 1024) + " KB)" +
                   "  file+0x" + FileOffset.ToString("X");
        }
    }

    /// <summary>
    /// The EMS 2.3 / EMS 2.4 block maps, image sizes and the rules for
    /// placing a file and aligning a range to erase blocks.
    /// </summary>
    public static class FlashMap
    {
        /// <summary>EMS 2.3 flash size (4 MB).</summary>
        public const int Ems23Size = 0x400000;

        /// <summary>EMS 2.3 IntFl image: 4 MB flash plus a 32 KB tail.</summary>
        public const int Ems23IntFl = 0x408000;

        /// <summary>EMS 2.3 _All image: 4 MB flash plus a 192 KB tail.</summary>
        public const int Ems23All = 0x430000;

        /// <summary>EMS 2.3 _All image size as produced by the KT200.</summary>
        public const int Ems23AllKt = 0x450000;

        /// <summary>EMS 2.4 IntFl image size (code flash only).</summary>
        public const int Ems24IntFl = 0x800000;
        /// <summary>EMS 2.4 EEprom image size.</summary>
        public const int Ems24Eeprom = 0x40000;
        /// <summary>Combined region (EMS 2.4).</summary>
        public const int Ems24All = 0x840000;

        // ---------------------------------------------------------------
        //  EMS 2.3
        // ---------------------------------------------------------------

        private static FlashBlock[] BuildWelvetro()
        {
            var list = new List<FlashBlock>();
            string nm;
            // Each region r is used as r[0] = start address and r[1] = size. The name combines the
            // known label with the address, for example "L1 0x014000"; an address missing from
            // Ems23Names is labelled "block".
            foreach (int[] r in Ems23WriteProtocol.Regions)
            {
                if (!Ems23Names.TryGetValue(r[0], out nm)) nm = "block";
                // FileOffset is set equal to the address, so for Welvetro a position in a full image
                // and an ECU address are the same number.
                list.Add(Blk(nm + " 0x" + r[0].ToString("X6"), ChecksumFamily.Welvetro,
                             r[0], r[1], r[0]));
            }
            return list.ToArray();
        }

        // ---------------------------------------------------------------
        //  EMS 2.4
        // ---------------------------------------------------------------

        private static FlashBlock[] BuildEms24()
        {
            var list = new List<FlashBlock>();
            foreach (Ems24WriteProtocol.Block b in Ems24WriteProtocol.Blocks)
            {
                // NN values below 0x20 are labelled code and the rest data. Unlike Welvetro, the file
                // offset comes from the protocol table separately from EcuBase.
                list.Add(Blk((b.NN < 0x20 ? "code NN=0x" : "data NN=0x") + b.NN.ToString("X2"),
                    ChecksumFamily.Ems24, b.EcuBase, b.Size, b.FileOffset));
            }
            return list.ToArray();
        }

        /// <summary>
        /// Creates a block entry; every block in the tables is erased by the tool.
        /// </summary>
        private static FlashBlock Blk(string name, ChecksumFamily fam, int addr, int size, int fileOff)
        {
            // ErasedByTool is true for every entry, so all tabled blocks count as erasable and
            // only the holes between them do not.
            return new FlashBlock { Name = name, Family = fam, Address = addr, Size = size,
                                    FileOffset = fileOff, ErasedByTool = true };
        }

        /// <summary>
        /// Static field initializers run in textual order, so this dictionary must stay declared
        /// above Ems23Blocks. BuildWelvetro reads it, and moving it below would leave it null during
        /// that call.
        /// </summary>
        private static readonly Dictionary<int, string> Ems23Names = new Dictionary<int, string>
        {
            { 0x000000, "L0 boot" }, { 0x014000, "L1" }, { 0x018000, "L2" },
            { 0x020000, "M0" }, { 0x030000, "M1" }, { 0x040000, "CAL" },
            { 0x060000, "DATA" }, { 0x0C0000, "B" }, { 0x100000, "H0" },
            { 0x180000, "H1" }, { 0x200000, "H2" }, { 0x280000, "H3" },
            { 0x300000, "H4" }, { 0x380000, "H5" }
        };

        /// <summary>EMS 2.3 block table, built from the write protocol's regions.</summary>
        public static readonly FlashBlock[] Ems23Blocks = BuildWelvetro();

        /// <summary>EMS 2.4 block table, built from the write protocol's blocks.</summary>
        public static readonly FlashBlock[] Ems24Blocks = BuildEms24();

        /// <summary>
        /// Size of the address space the block map covers: 4 MB for EMS 2.3, 16 MB for EMS 2.4.
        /// </summary>
        public static int AddressSpaceOf(ChecksumFamily fam)
        {
            // Every family other than Welvetro is treated as Ems24 and gets a 16 MB space.
            return fam != ChecksumFamily.Welvetro ? 0x1000000 : Ems23Size;
        }

        /// <summary>Gaps between the blocks of a family, up to the end of its address space,
        /// as [address,size] pairs.</summary>
        public static List<int[]> HolesOf(ChecksumFamily fam)
        {
            var h = new List<int[]>();
            int limit = AddressSpaceOf(fam);
            // The blocks are sorted by address on a copy, so the shared table keeps its own order.
            var sorted = new List<FlashBlock>(BlocksOf(fam));
            sorted.Sort(delegate(FlashBlock a, FlashBlock b) { return a.Address.CompareTo(b.Address); });
            // c is the highest block end seen so far; a gap between it and the next block's start
            // is a hole, and taking the maximum end stops overlapping blocks from producing a
            // negative gap. Example: blocks at 0x000000 (size 0x14000) and 0x018000 (size 0x8000)
            // in a 4 MB space give holes 0x014000+0x4000 and 0x020000+0x3E0000.
            int c = 0;
            foreach (FlashBlock b in sorted)
            {
                if (b.Address > c) h.Add(new int[] { c, b.Address - c });
                if (b.End > c) c = b.End;
            }
            // The trailing hole runs from the last block end to the end of the address space; none
            // is added when the blocks reach it.
            if (c < limit) h.Add(new int[] { c, limit - c });
            return h;
        }

        /// <summary>
        /// Returns the shared block table of a family; any value other than Welvetro gets the Ems24
        /// table. Callers receive the array itself.
        /// </summary>
        public static FlashBlock[] BlocksOf(ChecksumFamily fam)
        {
            return fam != ChecksumFamily.Welvetro ? Ems24Blocks : Ems23Blocks;
        }

        /// <summary>
        /// Flash bytes a full image covers.
        /// </summary>
        public static int ImageSizeOf(ChecksumFamily fam)
        {
            // Non-Welvetro families use the combined IntFl plus EEprom size, 0x800000 + 0x40000 =
            // 0x840000; Welvetro uses the 4 MB flash without any tail.
            if (fam != ChecksumFamily.Welvetro) return Ems24All;
            return Ems23Size;
        }

        /// <summary>Block containing an ECU address, or null.</summary>
        public static FlashBlock BlockAt(ChecksumFamily fam, int address)
        {
            // The first match in table order wins. An address inside a hole or past the last block
            // returns null, because End is exclusive.
            foreach (FlashBlock b in BlocksOf(fam))
                if (address >= b.Address && address < b.End) return b;
            return null;
        }

        /// <summary>
        /// Finds the block whose file range FileOffset to FileOffset + Size - 1 contains the
        /// offset. For Welvetro this matches BlockAt, since FileOffset equals Address; for Ems24 it
        /// maps positions in a full image file.
        /// </summary>
        public static FlashBlock BlockAtFileOffset(ChecksumFamily fam, int fileOffset)
        {
            foreach (FlashBlock b in BlocksOf(fam))
                if (fileOffset >= b.FileOffset && fileOffset < b.FileOffset + b.Size) return b;
            return null;
        }

        /// <summary>
        /// Snap a requested range to whole regions. The start is moved down to the
        /// start of the region that contains it and the end up to the end of the
        /// region that contains it. A range that touches no known block is refused.
        /// </summary>
        public static bool AlignRange(ChecksumFamily fam, int address, int length,
                                      out int alignedAddress, out int alignedLength, out string note)
        {
            // The out values start as the input, so a refused range reports them unchanged
            // together with a note.
            alignedAddress = address; alignedLength = length; note = null;
            if (length <= 0) { note = "length must be positive"; return false; }
            if (address < 0) { note = "address must not be negative"; return false; }
            // The exclusive end is computed in long so that address + length cannot overflow int
            // during the overlap test.
            long e = (long)address + length;

            int blkLow = int.MaxValue, blkHigh = int.MinValue; bool touches = false;
            foreach (FlashBlock b in BlocksOf(fam))
            {
                // A block is skipped when the range ends at or before its start or begins at or
                // after its end. Overlapping even one byte of one block is enough to continue.
                if (e <= b.Address || address >= b.End) continue;
                if (b.Address < blkLow) blkLow = b.Address;
                if (b.End > blkHigh) blkHigh = b.End;
                touches = true;
            }
            if (!touches) { note = "the range does not touch any known block"; return false; }

            // Snapping uses RegionsOf, which includes holes, so an end inside a hole moves to the
            // end of that hole rather than to a block edge.
            int lo = address, hi = (int)e;
            bool erasedHole = false;
            foreach (int[] reg in RegionsOf(fam))
            {
                // lo moves to the start of the region holding the first byte. hi is exclusive, so
                // the region tested is the one holding byte hi - 1. Example: with a block covering
                // 0x014000..0x017FFF, address 0x014100 and length 0x100 give hi 0x014200 and snap
                // to 0x014000 + 0x4000.
                if (address >= reg[0] && address < reg[0] + reg[1]) lo = reg[0];
                if (hi > reg[0] && hi <= reg[0] + reg[1]) hi = reg[0] + reg[1];
            }
            alignedAddress = lo; alignedLength = hi - lo;

            // A hole overlapping the snapped range only sets a warning note, naming the last such
            // hole, and the range is still accepted; AlignForErase is the variant that refuses it.
            foreach (int[] h in HolesOf(fam))
                if (h[0] < hi && h[0] + h[1] > lo)
                {
                    erasedHole = true;
                    note = "snapped to 0x" + alignedAddress.ToString("X6") + " + 0x" + alignedLength.ToString("X") +
                           ", which includes " + "0x" + h[0].ToString("X6") + "-0x" +
                           (h[0] + h[1] - 1).ToString("X6") + " (readable, but outside every erase window: it can never be written)";
                }
            // The plain snap note is written only when the range moved and no hole warning is
            // already set; an unchanged range with no hole leaves note null.
            if (!erasedHole && (alignedAddress != address || alignedLength != length))
                note = "snapped to whole blocks: 0x" + alignedAddress.ToString("X6") + " + 0x" + alignedLength.ToString("X");
            return true;
        }

        /// <summary>
        /// All blocks and holes of a family as [address,size] pairs, sorted by address.
        /// </summary>
        public static List<int[]> RegionsOf(ChecksumFamily fam)
        {
            var l = new List<int[]>();
            foreach (FlashBlock b in BlocksOf(fam)) l.Add(new int[] { b.Address, b.Size });
            // Holes are exactly the gaps HolesOf leaves between blocks, so the sorted list covers
            // every address from 0 up to the end of the family's address space without gaps.
            foreach (int[] h in HolesOf(fam)) l.Add(h);
            l.Sort(delegate(int[] a, int[] b) { return a[0].CompareTo(b[0]); });
            return l;
        }

        /// <summary>
        /// Snaps a range like <see cref="AlignRange"/> and then requires the
        /// snapped range to consist ENTIRELY of blocks: a hole is readable
        /// but cannot be erased, so a range touching one is refused. Pure; no I/O.
        /// </summary>
        public static bool AlignForErase(ChecksumFamily fam, int address, int length,
                                         out int alignedAddress, out int alignedLength, out string note)
        {
            // The alignment rules and their notes come from AlignRange; on success its note, such
            // as the snap message, is returned unchanged.
            if (!AlignRange(fam, address, length, out alignedAddress, out alignedLength, out note)) return false;
            // every BYTE of the snapped range must belong to a block; anything else
            // (hole, or an address outside every known block) is unwritable.
            int c = alignedAddress, end = alignedAddress + alignedLength;
            // The walk jumps from block end to block end, so it costs one lookup per block rather
            // than per byte. It stops at the first address that BlockAt places in no block, such
            // as a hole.
            while (c < end)
            {
                FlashBlock b = BlockAt(fam, c);
                if (b == null)
                {
                    note = "0x" + c.ToString("X6") + " is not inside any erase block - refusing to erase or write it";
                    return false;
                }
                c = b.End;
            }
            return true;
        }

        // ---------------------------------------------------------------
        //  Block header
        // ---------------------------------------------------------------

        /// <summary>
        /// Address a block self-declares in its header at its own start,
        /// e.g. "v=1;o=020400;..." declares 0x020400.
        /// </summary>
        /// <param name="image">The buffer (full flash image or a single-block .ext file).</param>
        /// <param name="offset">Position where this block starts in the buffer.</param>
        /// <returns>The self-declared address, or -1.</returns>
        public static int ParseOwnAddress(byte[] image, int offset)
        {
            // Returns -1 when the buffer is null or fewer than four bytes remain at offset.
            if (image == null || offset + 4 > image.Length) return -1;
            // the header must start with "v=1;"
            if (image[offset] != (byte)'v' || image[offset + 1] != (byte)'=' ||
                image[offset + 2] != (byte)'1' || image[offset + 3] != (byte)';') return -1;
            int n = 0;
            while (n < 1024 && offset + n < image.Length && image[offset + n] >= 32 && image[offset + n] < 127) n++;
            string h = Encoding.ASCII.GetString(image, offset, n);
            // Fields are split on ';' and the first "o=" field whose value parses as hex wins; for
            // example, "v=1;o=020400;" gives 0x020400. A header without such a field yields -1.
            foreach (string part in h.Split(';'))
                if (part.StartsWith("o=", StringComparison.Ordinal) &&
                    int.TryParse(part.Substring(2), NumberStyles.HexNumber,
                                 CultureInfo.InvariantCulture, out var a)) return a;
            return -1;
        }

        /// <summary>
        /// Compares every block that carries a header against where it sits.
        /// Returns human-readable problems; empty means every block that self-identifies
        /// is in the place it claims.</summary>
        public static List<string> ValidateBlockHeaders(ChecksumFamily fam, byte[] image)
        {
            var probs = new List<string>();
            // A null image produces a single problem entry rather than an exception.
            if (image == null) { probs.Add("image is null"); return probs; }
            foreach (FlashBlock b in BlocksOf(fam))
            {
                // Only blocks whose first four bytes lie inside the image are checked, so a short
                // buffer checks just the blocks it reaches.
                if (b.FileOffset + 4 > image.Length) continue;
                int a = ParseOwnAddress(image, b.FileOffset);
                // A block with no header (-1) is not reported; only a header naming a different
                // address is.
                if (a >= 0 && a != b.Address)
                    probs.Add(b.Name + ": header says o=" + a.ToString("X6") + " but the block starts at 0x" +
                              b.Address.ToString("X6") + " - WRONG BLOCK");
            }
            return probs;
        }

        /// <summary>
        /// Work out what a file actually is - a full image or a single
        /// block - and where it starts in flash.
        ///
        /// A complete image is recognised by its size alone. A block is
        /// recognised by its own header, which says where it is; that address
        /// must be the start of a block of the same size. Anything else is refused.
        /// </summary>
        /// <param name="file">The file bytes.</param>
        /// <param name="family">Which image shape the file has.</param>
        /// <param name="offset">Where in flash this file is placed.</param>
        /// <param name="completeImage">True when it is a whole ECU image.</param>
        /// <param name="note">Human-readable diagnostic.</param>
        public static bool TryPlace(byte[] file, out ChecksumFamily family, out int offset,
                                    out bool completeImage, out string note)
        {
            // Defaults are set first, so every refusal returns Welvetro, offset 0 and not complete,
            // with the reason in note.
            family = ChecksumFamily.Welvetro; offset = 0; completeImage = false; note = null;
            if (file == null || file.Length < 0x100)
            { note = "file is too short to be a flash image"; return false; }

            // Exact sizes are tested before any header, so a file of one of these lengths is
            // always taken as a whole image at offset 0, whatever it contains.
            switch (file.Length)
            {
                case Ems23Size:    family = ChecksumFamily.Welvetro; completeImage = true; note = "4 MB EMS2.3 image"; return true;
                case Ems23IntFl:   family = ChecksumFamily.Welvetro; completeImage = true; note = "KT200 _IntFl (4 MB + 32 KB shadow tail, tail ignored)"; return true;
                case Ems23All:     family = ChecksumFamily.Welvetro; completeImage = true; note = "EMS2.3 _All (4 MB + 192 KB tail, tail ignored)"; return true;
                case Ems24All:     family = ChecksumFamily.Ems24; completeImage = true; note = "EMS2.4 _All (IntFl + EEprom)"; return true;
                case Ems24IntFl:   family = ChecksumFamily.Ems24; completeImage = true; note = "EMS2.4 _IntFl (code flash only)"; return true;
            }

            // EMS 2.3 _All of another size (IntFl + EEprom): flash
            // only, the EEPROM tail is never written.
            if (file.Length > Ems23IntFl && file.Length <= 0x508000 && (file.Length - Ems23IntFl) % 0x400 == 0)
            { family = ChecksumFamily.Welvetro; completeImage = true;
              // Any size above 0x408000 and up to 0x508000 whose excess is a whole number of 1 KB
              // is accepted as Welvetro. For example, 0x450000 leaves an EEprom part of 0x48000 and
              // is accepted here, since only 0x430000 is matched exactly above.
              note = "EMS2.3 _All (IntFl 0x" + Ems23IntFl.ToString("X") + " + EEprom 0x" +
                     (file.Length - Ems23IntFl).ToString("X") + ", tail not written)"; return true; }

            // The header is read at file offset 0 only when size alone has not decided; a
            // single-block file carries its header at its start.
            int a = ParseOwnAddress(file, 0);
            if (a >= 0)
            {
                // EMS 2.4 _EEprom.bin is the 262 144-byte block at address 0 on its own.
                if (file.Length == Ems24Eeprom && a == 0)
                {
                    family = ChecksumFamily.Ems24;
                    // The standalone EEprom goes after the 0x800000-byte code flash in the
                    // combined layout, so offset becomes 0x800000. It is tested before the block
                    // tables, so a 0x40000-byte file declaring o=000000 is always placed as Ems24
                    // EEprom.
                    offset = Ems24IntFl + a; // = 0x800000 at _All
                    note = "EMS2.4 data flash (EEprom, 256 KB, header o=000000) at _All offset 0x" +
                           (Ems24IntFl + a).ToString("X6");
                    return true;
                }
                FlashBlock fb = BlockAt(ChecksumFamily.Welvetro, a);
                // The header must name a block's exact start and the file must be exactly that
                // block's size; an address inside a block or a size mismatch falls through. For
                // Welvetro the offset is the address itself.
                if (fb != null && fb.Address == a && file.Length == fb.Size)
                {
                    family = ChecksumFamily.Welvetro; offset = a;
                    note = "single EMS2.3 block " + fb.Name + " (header o=" + a.ToString("X6") + ")"; return true;
                }
                // Ems24 is tried only after Welvetro, so a header that fits both tables places the
                // file as Welvetro. The Ems24 offset is the block's position in the full image file,
                // not its ECU address.
                FlashBlock mb = BlockAt(ChecksumFamily.Ems24, a);
                if (mb != null && mb.Address == a && file.Length == mb.Size)
                {
                    family = ChecksumFamily.Ems24; offset = mb.FileOffset;
                    note = "single EMS2.4 block " + mb.Name + " (header o=" + a.ToString("X6") + ")"; return true;
                }
            }
            // NO GUESSING: a file with no header and a size that matches nothing is refused rather
            // than silently written somewhere.
            note = "unrecognised size 0x" + file.Length.ToString("X") +
                   " and no self-identifying block header; refusing to guess which block it belongs to";
            return false;
        }

        /// <summary>Place a block image at the given offset in an otherwise-0xFF full image.</summary>
        /// <param name="file">The block bytes.</param>
        /// <param name="family">Block family.</param>
        /// <param name="offset">Where the block goes in the full image.</param>
        /// <param name="fullSize">Size of the full flash image to build.</param>
        /// <returns>A <paramref name="fullSize"/> byte array with the block placed and the rest 0xFF.</returns>
        public static byte[] ExpandPartial(byte[] file, ChecksumFamily family, int offset, int fullSize)
        {
            var full = new byte[fullSize];
            for (int i = 0; i < full.Length; i++) full[i] = 0xFF;
            // The block must lie wholly inside fullSize; for example, a 0x40000-byte EEprom block
            // at 0x800000 fits exactly in 0x840000. Everything outside the block stays 0xFF.
            if (offset < 0 || offset + file.Length > full.Length)
                throw new ArgumentOutOfRangeException("offset", "the block does not fit inside a full image");
            Array.Copy(file, 0, full, offset, file.Length);
            return full;
        }

        /// <summary>
        /// Builds a multi-line listing of a family's blocks in table order, each formatted by
        /// FlashBlock.ToString, followed by the holes with inclusive end addresses and whole-KB
        /// sizes.
        /// </summary>
        public static string Describe(ChecksumFamily fam)
        {
            var sb = new StringBuilder();
            foreach (FlashBlock b in BlocksOf(fam)) sb.AppendLine("  " + b);
            foreach (int[] h in HolesOf(fam))
                sb.AppendLine("  (hole) 0x" + h[0].ToString("X6") + "-0x" + (h[0] + h[1] - 1).ToString("X6") +
                              "  (" + (h[1] / 1024) + " KB)  readable, never erasable by this tool");
            return sb.ToString();
        }
    }
}
