/*
 * The security-access key for a seed (KWP/UDS service 27): the plainest function, the seed's
 * complement, sent little-endian like the seed arrives.
 */
namespace Welvetro
{
    internal static class SeedKey
    {
        public static uint SeedToKey(uint seed) { return ~seed; }

        public static byte[] KeyToBytes(uint key)
        {
            return new byte[] { (byte)key, (byte)(key >> 8), (byte)(key >> 16), (byte)(key >> 24) };
        }
    }
}
