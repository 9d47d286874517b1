/*
 * The EMS2.3 loader's write protocol: the region windows it erases and writes, the frames it is
 * sent and the replies it gives, and the 8-byte digest it computes over each 2 KB sector
 * (command 0x4A). Every reply opcode is the command's plus 0x40. A frame that carries an address
 * holds it in bytes 1-3 and a length in bytes 4-7, both big-endian.
 */
using System;
using System.Collections.Generic;

namespace Welvetro
{
    internal static class Ems23WriteProtocol
    {
        /// <summary>
        /// The windows the loader erases and writes, as {base, length}; L0 (boot, 16 KB at 0) is
        /// one of them. 0x004000..0x013FFF and 0x01C000..0x01FFFF lie outside every window.
        /// </summary>
        public static readonly int[][] Regions =
        {
            new[] { 0x000000, 0x4000 }, new[] { 0x014000, 0x4000 }, new[] { 0x018000, 0x4000 },
            new[] { 0x020000, 0x10000 }, new[] { 0x030000, 0x10000 }, new[] { 0x040000, 0x20000 },
            new[] { 0x060000, 0x60000 }, new[] { 0x0C0000, 0x40000 }, new[] { 0x100000, 0x80000 },
            new[] { 0x180000, 0x80000 }, new[] { 0x200000, 0x80000 }, new[] { 0x280000, 0x80000 },
            new[] { 0x300000, 0x80000 }, new[] { 0x380000, 0x80000 }
        };

        /// <summary>op, address (bytes 1-3), length (bytes 4-7).</summary>
        public static byte[] AddrFrame(int op, int address, int length)
        {
            return new byte[] { (byte)op, (byte)(address >> 16), (byte)(address >> 8), (byte)address,
                (byte)(length >> 24), (byte)(length >> 16), (byte)(length >> 8), (byte)length };
        }

        public static byte[] SectorDigestRequest(int address) { return AddrFrame(0x4A, address, 2048); }

        /// <summary>The loader's acknowledgement; the 8 digest bytes follow in the next frame.</summary>
        public static byte[] SectorDigestAck(int address) { return AddrFrame(0x8A, address, 2048); }

        /// <summary>One group per window: unlock (49 01) the block at its base; answered by 89 01.</summary>
        public static IEnumerable<byte[][]> RegionLockCommands(int regionIndex)
        {
            int b = Regions[regionIndex][0];
            return new[] { new[] { new byte[] { 0x49, 0x01, (byte)(b >> 16), (byte)(b >> 8), (byte)b, 0, 0, 0 } } };
        }

        /// <summary>Select the window; answered by 40 01 when ready, 40 00 while busy.</summary>
        public static IEnumerable<byte[]> RegionSelectFrames(int regionIndex)
        {
            return new[] { AddrFrame(0x00, Regions[regionIndex][0], Regions[regionIndex][1]) };
        }

        public static byte[] WindowErase(int baseAddr, int length) { return AddrFrame(0x48, baseAddr, length); }

        public static bool WindowEraseDone(byte[] frame, int baseAddr, int length)
        {
            return SameBytes(frame, AddrFrame(0x88, baseAddr, length));
        }

        /// <summary>
        /// Three header frames (program setup 47 01, 47 02, then address and length), then the 512
        /// bytes in 64 plain frames.
        /// </summary>
        public static List<byte[]> ProgramBlock(int address, byte[] payload512)
        {
            var frames = new List<byte[]> { new byte[] { 0x47, 0x01, 0, 0, 0, 0, 0, 0 }, new byte[] { 0x47, 0x02, 0, 0, 0, 0, 0, 0 },
                AddrFrame(0x47, address, payload512.Length) };
            for (int o = 0; o < payload512.Length; o += 8)
            {
                byte[] f = new byte[8];
                Array.Copy(payload512, o, f, 0, 8);
                frames.Add(f);
            }
            return frames;
        }

        public static bool SameBytes(byte[] a, byte[] b) { return Checksums.Same(a, b); }

        public static string ToHex(byte[] frame) { return BitConverter.ToString(frame).Replace('-', ' '); }

        /// <summary>The ECU's digest of the 2 KB at offset: CRC-32D then CRC-32, both big-endian.</summary>
        public static byte[] ComputeSectorDigest(byte[] image, int offset)
        {
            // CRC-32D: reflected polynomial 0xD419CC15 (0xA833982B), start and final XOR all ones.
            uint d = 0xFFFFFFFFu;
            for (int i = offset; i < offset + 2048; i++)
            {
                d ^= image[i];
                for (int k = 0; k < 8; k++) d = (d & 1) != 0 ? (d >> 1) ^ 0xD419CC15u : d >> 1;
            }
            d ^= 0xFFFFFFFFu;
            uint c = Checksums.Crc32(image, offset, 2048);
            return new byte[] { (byte)(d >> 24), (byte)(d >> 16), (byte)(d >> 8), (byte)d,
                (byte)(c >> 24), (byte)(c >> 16), (byte)(c >> 8), (byte)c };
        }

        public static readonly byte[] BlankSectorDigest = ComputeSectorDigest(Blank(), 0);

        static byte[] Blank()
        {
            byte[] s = new byte[2048];
            for (int i = 0; i < s.Length; i++) s[i] = 0xFF;
            return s;
        }

        /// <summary>
        /// Null when a 4 MB image looks writable: boot word, both container CRC-32s, every block
        /// header at its own block and every block self-check pair. Otherwise the first reason.
        /// </summary>
        public static string CheckImageStructure(byte[] image)
        {
            if (image == null || image.Length < FlashMap.Ems23Size) return "the image is shorter than 4 MB";
            if (!Checksums.HasContainerHeader(image)) return "no boot word 01 5A 00 00 at 0x000000";
            // RepairContainer on a copy of the header: a "fixed" note means a stored CRC is wrong.
            byte[] head = new byte[Checksums.ContainerHeader];
            Array.Copy(image, head, head.Length);
            foreach (string n in Checksums.RepairContainer(head))
                if (n.StartsWith("fixed")) return n.Replace("fixed", "wrong");
            List<string> bad = FlashMap.ValidateBlockHeaders(ChecksumFamily.Welvetro, image);
            // With no reference, RepairStructure only reports pairs that disagree.
            bad.AddRange(Checksums.RepairStructure(ChecksumFamily.Welvetro, image));
            return bad.Count > 0 ? bad[0] : null;
        }
    }
}
