/*
 * Computes CRC-32 checksums by folding a byte array through a 256-entry lookup table that each
 * instance builds once.
 */
namespace Garvotia.MelraVia.BuildControl.Utils
{
    /// <summary>
    /// The standard CRC-32 (polynomial 0xEDB88320, as in zip and PNG).
    /// </summary>
    public class Crc32
    {
        readonly uint[] m_table = new uint[256];

        public Crc32()
        {
            for (uint i = 0; i < 256; i++)
            {
                uint entry = i;
                // Each entry is its index shifted right eight times, XORed with the polynomial
                // whenever a 1 bit falls out.
                for (int bit = 0; bit < 8; bit++)
                    entry = (entry & 1) != 0 ? (entry >> 1) ^ 0xEDB88320 : entry >> 1;
                m_table[i] = entry;
            }
        }

        public uint ComputeChecksum(byte[] bytes)
        {
            // Starts at all ones and is inverted at the end, so an empty array gives 0.
            uint crc = 0xFFFFFFFF;
            foreach (byte b in bytes)
                crc = (crc >> 8) ^ m_table[(crc ^ b) & 0xFF];
            return ~crc;
        }
    }
}
