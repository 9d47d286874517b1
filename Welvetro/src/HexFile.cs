/*
 * Converts between Intel HEX text and byte images. Read walks the file line by line, checks each
 * record's framing and checksum, tracks the upper address set by type 02 or 04 records, and stores
 * every data byte by absolute address in a sparse Image until the end-of-file record. ToArray
 * turns that sparse Image into one contiguous buffer with unwritten addresses set to 0xFF. Write
 * goes the other way, splitting a buffer into data records of at most 16 bytes and emitting a type
 * 04 record whenever the upper 16 address bits change. WriteRecord and ParseHex are the byte-level
 * encoders shared by both directions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Welvetro
{
    // =========================================================
    //  Intel HEX reader / writer.
    //
    //  Handles the record types 00 (data), 01 (end-of-file),
    //  02 (extended segment address), 04 (extended linear address)
    //  and 03 / 05 (start address). Other record types are ignored.
    // =========================================================

    /// <summary>
    /// Intel HEX reader/writer.
    /// </summary>
    public static class HexFile
    {
        /// <summary>A decoded HEX image: bytes by absolute address plus the start address.</summary>
        public sealed class Image
        {
            /// <summary>Start address from a type 03 / 05 record; 0 when there is none.</summary>
            public uint StartAddress;

            /// <summary>Address of the first data byte read from the file; 0 when the file has no data.</summary>
            public uint BaseAddress = 0xFFFFFFFF;

            /// <summary>Every data byte by absolute address, in ascending order.</summary>
            public SortedDictionary<uint, byte> Bytes = new SortedDictionary<uint, byte>();
        }

        // =========================================================
        //  READING
        // =========================================================

        /// <summary>Reads an Intel HEX file with full checksum verification.</summary>
        /// <param name="path">Path of the .ext / .hex image.</param>
        /// <returns>The decoded image.</returns>
        public static Image Read(string path)
        {
            // Strict reading is the default: any record whose bytes do not sum to zero modulo 256
            // aborts the read with a FormatException.
            return Read(path, true);
        }

        /// <summary>Reads an Intel HEX file with checksums optionally ignored (for inspection).</summary>
        /// <param name="path">Path of the .ext / .hex image.</param>
        /// <param name="verifyChecksums">When false, a record whose checksum does not match is still decoded.</param>
        /// <returns>The decoded image.</returns>
        public static Image Read(string path, bool verifyChecksums)
        {
            // segBase holds the upper part of the address from the latest type 02 or 04 record and
            // applies to every following data record. Either record type replaces the value set by
            // the other. It starts at 0, so data before any such record uses plain 16-bit
            // addresses.
            var img = new Image();
            uint segBase = 0; // type 02: base << 4
            int lineNo = 0;
            // The whole file is read into memory first. lineNo counts every physical line, blank
            // ones included, so error messages name the line as it appears in the file.
            foreach (string raw in File.ReadAllLines(path))
            {
                lineNo++;
                // Trimming drops surrounding whitespace, including a stray carriage return, and
                // lines that are then empty are skipped rather than rejected.
                string line = raw.Trim();
                if (line.Length == 0) continue;
                if (line[0] != ':')
                    throw new FormatException($"line {lineNo}: an Intel HEX record must start with ':'");

                byte[] rec;
                // ParseHex throws FormatException for an odd digit count or a pair that is not
                // hex; that exception is passed on unchanged, without the line number.
                try { rec = ParseHex(line.Substring(1)); }
                catch (FormatException) { throw; }

                // Five bytes is the smallest legal record: byte count, two address bytes, record
                // type and checksum, with no data.
                if (rec.Length < 5)
                    throw new FormatException($"line {lineNo}: record is shorter than 5 bytes");

                int len = rec[0];
                // The byte count in rec[0] must match exactly. For example, a count of 0x10 needs
                // exactly 0x10 + 5 = 21 decoded bytes, which is 42 hex digits after the colon.
                if (rec.Length != len + 5)
                    throw new FormatException($"line {lineNo}: byte count {len} does not match the record length ({rec.Length - 5})");

                // verify the record checksum : the sum of ALL record bytes
                // (length, address, type, data and the checksum itself) must
                // be 0 modulo 256.
                if (verifyChecksums)
                {
                    // Example: the end-of-file record 00 00 00 01 FF sums to 0x100, whose low byte
                    // is 0, so it passes.
                    int sum = 0;
                    foreach (byte bb in rec) sum += bb;
                    if ((sum & 0xFF) != 0)
                        throw new FormatException($"line {lineNo}: checksum mismatch");
                }

                int type = rec[3];
                // The 16-bit address field is big-endian in bytes 1 and 2; for data records it is
                // the offset added to segBase.
                int offset = (rec[1] << 8) | rec[2];
                bool endOfFile = false;

                switch (type)
                {
                    case 0x00: // data
                        for (int i = 0; i < len; i++)
                        {
                            // Example: after a type 04 record carrying 00 01, segBase is 0x10000,
                            // so the byte at index 3 of a data record with offset 0x2000 lands at
                            // 0x12003. The sum is not wrapped at 16 bits, so a record running past
                            // offset 0xFFFF continues into the next 64 KB.
                            uint addr = segBase + (uint)(offset + i);
                            // BaseAddress records the first data byte met in file order, which is
                            // not necessarily the lowest address in the image.
                            if (img.BaseAddress == 0xFFFFFFFF) img.BaseAddress = addr;
                            // Assignment by key means a later record for the same address
                            // overwrites the earlier byte without an error.
                            img.Bytes[addr] = rec[4 + i];
                        }
                        break;

                    case 0x01: // end of file
                        // Anything after the EOF record is not read.
                        endOfFile = true;
                        break;

                    case 0x02: // extended segment address : << 4, no base anchor
                        if (len != 2) throw new FormatException($"line {lineNo}: type 02 record must carry 2 bytes");
                        // The type 02 payload is a big-endian paragraph number shifted left by 4;
                        // for example, 12 34 gives segBase 0x12340.
                        segBase = ((uint)(rec[4] << 8 | rec[5])) << 4;
                        break;

                    case 0x04: // extended linear address : << 16
                        if (len != 2) throw new FormatException($"line {lineNo}: type 04 record must carry 2 bytes");
                        // The type 04 payload is the upper 16 address bits; for example, 00 08
                        // gives segBase 0x80000.
                        segBase = ((uint)(rec[4] << 8 | rec[5])) << 16;
                        break;

                    case 0x03: // start segment address (CS:IP)
                    case 0x05: // start linear address (EIP)
                        if (len != 4) throw new FormatException($"line {lineNo}: type 0{type} record must carry 4 bytes");
                        // The four payload bytes are packed big-endian, so for type 03 CS goes in
                        // the upper 16 bits and IP in the lower 16 bits. A later start record
                        // overwrites an earlier one.
                        img.StartAddress =
                            ((uint)rec[4] << 24) | ((uint)rec[5] << 16) | ((uint)rec[6] << 8) | rec[7];
                        break;

                    default:
                        // Unknown types are ignored rather than fatal.
                        break;
                }

                // Leaving the loop here means lines after the EOF record are never decoded, so
                // they cannot raise format or checksum errors.
                if (endOfFile) break;
            }

            // The 0xFFFFFFFF sentinel means no data was seen; it is replaced by 0, so an image
            // with no data reports base 0.
            if (img.BaseAddress == 0xFFFFFFFF) img.BaseAddress = 0;
            return img;
        }

        // =========================================================
        //  FLATTEN
        // =========================================================

        /// <summary>
        /// Flattens the sparse image into one contiguous byte array starting at the lowest address
        /// present (<see cref="Image.BaseAddress"/> for records in ascending order); addresses
        /// never written are 0xFF.
        /// </summary>
        /// <param name="img">The decoded image.</param>
        /// <param name="start">The base address actually used.</param>
        /// <returns>The flattened bytes.</returns>
        public static byte[] ToArray(Image img, out uint start)
        {
            if (img == null) throw new ArgumentNullException("img");
            // An empty image yields start 0 and a zero-length array, matching the BaseAddress of 0
            // that Read sets when there is no data.
            if (img.Bytes.Count == 0) { start = 0; return new byte[0]; }

            start = img.BaseAddress;

            // end becomes the highest address present and start the lowest, which lies below
            // BaseAddress when the records are not in ascending order; the array runs from start
            // to end inclusive.
            uint end = img.BaseAddress;
            foreach (KeyValuePair<uint, byte> kv in img.Bytes)
            {
                if (kv.Key > end) end = kv.Key;
                if (kv.Key < start) start = kv.Key;
            }

            // The length is computed in long so a span near the full 32-bit range cannot overflow
            // before the size check. For example, start 0x10000 and end 0x1FFFF give 0x10000
            // bytes.
            long len = (long)end - start + 1;
            if (len > int.MaxValue) throw new InvalidOperationException("HEX image is larger than 2 GB");

            var data = new byte[len];
            for (int i = 0; i < data.Length; i++) data[i] = 0xFF;
            foreach (KeyValuePair<uint, byte> kv in img.Bytes)
                data[(int)(kv.Key - start)] = kv.Value;

            return data;
        }

        // =========================================================
        //  WRITING  : regenerates a checksum-valid HEX file
        // =========================================================

        /// <summary>Writes the whole byte array as a valid Intel HEX file (with type 04 segment records).</summary>
        /// <param name="path">Where the .ext file will be written.</param>
        /// <param name="baseAddr">Flash address of the first byte of <paramref name="data"/>.</param>
        /// <param name="data">The flash image bytes.</param>
        public static void Write(string path, uint baseAddr, byte[] data)
        {
            if (data == null) throw new ArgumentNullException("data");

            // StreamWriter(path) creates or overwrites the file; the using block flushes and
            // closes it even if a record write throws.
            using (var sw = new StreamWriter(path))
            {
                // currentSeg starts at a value no 16-bit segment can equal, so the very first data
                // record is always preceded by a type 04 record, even for base 0.
                uint currentSeg = 0xFFFFFFFF;
                int i = 0;
                while (i < data.Length)
                {
                    uint addr = baseAddr + (uint)i;
                    int lenThisRecord = Math.Min(16, data.Length - i);

                    // a data record may not cross a 64 KB boundary
                    int room = 0x10000 - (int)(addr & 0xFFFF);
                    // Example: at address 0x1FFF8, room is 0x10000 - 0xFFF8 = 8, so only 8 bytes
                    // are written and the next record starts at 0x20000 under a new type 04
                    // record.
                    if (lenThisRecord > room) lenThisRecord = room;

                    uint seg = addr >> 16;
                    if (seg != currentSeg)
                    {
                        // The type 04 payload is the upper 16 address bits, big-endian, with
                        // address field 0000; Read turns it back into seg << 16.
                        WriteRecord(sw, 0x04, 0x0000, new byte[] { (byte)(seg >> 8), (byte)seg });
                        currentSeg = seg;
                    }

                    var chunk = new byte[lenThisRecord];
                    Array.Copy(data, i, chunk, 0, lenThisRecord);
                    // Only the low 16 bits go in the address field; the upper bits are carried by
                    // the preceding type 04 record.
                    WriteRecord(sw, 0x00, (ushort)(addr & 0xFFFF), chunk);

                    i += lenThisRecord;
                }

                // The EOF record is fixed: count 0, address 0, type 01, checksum FF. An empty data
                // array produces only the EOF line.
                sw.WriteLine(":00000001FF");
            }
        }

        /// <summary>
        /// Writes one HEX record line and its checksum (two's complement of the
        /// sum of every other byte modulo 256) : verified by HexFile.Read when
        /// data is read back.
        /// </summary>
        /// <param name="sw">The output stream.</param>
        /// <param name="type">Record type (00 data, 02, 04, 01).</param>
        /// <param name="offset">Address field.</param>
        /// <param name="payload">The record's data bytes.</param>
        private static void WriteRecord(TextWriter sw, int type, ushort offset, byte[] payload)
        {
            // A null payload is treated as zero data bytes.
            int n = payload == null ? 0 : payload.Length;
            // The byte count field is a single byte, so 255 is the limit; Write itself never
            // passes more than 16.
            if (n > 255) throw new ArgumentOutOfRangeException("payload", "an Intel HEX record carries at most 255 bytes");

            // Record layout before the checksum: byte count, address high byte, address low byte,
            // record type, then the data.
            var rec = new List<byte> { (byte)n, (byte)(offset >> 8), (byte)offset, (byte)type };
            if (payload != null) rec.AddRange(payload);

            int sum = 0;
            foreach (byte b in rec) sum += b;
            // Casting the negated sum to byte keeps its low 8 bits, which is the two's complement.
            // For example, a type 04 record 02 00 00 04 00 01 sums to 7 and gets checksum 0xF9, so
            // the total is 0x100.
            rec.Add((byte)(-sum));

            sw.Write(':');
            // Each byte is written as two uppercase hex digits, the form ParseHex reads back.
            foreach (byte b in rec) sw.Write(b.ToString("X2"));
            sw.WriteLine();
        }

        // =========================================================
        //  HELPERS
        // =========================================================

        /// <summary>Decodes a string of hex digits into bytes (the text after a record's ':').</summary>
        /// <param name="s">Hex digits, even count.</param>
        /// <returns>The decoded bytes.</returns>
        private static byte[] ParseHex(string s)
        {
            if ((s.Length & 1) != 0) throw new FormatException("odd number of hex digits in a record");
            var bytes = new byte[s.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = byte.Parse(s.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return bytes;
        }
    }
}
