/*
 * The small types the rest of the program shares: ECU generations and areas, write modes, the
 * link interfaces the writers and readers talk through, and the exceptions they throw.
 */
using System;

namespace Welvetro
{
    /// <summary>ECU generation. Welvetro is EMS2.3.</summary>
    public enum EcuFamilyId { Unknown, Ems22, Welvetro, Ems24 }

    /// <summary>What a read or write covers: the whole ECU, the program (Micro), the data flash (EEPROM) or the tuning part.</summary>
    public enum EcuArea { Ecu, Micro, Eeprom, Tuning }

    /// <summary>EMS2.4 areas. Program names the same area as Micro (the 8 MB program file).</summary>
    internal enum Ems24Area { Micro, Eeprom, All, Program = Micro }

    internal enum Ems24FileProblem { None, WrongSize, MpcTailNotBlank, CodeOnlyNeedsMicro, DataOnlyNeedsEeprom }

    internal enum Ems24BootProblem { BootWord, Entry, Banner, Serial, CalibCrc, HeaderCrc, TdPlaceholder, BootCode, BootBlockData, IdentityIncomplete }

    /// <summary>EMS2.3 write: the data flash only, the program only, or the whole flash.</summary>
    internal enum WriteMode { Eeprom, Micro, Full }

    /// <summary>Block table and digest: Welvetro is EMS2.3.</summary>
    public enum ChecksumFamily { Welvetro, Ems24 }

    /// <summary>How the first 16 KB (L0) of an EMS2.3 write is treated.</summary>
    public enum L0Mode { Strict, KeepEcuL0, CloneFileL0 }

    public interface IEcuTransport : IDisposable
    {
        void Connect();
        bool IsConnected { get; }
        void Send(byte[] frame);
        byte[] Receive(int timeoutMs);
    }

    /// <summary>Marks a transport that also reaches ECUs by functional (broadcast) UDS.</summary>
    public interface IFunctionalUds { }

    public interface ILegacyLink : IDisposable
    {
        void Connect(string protocol);
        void Send(byte[] packet);
        byte[] Receive(int timeoutMs);
    }

    /// <summary>An RP1210 driver in managed code, bound by Rp1210Native's fake constructor.</summary>
    internal interface IRp1210Fake
    {
        short ClientConnect(short deviceId, string protocol);
        short ClientDisconnect(short clientId);
        short SendMessage(short clientId, byte[] msg, short size);
        short ReadMessage(short clientId, byte[] buf, short size);
        short SendCommand(short cmd, short clientId, byte[] data, short size);
    }

    internal interface IEms22Link
    {
        int Baud { get; }
        double NowMs { get; }
        void Open(int baud);
        void Reopen();
        void Close();
        bool TrySend(uint id, byte[] data8);
        /// <summary>The next frame on id within timeoutMs, or null.</summary>
        byte[] Receive(uint id, int timeoutMs);
        string Summary();
    }

    internal interface IEms22EchoLink
    {
        bool EchoOn { get; set; }
        bool EchoActive { get; }
    }

    internal interface IEms22Power
    {
        void Off(int seconds, int cycle, int cycles);
        void On(int holdSeconds, int cycle, int cycles);
        void Caught();
        void NotCaught(int cycle, int cycles);
        void Finished(bool ok);
    }

    internal interface IEms23Link
    {
        void Send(uint id, byte[] frame);
        /// <summary>The next frame on id within timeoutMs, or null.</summary>
        byte[] Receive(uint id, int timeoutMs);
    }

    internal interface IEms24Link
    {
        void Send(byte[] frame);
        /// <summary>One frame, or null on timeout.</summary>
        byte[] Receive(int timeoutMs);
    }

    internal interface IEms24LinkRecovery
    {
        bool TryRecoverLink();
    }

    /// <summary>Bench power switch; Set returns null when it worked, else the error text.</summary>
    internal interface IBenchPower
    {
        string Name { get; }
        int OffMs { get; }
        string Set(bool ecuOn);
    }

    internal sealed class Ems23WriteException : Exception
    {
        public Ems23WriteException(string message) : base(message) { }
    }

    internal sealed class Ems24WriteException : Exception
    {
        public Ems24WriteException(string message) : base(message) { }
        public Ems24WriteException(string message, bool bootBlockIncomplete) : base(message) { BootBlockIncomplete = bootBlockIncomplete; }
        public bool BootBlockIncomplete { get; private set; }
    }

    internal sealed class Ems22GuardException : Exception
    {
        public Ems22GuardException(string message) : base(message) { }
    }

    public sealed class Rp1210ConnectException : Exception
    {
        public Rp1210ConnectException(short code, string driverMessage, string dllPath, short deviceId, string message) : base(message)
        {
            Code = code;
            DriverMessage = driverMessage ?? "";
            DllPath = dllPath;
            DeviceId = deviceId;
        }
        public short Code { get; private set; }
        public string DriverMessage { get; private set; }
        public string DllPath { get; private set; }
        public short DeviceId { get; private set; }
    }
}
