/*
 * Loads SHA-256-pinned binaries from the recovery folder, checks a flash image, and packs code
 * plus big-endian parameter words into one payload that is placed at Load. Code, ProbeCode and
 * Probe2Code each read a file, hash it and throw on a mismatch, so no payload is ever built from
 * an unverified binary. Payload calls Code itself, then appends eight words and a 0x20000-byte
 * slice of the image. ProbePayload takes code the caller has already loaded and appends four
 * words. CheckImage stands alone and returns an error text, or null when the image passes.
 */
using System;
using System.Windows.Forms;
using System.IO;

namespace Welvetro
{
    static class BamProgV3
    {
        /// <summary>
        /// SRAM address the payload is placed at. Payload uses it to work out where its image slice
        /// lands and to check the total size.
        /// </summary>
        public const uint Load = 0x40001000u;
        public const string CodeSha256 = "529c645a4f1298fae922ab69f353562a1e89f3e812957131745929902464a59a";
        public const string ProbeSha256 = "806868578ae6bcc0f68fa1037b9a7b0d5dae785ebb11a4d6ef7abc0e18325794";
        public const string Probe2Sha256 = "4c87a230969b34699cc865fe3767e8300d26cf56d1ebbc49bee3b83fcef2a87d";

        public static byte[] Code()
        {
            byte[] data = File.ReadAllBytes(RecoveryPaths.BamProgV3CodePath);
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
            {
                // BitConverter gives "AB-CD-..." text, so the dashes are stripped and the letters
                // lowered before comparing with the lower-case constant. Any change of even one
                // byte makes the call throw.
                string hex = BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
                if (hex != CodeSha256) throw new Exception("bam_prog_v3_code.bin does not match the tested code (SHA-256) - refusing.");
            }
            return data;
        }

        public static string CheckImage(byte[] f)
        {
            // Only these two exact sizes are accepted. A null array returns the size message
            // instead of throwing.
            if (f == null || (f.Length != 0x400000 && f.Length != 0x408000)) return "size must be 0x400000 or 0x408000 (an _IntFl file)";
            // Byte 1 of an RCHW location holds the boot ID, and location 0 must have it.
            if (f[1] != 0x5A) return "no valid RCHW (boot ID 0x5A) at 0x0";
            foreach (uint o in RchwLocations)
            {
                // Only location 0 may be bootable. Any other listed location with 0x5A at offset
                // +1 is rejected, which is why entry 0 is skipped.
                if (o != 0 && f[o + 1] == 0x5A) return "another RCHW location (0x" + o.ToString("X5") + ") also holds boot ID 0x5A";
            }
            // The start address is the big-endian word at offset 4. Bytes 00 02 00 00 give
            // 0x00020000, which passes. Bytes 00 40 00 00 give 0x00400000, which fails.
            uint start = ((uint)f[4] << 24) | ((uint)f[5] << 16) | ((uint)f[6] << 8) | f[7];
            if (start >= 0x400000) return "application start address 0x" + start.ToString("X8") + " is outside the flash";
            return null;
        }

        public static byte[] ProbeCode()
        {
            byte[] data = File.ReadAllBytes(RecoveryPaths.BamProbeCodePath);
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
            {
                string hex = BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
                if (hex != ProbeSha256) throw new Exception("bam_probe_code.bin does not match the tested probe (SHA-256) - refusing.");
            }
            return data;
        }

        public static byte[] Probe2Code()
        {
            byte[] data = File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(RecoveryPaths.BamProbeCodePath), "bam_probe2_code.bin"));
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
            {
                string hex = BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
                if (hex != Probe2Sha256) throw new Exception("bam_probe2_code.bin does not match the tested probe (SHA-256) - refusing.");
            }
            return data;
        }

        /// <summary>
        /// Appends start, len, expected and a zero word, each big-endian, directly after the code.
        /// With 100 bytes of code, start lands at 100..103 and the zero word at 112..115, for 116
        /// bytes in all.
        /// </summary>
        public static byte[] ProbePayload(byte[] code, uint start, uint len, uint expected)
        {
            byte[] payload = new byte[code.Length + 16];
            Array.Copy(code, payload, code.Length);
            uint[] w = new uint[] { start, len, expected, 0u };
            for (int i = 0; i < 4; i++)
            {
                int o = code.Length + i * 4;
                payload[o] = (byte)(w[i] >> 24); payload[o + 1] = (byte)(w[i] >> 16);
                payload[o + 2] = (byte)(w[i] >> 8); payload[o + 3] = (byte)w[i];
            }
            return payload;
        }

        /// <summary>
        /// Reflected CRC-32 with polynomial 0xEDB88320, computed bit by bit over d[off..off+len),
        /// with the value inverted at the start and at the end. A len of 0 returns 0.
        /// </summary>
        public static uint Crc32(byte[] d, int off, int len)
        {
            uint c = 0xFFFFFFFFu;
            for (int i = 0; i < len; i++)
            {
                c ^= d[off + i];
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? (c >> 1) ^ 0xEDB88320u : c >> 1;
            }
            return ~c;
        }

        public static byte[] Payload(byte[] image, uint dst, bool rchwLast)
        {
            byte[] code = Code();
            // base_ is the SRAM address of the image slice, which follows the code and the 32
            // bytes of parameter words.
            uint base_ = Load + (uint)code.Length + 32u;
            uint program = 0u, sha = 0u, crc = 0u;
            // With rchwLast, program, sha and crc are set, and the CRC always covers image bytes
            // 0x20000..0x3FFFF whatever dst is. Otherwise all three stay 0.
            if (rchwLast) { program = 0x20000; sha = 0x20000; crc = Crc32(image, 0x20000, 0x20000); }
            // The eight words, in order: base_, dst, length 0x20000, the rchwLast flag, program,
            // sha, crc, 0.
            uint[] w = new uint[] { base_, dst, 0x20000, rchwLast ? 1u : 0u, program, sha, crc, 0u };
            byte[] payload = new byte[code.Length + 32 + 0x20000];
            Array.Copy(code, payload, code.Length);
            for (int i = 0; i < 8; i++)
            {
                int o = code.Length + i * 4;
                payload[o] = (byte)(w[i] >> 24); payload[o + 1] = (byte)(w[i] >> 16);
                payload[o + 2] = (byte)(w[i] >> 8); payload[o + 3] = (byte)w[i];
            }
            // Copies 0x20000 bytes of the image starting at dst. If dst + 0x20000 runs past the
            // image, Array.Copy throws ArgumentException.
            Array.Copy(image, (int)dst, payload, code.Length + 32, 0x20000);
            // The size check runs after the payload is built. For example, 0x1000 bytes of code
            // give 0x40001000 + 0x1000 + 32 + 0x20000 = 0x40022020, which is under 0x4003FFF0.
            if (Load + payload.Length >= 0x4003FFF0L) throw new Exception("payload too large for SRAM (RM 8.5.5.4 limit 0x4003FFF0)");
            return payload;
        }

        /// <summary>
        /// The offsets CheckImage inspects for a boot ID. All of them lie below 0x400000, so
        /// reading offset +1 stays inside either accepted size.
        /// </summary>
        public static readonly uint[] RchwLocations = { 0x000000, 0x004000, 0x010000, 0x01C000, 0x020000, 0x030000 };
    }
}
