/*
 * The EMS2.3 loader uploaded to the ECU before a read or write. It is ECU-side code that is not
 * part of these sources, so this is a blank placeholder; EcuFamily.LoaderSha256 is its hash.
 */
namespace Welvetro
{
    internal static class Loader831
    {
        public static readonly byte[] Bytes = new byte[256];
    }
}
