/*
 * Computes the usual reflected CRC-32 across as many AddValues calls as needed; Value reads the
 * finished checksum without ending the run.
 */
namespace OtaFileCreate
{
    class CRC32
    {
        uint Remainder = 0xFFFFFFFF;

        public void AddValues(byte[] data, uint count)
        {
            for (uint i = 0; i < count; i++)
            {
                Remainder ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    // Shifts one bit out per pass and XORs in the reflected polynomial when the
                    // dropped bit was 1.
                    Remainder = (Remainder & 1) != 0 ? (Remainder >> 1) ^ 0xEDB88320 : Remainder >> 1;
                }
            }
        }
        public uint Value { get { return ~Remainder; } }
    }
}
