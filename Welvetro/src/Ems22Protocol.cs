/*
 * The frames of the EMS2.2 bench read, all 8 bytes: the boot knock on the 29-bit id 0x112AFFE0 at
 * 250 kbit/s, then on 0x7E0 the start frames (ping, security, chip id, configuration, start) and
 * the reader upload at 250 kbit/s, then the ping, the data request and the 1 KB reads
 * (4B addr32 80 04 00) at 500 kbit/s. Replies come on 0x7E8 with the command's opcode plus 0x40.
 */
namespace Welvetro
{
    internal static class Ems22Protocol
    {
        /// <summary>
        /// The reader uploaded to the ECU, in 8-byte frames. It is ECU-side code that is not part
        /// of these sources, so this is a blank placeholder; EcuFamily.LoaderSha256 is the hash of
        /// the frames end to end.
        /// </summary>
        public static readonly byte[][] UploadFrameList = { new byte[8], new byte[8], new byte[8], new byte[8] };

        public static byte[] BootKnock() { return new byte[] { 0x4F, 0, 0, 0, 0, 0, 0, 0 }; }
        public static byte[] Ping() { return new byte[] { 0x40, 0, 0, 0, 0, 0, 0, 0 }; }
        public static byte[] ChipIdReq() { return new byte[] { 0x41, 0, 0, 0, 0, 0, 0, 0 }; }
        public static byte[] ReadCfgTd() { return new byte[] { 0x42, 0, 0, 0, 0, 0, 0, 0 }; }
        public static byte[] ReadStartTd() { return new byte[] { 0x43, 0, 0, 0, 0, 0, 0, 0 }; }
        public static byte[] SecReq() { return new byte[] { 0x44, 0, 0, 0, 0, 0, 0, 0 }; }
        public static byte[] DataReq() { return new byte[] { 0x45, 0, 0, 0, 0, 0, 0, 0 }; }
    }

    internal static class Ems22Fmt
    {
        public static string Bytes(byte[] d) { return Ems23WriteProtocol.ToHex(d); }
    }
}
