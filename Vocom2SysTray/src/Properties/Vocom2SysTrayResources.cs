using System.Drawing;

namespace Vocom2SysTray.Properties
{
    /// <summary>
    /// The update pictures of the device tiles. Their art is missing, so each is a blank
    /// placeholder of the tile picture's size.
    /// </summary>
    internal class Vocom2SysTrayResources
    {
        internal static Image VocomV1_Update => new Bitmap(68, 60);
        internal static Image VocomV2_Update => new Bitmap(68, 60);
        internal static Image VocomV3_Update => new Bitmap(68, 60);
    }
}
