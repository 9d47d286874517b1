/*
 * The EMS2.2 bench read's data: the identity found in the flash, the result of a whole read and
 * the options a read is started with.
 */
namespace Welvetro
{
    /// <summary>Part numbers and VIN of one EMS2.2; ChipOk = the micro answered as an MPC5554.</summary>
    internal sealed class Ems22Identity
    {
        public string Hardware;
        public string Software;
        public string UpdateSoftware;
        public string Vin;
        public bool ChipOk;
    }

    /// <summary>The 0x200000-byte flash image and the 0x400-byte shadow block.</summary>
    internal sealed class Ems22ReadResult
    {
        public byte[] Dtf;
        public byte[] Shadow;
        public Ems22Identity Id { get; set; }
    }

    internal sealed class Ems22Options
    {
        /// <summary>The base path of the files (no extension); null = a new folder under the reads folder.</summary>
        public string OutPath { get; set; }
        public short DeviceId;
        public int Channel;
        /// <summary>The power cycles that catch the boot: OFF for OffSeconds, then OnSeconds of knocking, at most Cycles times.</summary>
        public int OffSeconds = 4, OnSeconds = 10, Cycles = 8;
    }
}
