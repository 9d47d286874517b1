/*
 * Computes and repairs the checksum fields the tool can reproduce. A bitwise CRC-32 routine feeds
 * RepairContainer, which rewrites the two big-endian CRC fields of a 4 KB container header in
 * place, calibration field first because the header CRC covers it. SectorDigest sends each 2 KB
 * sector to the family's protocol class, and DigestMap and CompareDigestMaps build and compare
 * those digests sector by sector. RepairStructure walks FlashMap's Welvetro block table and rewrites
 * a block's self-check complement only when a second image confirms the value it protects.
 */
using System;
using System.Collections.Generic;

namespace Welvetro
{
    /// <summary>
    /// EMS 2.3 / EMS 2.4 checksums: the container header CRC-32 fields,
    /// the ECU's per-sector digests and the EMS 2.3 block self-check complement.
    /// </summary>
    public static class Checksums
    {
        /// <summary>Sector size covered by one ECU digest (2 KB).</summary>
        public const int Sector = 2048;

        // -----------------------------------------------------------
        //  The two container checks
        // -----------------------------------------------------------

        /// <summary>Size of the container header.</summary>
        public const int ContainerHeader = 4096;
        /// <summary>Big-endian magic at offset 0 of a container image.</summary>
        public const uint ContainerMagic = 0x015A0000;

        // Two CRC-32 fields, both stored big-endian:
        //   0x3FC: CRC-32 of bytes 0x180..0x3FB
        //   0xFFC: CRC-32 of bytes 0x000..0xFFB (covers the 0x3FC field)

        public const int CalibStart = 0x180;
        /// <summary>
        /// The calibration CRC covers 0x3FC - 0x180 = 0x27C bytes, ending just before its own
        /// field.
        /// </summary>
        public const int CalibCrcAt = 0x3FC;
        /// <summary>
        /// The header CRC occupies the last four bytes of the 4096-byte header and covers the 0xFFC
        /// bytes before it.
        /// </summary>
        public const int HeaderCrcAt = 0xFFC;

        /// <summary>
        /// Standard CRC-32 (IEEE, reflected, polynomial 0xEDB88320),
        /// initial value and final XOR 0xFFFFFFFF.
        /// </summary>
        public static uint Crc32(byte[] d, int off, int len)
        {
            if (d == null) throw new ArgumentNullException("d");
            // The range is checked before any read, so a request outside the buffer throws instead
            // of reading part of it.
            if (off < 0 || len < 0 || off + len > d.Length) throw new ArgumentException("range outside the buffer");
            // This is the bitwise form with no lookup table: each byte is XORed in and shifted out
            // eight times. With len 0 the result is 0, because the initial value and the final XOR
            // cancel.
            uint c = 0xFFFFFFFFu;
            for (int i = off; i < off + len; i++)
            {
                c ^= d[i];
                for (int k = 0; k < 8; k++)
                    c = (c & 1) != 0 ? (c >> 1) ^ 0xEDB88320u : c >> 1;
            }
            return c ^ 0xFFFFFFFFu;
        }

        /// <summary>True when the image starts with the container magic.</summary>
        public static bool HasContainerHeader(byte[] img)
        {
            // The image must hold the whole 4096-byte header, not just the magic, so the later CRC
            // reads and field writes stay inside the buffer.
            return img != null && img.Length >= ContainerHeader && Be32(img, 0) == ContainerMagic;
        }

        /// <summary>
        /// Recompute both container CRC fields in place. Returns human-readable notes.
        /// </summary>
        public static List<string> RepairContainer(byte[] img)
        {
            var notes = new List<string>();
            // A non-container image is left untouched and gets a single explanatory note.
            if (!HasContainerHeader(img))
            {
                notes.Add("NOT a container image (no 0x015A0000 header at 0x0) - header CRC-32 does not apply");
                return notes;
            }
            // Order matters: the calibration field is rewritten before the header CRC is computed,
            // because bytes 0x3FC..0x3FF lie inside the header CRC range. Swapping the steps would
            // leave 0xFFC stale after a calibration fix.
            uint cal = Crc32(img, CalibStart, CalibCrcAt - CalibStart);
            uint oldCal = Be32(img, CalibCrcAt);
            // A field is written only when it differs, and each field adds exactly one note, so a
            // container image always gets two entries.
            if (oldCal != cal)
            {
                PutBe32(img, CalibCrcAt, cal);
                notes.Add("fixed container calibration CRC-32 at 0x3FC: 0x" + oldCal.ToString("X8") +
                          " -> 0x" + cal.ToString("X8") + " (CRC-32 of bytes 0x180..0x3FB)");
            }
            else notes.Add("container calibration CRC-32 at 0x3FC already correct (0x" + cal.ToString("X8") + ")");

            // HeaderCrcAt doubles as the length, since this range starts at 0.
            uint whole = Crc32(img, 0, HeaderCrcAt);
            uint oldHdr = Be32(img, HeaderCrcAt);
            if (oldHdr != whole)
            {
                PutBe32(img, HeaderCrcAt, whole);
                notes.Add("fixed container header CRC-32 at 0xFFC: 0x" + oldHdr.ToString("X8") +
                          " -> 0x" + whole.ToString("X8") + " (CRC-32 of bytes 0x000..0xFFB)");
            }
            else notes.Add("container header CRC-32 at 0xFFC already correct (0x" + whole.ToString("X8") + ")");
            return notes;
        }

        /// <summary>Describe the two parts of an _All image: IntFl and EEprom, with their
        /// own checksums.</summary>
        public static List<string> DescribeParts(byte[] image, int intflBytes)
        {
            var l = new List<string>();
            // A null image yields an empty list.
            if (image == null) return l;
            // The EEprom size is whatever follows intflBytes, clamped at 0; for example, 0x450000
            // bytes with intflBytes 0x408000 reports 0x48000.
            l.Add("file = IntFl (0x" + intflBytes.ToString("X") + ") + EEprom (0x" +
                  Math.Max(0, image.Length - intflBytes).ToString("X") + ") - the two parts are independent");
            l.Add("checksums are PER PART: the container CRC-32 (0x3FC / 0xFFC) belongs to the IntFl part");
            // The EEprom line is added only when bytes follow the IntFl part.
            if (image.Length > intflBytes)
            {
                l.Add("the EEPROM part has NO known file checksum (no CRC-32 at 0x3FC/0xFFC or any tested range) " +
                      "- it is written exactly as it was read and proved afterwards by the ECU's own 0x4A sector digest");
            }
            l.Add("there is no combined checksum over a whole _All - so 'write all' has nothing extra to recompute");
            return l;
        }

        /// <summary>The ECU's own sector digest for EMS 2.3 and EMS 2.4.</summary>
        public static byte[] SectorDigest(ChecksumFamily fam, byte[] image, int offset)
        {
            if (image == null) throw new ArgumentNullException("image");
            // Any family other than Welvetro uses the Ems24 routine; offset is the start of the 2 KB
            // sector within image.
            return fam != ChecksumFamily.Welvetro
                ? Ems24Protocol.ComputeSectorDigest(image, offset)
                : Ems23WriteProtocol.ComputeSectorDigest(image, offset);
        }

        /// <summary>Per-2 KB-sector digests for the reachable part of an image.</summary>
        public static byte[][] DigestMap(ChecksumFamily fam, byte[] image, int bytes)
        {
            if (image == null) throw new ArgumentNullException("image");
            // Only whole sectors are digested; for example, a 4 MB Welvetro image gives 0x400000 /
            // 0x800 = 2048 digests, and 8 MB gives 4096.
            if (bytes <= 0 || bytes % Sector != 0) throw new ArgumentException("size must be a whole number of 2 KB sectors", "bytes");
            if (image.Length < bytes) throw new ArgumentException("image is shorter than the requested size", "image");

            int sectors = bytes / Sector;
            var map = new byte[sectors][];
            // Digest i covers image bytes i * 2048 through i * 2048 + 2047, so the array index
            // maps straight to a sector offset.
            for (int i = 0; i < sectors; i++) map[i] = SectorDigest(fam, image, i * Sector);
            return map;
        }

        /// <summary>
        /// Recomputes each sector of image and returns the byte offsets of sectors whose digest
        /// differs from map. A sector that does not fit in image counts as different, and a null
        /// image or map returns an empty list.
        /// </summary>
        public static List<int> CompareDigestMaps(ChecksumFamily fam, byte[] image, byte[][] map)
        {
            var bad = new List<int>();
            if (image == null || map == null) return bad;
            for (int i = 0; i < map.Length; i++)
            {
                int off = i * Sector;
                // The bounds are checked before hashing, so no digest is computed past the end of
                // a shorter image.
                if (off + Sector > image.Length) { bad.Add(off); continue; }
                if (!Same(map[i], SectorDigest(fam, image, off))) bad.Add(off);
            }
            return bad;
        }

        /// <summary>Byte-for-byte comparison of two arrays.</summary>
        public static bool Same(byte[] a, byte[] b)
        {
            // Two nulls, or arrays of different length, compare as different.
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        /// <summary>EMS 2.3 block self-check complement at block_start + 0xFC.</summary>
        public static List<string> RepairStructure(ChecksumFamily fam, byte[] image)
        {
            // With no reference no block can be confirmed, so this overload only reports
            // mismatched pairs and never changes image.
            return RepairStructure(fam, image, null);
        }

        /// <summary>Repair a damaged EMS 2.3 self-check complement when the ECU reference confirms it.</summary>
        public static List<string> RepairStructure(ChecksumFamily fam, byte[] image, byte[] reference)
        {
            var notes = new List<string>();
            if (image == null) return notes;
            // Only EMS 2.3 blocks carry the self-check pair.
            if (fam != ChecksumFamily.Welvetro) return notes;

            // Block self-check: in every block with a header, bytes 0xFC..0xFF are the
            // bitwise complement of 0xF8..0xFB.
            foreach (FlashBlock fb in FlashMap.BlocksOf(fam))
            {
                // For Welvetro, FileOffset equals the block address, so b is the position both in the
                // image and in any reference read the same way.
                int b = fb.FileOffset;
                // A block needs its full first 0x100 bytes in the image and a "v=1;" header;
                // blocks past a short image or without a header are skipped without a note.
                if (b + 0x100 > image.Length) continue;
                if (FlashMap.ParseOwnAddress(image, b) < 0) continue;
                // Example: X = 0x12345678 at +0xF8 requires 0xEDCBA987 at +0xFC, since a
                // consistent pair XORs to 0xFFFFFFFF.
                uint x = Be32(image, b + 0xF8), y = Be32(image, b + 0xFC);
                if ((x ^ y) != 0xFFFFFFFFu)
                {
                    // The ECU's own copy of this block decides: if its pair is consistent
                    // and its X equals ours, repair from it. Never guess:
                    // with no reference, or a reference that does not confirm X,
                    // report and leave the file alone.
                    bool can = false;
                    // The reference is read at the same offset, so it must share the image's
                    // layout. Its own pair must be consistent and its X must equal ours before
                    // anything is written.
                    if (reference != null && b + 0x100 <= reference.Length &&
                        FlashMap.ParseOwnAddress(reference, b) >= 0)
                    {
                        uint x0 = Be32(reference, b + 0xF8), y0 = Be32(reference, b + 0xFC);
                        can = (x0 ^ y0) == 0xFFFFFFFFu && x0 == x;
                    }
                    if (can)
                    {
                        // Only the complement field at +0xFC is rewritten; the confirmed X at
                        // +0xF8 is kept as it is.
                        uint fix = unchecked(~x);
                        PutBe32(image, b + 0xFC, fix);
                        notes.Add("fixed " + fb.Name + ": self-check complement at 0x" + (fb.Address + 0xFC).ToString("X6") +
                                  " 0x" + y.ToString("X8") + " -> 0x" + fix.ToString("X8") +
                                  " (X = 0x" + x.ToString("X8") + " is confirmed by the ECU's own copy of this block)");
                    }
                    else
                        notes.Add("NOT repaired " + fb.Name + ": self-check pair at 0x" + (fb.Address + 0xF8).ToString("X6") +
                                  " disagrees (X = 0x" + x.ToString("X8") + ", ~X field = 0x" + y.ToString("X8") + ")" +
                                  (reference == null ? " and there is no second copy of this block to prove which half is damaged" : " and the ECU's copy does not confirm X") +
                                  " - refusing to guess");
                }
            }
            return notes;
        }

        /// <summary>Human-readable summary of what the tool now computes.</summary>
        public static string DescribeKnown()
        {
            // Returns fixed text only; nothing here inspects an image or calls the routines above.
            return
                "AUTO-CORRECTED (algorithm known and verified):\n" +
                "  * ISO 14230 frame checksum (sum of all bytes == 0 mod 256) - every K-line frame\n" +
                "  * Intel HEX record checksums - verified on read, always correct on write\n" +
                "  * container header of every IntFl/_All image (magic 0x015A0000, 0x1000 bytes):\n" +
                "      0x3FC = CRC-32 of bytes 0x180..0x3FB\n" +
                "      0xFFC = CRC-32 of bytes 0x000..0xFFB (written second - it covers 0x3FC)\n" +
                "    standard IEEE/zlib CRC-32; reproduced EXACTLY on 3/3 real images\n" +
                "    (2x EMS2.3 + 1x EMS2.4), so the same container format in both families\n" +
                "  * EMS2.3 block self-check complement +0xFC - but ONLY when a second copy\n" +
                "    (a read of the same ECU) proves X; otherwise it is reported, never guessed\n" +
                "  * a real _All is exactly IntFl ++ EEprom, so every checksum is PER PART;\n" +
                "    there is no combined checksum over a whole _All and the EEPROM part\n" +
                "    carries no known file checksum (nothing is invented for it)\n" +
                "AUTO-VERIFIED (the ECU's own checksum, command 0x4A):\n" +
                "  * every 2 KB sector: CRC-32D || CRC-32, big-endian - 2048/2048 EMS2.3 and\n" +
                "    4096/4096 EMS2.4 sectors matched real ECU captures\n" +
                "NOT CORRECTED (algorithm genuinely unknown):\n" +
                "  * the internal firmware checksum the ECU checks at boot - no standard\n" +
                "    CRC/sum matches any remaining field of the real dumps analysed\n";
        }

        /// <summary>
        /// These big-endian helpers do no bounds checks of their own, so callers check lengths
        /// first.
        /// </summary>
        private static uint Be32(byte[] d, int o)
        { return (uint)d[o] << 24 | (uint)d[o + 1] << 16 | (uint)d[o + 2] << 8 | d[o + 3]; }
        private static void PutBe32(byte[] d, int o, uint v)
        { d[o] = (byte)(v >> 24); d[o + 1] = (byte)(v >> 16); d[o + 2] = (byte)(v >> 8); d[o + 3] = (byte)v; }
    }
}
