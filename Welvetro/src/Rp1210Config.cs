/*
 * Plain settings object holding the RP1210 driver path, device id, protocol, CAN ids, message-type
 * choices, framing flags, retry count, buffer sizes and poll interval, with defaults that a loaded
 * profile can override.
 */
using System;

namespace Welvetro
{
    /// <summary>The RP1210 connection profile; Rp1210Setup.LoadProfile sets what config/rp1210.ini names.</summary>
    public sealed class Rp1210Config
    {
        public string DllPath = Rp1210Setup.VocomDllName;
        public short DeviceId = 1;
        public string Protocol = "ISO15765";
        public uint RequestCanId = 0x7E0;
        public uint ResponseCanId = 0x7E8;
        public uint FunctionalCanId = 0x7DF;
        public byte MsgType = 0;
        /// <summary>
        /// Auto-detection tries these in order and writes the first type the ECU answers into
        /// MsgType.
        /// </summary>
        public byte[] MsgTypeCandidates = { 0, 1, 2, 3 };
        public bool EchoEnabled;
        public bool CanIdBigEndian = true;
        public byte ExtAddress;
        public bool IncludePci;
        public bool FilterResponseId = true;
        public bool RawLog;
        public bool QueryVersion;
        public bool InitSequence;
        /// <summary>
        /// A value of zero or less still gives one connect attempt.
        /// </summary>
        public int ConnectAttempts = 3;
        public int TxBufferSize = 8192;
        public int RcvBufferSize = 8192;
        public int PollIntervalMs = 5;
    }
}
