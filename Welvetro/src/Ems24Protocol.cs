/*
 * The EMS2.4 service program: its bytes, its sector digest (the same 0x4A digest as EMS2.3), the
 * identity fields of the boot block and of the "v=1;key=value;..." software headers, and the
 * write protocol: the 36 erase blocks and the frames of ping, digest, select, poll, erase and
 * program. Every reply opcode is the command's plus 0x40.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace Welvetro
{
    internal static class Ems24Protocol
    {
        /// <summary>
        /// The service program uploaded to the ECU. It is ECU-side code that is not part of these
        /// sources, so this is a blank placeholder; EcuFamily.LoaderSha256 is its hash.
        /// </summary>
        public static readonly byte[] LoaderBytes = new byte[256];

        public static string Sha256Hex(byte[] data)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        public static byte[] ComputeSectorDigest(byte[] image, int offset) { return Ems23WriteProtocol.ComputeSectorDigest(image, offset); }

        public static readonly byte[] BlankSectorDigest = Ems23WriteProtocol.BlankSectorDigest;

        /// <summary>The unit serial at 8..29 (the layout Ems23SafeWriter.UnitSerial reads), non-printable bytes as '?'.</summary>
        public static string UnitSerial(byte[] img)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = Ems24Scope.SerialAt; i < Ems24Scope.SerialEnd && i < img.Length; i++)
                sb.Append(img[i] < 0x20 || img[i] >= 0x7F ? '?' : (char)img[i]);
            return sb.ToString();
        }

        /// <summary>The first part number (eight digits, P, two digits) in the first 1 KB, or null.</summary>
        public static string HardwareNumber(byte[] boot)
        {
            if (boot == null) return null;
            for (int i = 0; i + Ems22Format.PartNumberLength <= Math.Min(boot.Length, 1024); i++)
            {
                string s = Encoding.ASCII.GetString(boot, i, Ems22Format.PartNumberLength);
                if (Ems22Format.IsPartNumber(s)) return s;
            }
            return null;
        }

        /// <summary>The 1 KB software headers: the start of every code block after the boot block.</summary>
        public static readonly int[] SoftwareHeaderAddrs = HeaderAddrs();

        static int[] HeaderAddrs()
        {
            var a = new List<int>();
            for (int ecu = 0x840000; ecu < 0x1000000; ecu += 0x40000) a.Add(ecu);
            return a.ToArray();
        }

        /// <summary>The header text when head starts with "v=1;", else null; the software (b=),
        /// calibration (a=) and date (d=) fields come out.</summary>
        public static string ParseHeader(byte[] head, out string software, out string calibration, out string date)
        {
            software = HeaderValue(head, "b");
            calibration = HeaderValue(head, "a");
            date = HeaderValue(head, "d");
            return Header(head);
        }

        static string Header(byte[] head)
        {
            if (head == null || head.Length < 4 || head[0] != 'v' || head[1] != '=' || head[2] != '1' || head[3] != ';') return null;
            int n = 0;
            while (n < 1024 && n < head.Length && head[n] >= 32 && head[n] < 127) n++;
            return Encoding.ASCII.GetString(head, 0, n);
        }

        public static string HeaderValue(byte[] head, string key)
        {
            string h = Header(head);
            if (h == null) return null;
            foreach (string part in h.Split(';'))
                if (part.StartsWith(key + "=", StringComparison.Ordinal)) return part.Substring(key.Length + 1);
            return null;
        }

        /// <summary>f=0..4 (no f counts as 0); any other value never gives the software number.</summary>
        public static int HeaderRank(string f)
        {
            int r;
            if (f == null) return 0;
            return int.TryParse(f, out r) && r >= 0 && r <= 4 ? r : -1;
        }

        public static string ChassisNumber(byte[] head) { return HeaderValue(head, "c"); }

        public static string Vin(byte[] head) { return HeaderValue(head, "vin"); }
    }

    internal static class Ems24WriteProtocol
    {
        internal sealed class Block
        {
            public int NN, EcuBase, Size, FileOffset;
        }

        /// <summary>
        /// 32 code blocks of 256 KB (NN 0x00-0x1F, ECU 0x800000-0xFFFFFF, the boot block NN 0 at
        /// 0x800000) and 4 data blocks of 64 KB (NN 0x20-0x23, ECU 0x000000-0x03FFFF), 0x840000
        /// bytes in the file layout: code first, data at 0x800000.
        /// </summary>
        public static readonly Block[] Blocks = BuildBlocks();

        static Block[] BuildBlocks()
        {
            var l = new List<Block>();
            for (int i = 0; i < 32; i++) l.Add(new Block { NN = i, EcuBase = 0x800000 + i * 0x40000, Size = 0x40000, FileOffset = i * 0x40000 });
            for (int i = 0; i < 4; i++) l.Add(new Block { NN = 0x20 + i, EcuBase = i * 0x10000, Size = 0x10000, FileOffset = 0x800000 + i * 0x10000 });
            return l.ToArray();
        }

        public static int FileOffset(int ecuAddr) { return ecuAddr >= 0x800000 ? ecuAddr - 0x800000 : ecuAddr + 0x800000; }

        public static bool SameBytes(byte[] a, byte[] b) { return Checksums.Same(a, b); }

        /// <summary>40 00 ...; the service program answers 80 ...</summary>
        public static byte[] Ping() { return new byte[] { 0x40, 0, 0, 0, 0, 0, 0, 0 }; }

        public static byte[] SectorDigestReq(int ecuAddr) { return Ems23WriteProtocol.SectorDigestRequest(ecuAddr); }

        public static bool SectorDigestAck(byte[] f, int ecuAddr) { return SameBytes(f, Ems23WriteProtocol.SectorDigestAck(ecuAddr)); }

        public static byte[] SelectBlock(int nn) { return new byte[] { 0x49, (byte)nn, 0, 0, 0, 0, 0, 0 }; }

        public static bool SelectAck(byte[] f, int nn) { return f.Length == 8 && f[0] == 0x89 && f[1] == nn; }

        /// <summary>48 00 ...; answered by 88 01 when ready, 88 00 while busy.</summary>
        public static byte[] PollReady() { return new byte[] { 0x48, 0, 0, 0, 0, 0, 0, 0 }; }

        public static bool IsPollReply(byte[] f) { return f.Length == 8 && f[0] == 0x88; }

        public static bool PollIsReady(byte[] f) { return f[1] == 0x01; }

        public static byte[] EraseBlock(int nn) { return new byte[] { 0x48, 0x01, (byte)nn, 0, 0, 0, 0, 0 }; }

        public static bool EraseDone(byte[] f, int nn) { return f.Length == 8 && f[0] == 0x88 && f[1] == 0x01 && f[2] == nn; }

        /// <summary>47, address, length 512; 64 plain 8-byte data frames follow.</summary>
        public static byte[] ProgramHeader(int ecuAddr) { return Ems23WriteProtocol.AddrFrame(0x47, ecuAddr, 512); }

        public static bool ProgramHeaderAck(byte[] f, int ecuAddr) { return SameBytes(f, Ems23WriteProtocol.AddrFrame(0x87, ecuAddr, 512)); }

        /// <summary>87 followed by bytes 1-7 of the last data frame.</summary>
        public static bool ProgramDoneAck(byte[] f, byte[] lastDataFrame)
        {
            byte[] want = (byte[])lastDataFrame.Clone();
            want[0] = 0x87;
            return SameBytes(f, want);
        }
    }
}
