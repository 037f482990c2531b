/*
 * Holds the descriptor for an application image (start address, size, image type, three-byte
 * version and CRC) and packs it into a fixed 16-byte record with GetBinary, which the program
 * writes at the front of the OTA file and at the descriptor-block address in the hex output.
 */
using System;

namespace OtaFileCreate
{
    class Header
    {
        /// <summary>
        /// Each type is stored as its numeric value in one byte of the record, e.g. SOLAR becomes
        /// byte 8 = 90.
        /// </summary>
        public enum ImageType {DAQ = 45, CTL = 60, PWR = 78, SOLAR = 90};
        public uint StartAddress;
        public uint SizeInBytes;
        public ImageType Type;
        /// <summary>
        /// Always three bytes (major, minor, patch), allocated in the constructor and filled by
        /// SetVersion.
        /// </summary>
        byte[] Version;
        public uint CRC32;

        public Header()
        {
            Version = new byte[3];
        }

        public void SetVersion(byte major, byte minor, byte patch)
        {
            Version[0] = major;
            Version[1] = minor;
            Version[2] = patch;
        }
        public byte[] GetBinary()
        {
            // Layout: bytes 0-3 start address, 4-7 size, 8 type, 9-11 version, 12-15 CRC, with
            // multi-byte fields least significant byte first, e.g. StartAddress 0x420000 gives 00
            // 00 42 00.
            byte[] data = new byte[16];
            data[0]  = (byte)(StartAddress);
            data[1]  = (byte)(StartAddress >> 8);
            data[2]  = (byte)(StartAddress >> 16);
            data[3]  = (byte)(StartAddress >> 24);
            data[4]  = (byte)(SizeInBytes);
            data[5]  = (byte)(SizeInBytes >> 8);
            data[6]  = (byte)(SizeInBytes >> 16);
            data[7]  = (byte)(SizeInBytes >> 24);
            data[8]  = (byte)(Type);
            data[9]  = Version[0];
            data[10] = Version[1];
            data[11] = Version[2];
            data[12] = (byte)(CRC32);
            data[13] = (byte)(CRC32 >> 8);
            data[14] = (byte)(CRC32 >> 16);
            data[15] = (byte)(CRC32 >> 24);

            return data;
        }
    }
}
