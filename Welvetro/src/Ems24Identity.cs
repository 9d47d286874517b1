/*
 * Holds the printable identity texts of one EMS2.4 image, with lists for upgrades and headers that
 * start empty rather than null.
 */
using System.Collections.Generic;

namespace Welvetro
{
    /// <summary>
    /// The printable identity of one EMS2.4 ECU image.
    /// </summary>
    sealed class Ems24Identity
    {
        public string Serial;
        public string Hardware;
        public string Software;
        public string Chassis;
        public string Vin;
        public List<string> Upgrades = new List<string>();

        public List<string[]> Headers = new List<string[]>();
    }
}
