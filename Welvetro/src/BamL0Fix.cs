/*
 * Builds two payloads, both placed at Load, from hash-checked binaries in the recovery data
 * folder. ProbePayload puts a table of twenty fixed words, followed by the caller's addresses,
 * after the code. FixPayload puts a 128-byte parameter block after the code, then the first 0x4000
 * bytes of an image. LoadBin reads and verifies each binary, throwing before anything is
 * assembled, and Put writes every word big-endian. Meaning turns a status value into text, and
 * CheckAddrs is a fixed address list that can be passed to ProbePayload.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Collections.Generic;

namespace Welvetro
{
    static class BamL0Fix
    {
        public const uint Load = 0x40008000u;
        const string ProbeSha = "0278ecf437fe7fc073c8fb52dc942ba02ae1313e939fa54ff82bdecf33697b16";
        const string FixSha = "7e2992644dd43053c3b4d81d953525e175bad995aba3047fc58f133727ccfe13";

        /// <summary>
        /// Throws if the file is missing, or if its SHA-256, written as lower-case hex without
        /// dashes, differs from sha.
        /// </summary>
        static byte[] LoadBin(string name, string sha)
        {
            byte[] data = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "recovery", name));
            using (System.Security.Cryptography.SHA256 s = System.Security.Cryptography.SHA256.Create())
            {
                if (BitConverter.ToString(s.ComputeHash(data)).Replace("-", "").ToLowerInvariant() != sha)
                    throw new Exception(name + " does not match the tested code (SHA-256) - refusing.");
            }
            return data;
        }

        /// <summary>
        /// Big-endian store: 0x12345678 at o gives bytes 12 34 56 78 at o..o+3.
        /// </summary>
        static void Put(byte[] b, int o, uint v) { b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v; }

        public static byte[] ProbePayload(uint[] addrs)
        {
            byte[] code = LoadBin("bam_canrep7_code.bin", ProbeSha);
            // Twenty fixed words come first, and the third of them is the address count. The other
            // values are copied through unchanged.
            var words = new List<uint>{0,0,(uint)addrs.Length,0x100000,5,0x80000,0,0,0,0x80000,0x40000,0,0,0,0,0,0,0,0,0};
            words.AddRange(addrs);
            // Pads the table to an even number of words. CheckAddrs' 49 addresses make 69 words,
            // so one 0 is added to reach 70 words, or 280 bytes after the code.
            if (words.Count % 2 == 1) words.Add(0);
            byte[] p = new byte[code.Length + words.Count * 4];
            Array.Copy(code, p, code.Length);
            for (int i = 0; i < words.Count; i++) Put(p, code.Length + i * 4, words[i]);
            return p;
        }

        public static byte[] FixPayload(byte[] image)
        {
            // At least 0x4000 bytes are required, because exactly that many are copied from offset
            // 0.
            if (image == null || image.Length < 0x4000) throw new Exception("image too small");
            // The first word must be exactly 01 5A 00 00. This is stricter than
            // BamProgV3.CheckImage, which looks only at byte 1.
            if (image[0] != 0x01 || image[1] != 0x5A || image[2] != 0 || image[3] != 0)
                throw new Exception("file @0x0 is not an RCHW (015A0000) - refusing.");
            byte[] code = LoadBin("l0fix_code.bin", FixSha);
            byte[] p = new byte[code.Length + 128 + 0x4000];
            Array.Copy(code, p, code.Length);
            int o = code.Length;
            // Word 0 of the block is the SRAM address of the image data (Load + code + 128). It is
            // followed by 0, length 0x4000, 1 and 0x14. Offsets 20, 36, 40 and 88 get fixed
            // values, and every other byte of the 128 stays 0.
            Put(p, o, Load + (uint)code.Length + 128); Put(p, o + 4, 0);
            Put(p, o + 8, 0x4000); Put(p, o + 12, 1); Put(p, o + 16, 0x14);
            Put(p, o + 20, 0x080000); Put(p, o + 36, 0x080000); Put(p, o + 40, 0x40000);
            Put(p, o + 88, 0x4000000);
            Array.Copy(image, 0, p, code.Length + 128, 0x4000);
            // The check also counts 0x10 bytes past the end of the payload, so it leaves a wider
            // margin than the one in BamProgV3.Payload.
            if (Load + p.Length + 0x10 >= 0x4003FFF0L) throw new Exception("payload too large for SRAM");
            return p;
        }

        public static string Meaning(uint s)
        {
            // A value whose top half is 0xEEEE carries a CPU exception number in its low half. For
            // example, 0xEEEE0006 gives "CPU exception #6". This test runs before the switch.
            if ((s & 0xFFFF0000u) == 0xEEEE0000u) return "CPU exception #" + (s & 0xFFFF);
            switch (s)
            {
                case 1: return "stub started but did not finish";
                case 17: return "flash controller busy at start";
                case 18: return "flash controller DONE=0 at start";
                case 19: case 20: return "block locks could not be released";
                case 21: case 22: return "bad parameters (refused)";
                case 33: return "erase did not finish";
                case 34: return "erase failed (PEG=0)";
                case 49: return "L0 not blank after erase";
                case 65: return "program failed (PEG=0)";
                case 66: return "program did not finish";
                case 81: return "verify mismatch";
                case 97: case 100: return "boot word program failed";
                case 98: return "boot word read-back mismatch";
                case 99: return "file word 0x0 is not an RCHW";
            }
            // Any value not listed, 0 included, maps to "unknown".
            return "unknown";
        }

        public static readonly uint[] CheckAddrs = {
            0x040000, 0x040004, 0x040008, 0x04000C, 0x040010, 0x040014, 0x040018, 0x04001C,
            0x060000, 0x060004, 0x060008, 0x06000C, 0x060010, 0x060014, 0x060018, 0x06001C,
            0x200000, 0x200004, 0x200008, 0x20000C, 0x200010, 0x200014, 0x200018, 0x20001C,
            0x080000, 0x0C0000, 0x100000, 0x180000, 0x280000, 0x300000,
            0x014000, 0x014004, 0x014008, 0x01400C, 0x014010, 0x014014, 0x014018, 0x01401C,
            0x018000, 0x018004, 0x018008, 0x01800C,
            0x004000, 0x008000, 0x00C000, 0x010000, 0x01C000, 0x030000,
            0x03FFF8,
        };
    }
}
