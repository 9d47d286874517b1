/*
 * What a write takes from the file and what it keeps from the ECU. The data area (EEPROM) is
 * 0x018000..0x01BFFF and 0x020000..0x03FFFF of an EMS2.3 image (0x01C000..0x01FFFF is never
 * written) and the 256 KB at 0x800000 of an EMS2.4 image; the program is everything else.
 */
namespace Welvetro
{
    internal static class WriteScope
    {
        static int[][] DataArea(ChecksumFamily fam)
        {
            return fam == ChecksumFamily.Welvetro
                ? new[] { new[] { 0x018000, 0x4000 }, new[] { 0x020000, 0x20000 } }
                : new[] { new[] { 0x800000, 0x40000 } };
        }

        /// <summary>
        /// The image the ECU holds after the write: Eeprom = the ECU's own bytes with the file's
        /// data area, Micro = the file with the ECU's own data area, Full = the file.
        /// </summary>
        public static byte[] EffectiveImage(WriteMode mode, ChecksumFamily fam, byte[] img, byte[] ecu, out string info)
        {
            byte[] result = (byte[])(mode == WriteMode.Eeprom ? ecu : img).Clone();
            byte[] data = mode == WriteMode.Eeprom ? img : ecu;
            if (mode != WriteMode.Full)
                foreach (int[] r in DataArea(fam)) System.Array.Copy(data, r[0], result, r[0], r[1]);
            info = mode == WriteMode.Eeprom ? "only the data area comes from the file; everything else is this ECU's own"
                : mode == WriteMode.Micro ? "the program comes from the file; the data area is this ECU's own"
                : "everything comes from the file";
            return result;
        }

        public static string Name(WriteMode mode)
        {
            return mode == WriteMode.Eeprom ? "EEPROM (data area only)" : mode == WriteMode.Micro ? "MICRO (program, the ECU keeps its EEPROM)" : "FULL (the whole flash)";
        }

        public static string Short(WriteMode mode)
        {
            return mode == WriteMode.Eeprom ? "EEPROM" : mode == WriteMode.Micro ? "MICRO" : "FULL";
        }
    }
}
