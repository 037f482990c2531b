/*
 * Converts single Intel hex records between text and fields. Parse fills the public type, address
 * and data fields from a line, and the Make methods set those same fields and then call MakeLine
 * to render them, so an instance holds only the most recent record and each call overwrites it.
 * Both directions use the same checksum: the low byte of the sum of count, address bytes, type and
 * data, which the record's final byte brings to zero.
 */
namespace OtaFileCreate
{
    class IntelHex
    {
        /// <summary>
        /// Numeric values are the record type codes; LINE_TYPE_BAD marks the absence of a valid
        /// record.
        /// </summary>
        public enum LineType { LINE_TYPE_DATA = 0, LINE_TYPE_END = 1, LINE_TYPE_HIGH_WORD24 = 2, LINE_TYPE_ENTRY16 = 3, LINE_TYPE_HIGH_WORD32 = 4, LINE_TYPE_ENTRY32 = 5, LINE_TYPE_BAD = 255};
        public LineType type;
        public ushort address;
        public byte[] data;
        /// <summary>
        /// Error flag that ReadHex8 sets and Parse checks after each field.
        /// </summary>
        bool isProblem;

        public IntelHex()
        {
            isProblem = true;
            type = LineType.LINE_TYPE_BAD;
            address = 0;
            data = null;
        }
        /// <summary>
        /// Returns true only for a well-formed record, skipping any text before the ':'; on failure
        /// data is null, address 0 and type BAD.
        /// </summary>
        public bool Parse(string line)
        {
            // Find the start of the line.
            int i = 0;
            byte length;
            byte checksum;

            type = LineType.LINE_TYPE_BAD;
            address = 0;
            data = null;
            isProblem = false;

            while (i < line.Length && line[i] != ':')
            {
                i++;
            }
            if (i >= line.Length)
            {
                return false;
            }
            i++;

            length = ReadHex8(line, i);
            if (isProblem == true)
            {
                return false;
            }

            if (length > 0)
            {
                data = new byte[length];
            }
            // The checksum accumulates in a byte, so it wraps modulo 256.
            checksum = length;
            i += 2;

            address = ReadHex16(line, i);
            if (isProblem == true)
            {
                data = null;
                return false;
            }
            // Adds both address bytes, e.g. for 0x1234, 0x1234 + 0x12 = 0x1246, whose low byte
            // 0x46 equals 0x34 + 0x12.
            checksum += (byte)(address + (address >> 8));
            i += 4;

            type = (LineType)ReadHex8(line, i);
            if (isProblem == true)
            {
                data = null;
                address = 0;
                type = LineType.LINE_TYPE_BAD;
                return false;
            }
            checksum += (byte)type;
            i += 2;

            // A line shorter than the declared length fails in ReadHex8; characters after the
            // checksum are not examined.
            for (byte j = 0; j < length && isProblem == false; j++)
            {
                data[j] = ReadHex8(line, i);
                checksum += data[j];
                i += 2;
            }
            if (isProblem == true)
            {
                data = null;
                type = LineType.LINE_TYPE_BAD;
                address = 0;
                return false;
            }

            // Adding the checksum byte must bring the sum to zero, e.g. for ':0100000041BE' the
            // fields sum to 0x42 and 0x42 + 0xBE = 0x100, low byte 0.
            checksum += ReadHex8(line, i);
            if (isProblem == true || checksum != 0)
            {
                data = null;
                type = LineType.LINE_TYPE_BAD;
                address = 0;
                return false;
            }

            // Hey, we read a line!
            return true;
        }
        /// <summary>
        /// Builds a data record from the first byteCount bytes of Data at the 16-bit Address,
        /// returning an empty string when byteCount exceeds the bytes available.
        /// </summary>
        public string MakeData(ushort Address, byte[] Data, byte byteCount)
        {
            if(Data == null)
            {
                if(byteCount != 0)
                {
                    return "";
                }
            }
            else
            {
                if(byteCount > Data.Length)
                {
                    return "";
                }

                // A shorter count copies only the prefix, because MakeLine takes the record length
                // from data.Length.
                if(byteCount < Data.Length)
                {
                    data = new byte[byteCount];
                    for(byte i = 0; i < byteCount; i++)
                    {
                        data[i] = Data[i];
                    }
                }
                else
                {
                    data = Data;
                }
            }
            type = LineType.LINE_TYPE_DATA;
            address = Address;
            
            return MakeLine();
        }
        public string MakeEnd()
        {
            type = LineType.LINE_TYPE_END;
            data = null;
            address = 0;
            return MakeLine();
        }
        /// <summary>
        /// Record type 4 sets the upper 16 bits of later data addresses; the word goes out
        /// big-endian, e.g. 0x0042 becomes data 00 42.
        /// </summary>
        public string MakeHighWord(ushort highAddress)
        {
            type = LineType.LINE_TYPE_HIGH_WORD32;
            address = 0;
            data = new byte[2];
            data[0] = (byte)(highAddress >> 8);
            data[1] = (byte)highAddress;

            return MakeLine();
        }
        /// <summary>
        /// Record type 5 carries a 32-bit start address, most significant byte first.
        /// </summary>
        public string MakeEntry(uint execAddress)
        {
            type = LineType.LINE_TYPE_ENTRY32;
            address = 0;
            data = new byte[4];
            data[0] = (byte)(execAddress >> 24);
            data[1] = (byte)(execAddress >> 16);
            data[2] = (byte)(execAddress >> 8);
            data[3] = (byte)execAddress;

            return MakeLine();
        }
        /// <summary>
        /// Renders the current fields as ':' then count, address, type, data and checksum in
        /// uppercase hex, e.g. MakeEnd gives ':00000001FF'; types 2 and 3 and BAD give an empty
        /// string.
        /// </summary>
        public string MakeLine()
        {
            string line = ":";
            byte count = data == null ? (byte)0 : (byte)data.Length;
            byte checksum; 

            if(type != LineType.LINE_TYPE_DATA && type != LineType.LINE_TYPE_END && type != LineType.LINE_TYPE_ENTRY32 && type != LineType.LINE_TYPE_HIGH_WORD32)
            {
                return "";
            }
            isProblem = false;

            line += MakeHex8(count);
            checksum = count;

            line += MakeHex16(address);
            checksum += (byte)(address + (address >> 8));

            line += MakeHex8((byte)type);
            checksum += (byte)type;

            for(byte i = 0; i < count; i++)
            {
                line += MakeHex8(data[i]);
                checksum += data[i];
            }

            // The two's complement of the sum makes the record total zero, e.g. sum 0x42 gives
            // 0xBE.
            line += MakeHex8((byte)-checksum);

            return line;
        }
        string MakeHex8(byte number)
        {
            return number.ToString("X2");
        }
        string MakeHex16(ushort number)
        {
            return number.ToString("X4");
        }
        /// <summary>
        /// Reads two hex digits of either case at offset; a short line or a non-hex character sets
        /// isProblem and returns 0.
        /// </summary>
        byte ReadHex8(string line, int offset)
        {
            byte number = 0;

            if (offset + 2 > line.Length)
            {
                isProblem = true;
                return 0;
            }

            for (int i = 0; i < 2; i++)
            {
                number <<= 4;
                if (line[offset] >= '0' && line[offset] <= '9')
                {
                    number += (byte)(line[offset] - '0');
                }
                else if (line[offset] >= 'a' && line[offset] <= 'f')
                {
                    number += (byte)(line[offset] + 10 - 'a');
                }
                else if (line[offset] >= 'A' && line[offset] <= 'F')
                {
                    number += (byte)(line[offset] + 10 - 'A');
                }
                else
                {
                    isProblem = true;
                    return 0;
                }
                offset++;
            }

            return number;
        }
        ushort ReadHex16(string line, int offset)
        {
            // High byte first, as address fields appear in records; an error in either half leaves
            // isProblem set for the caller.
            return (ushort)((ReadHex8(line, offset) << 8) + ReadHex8(line, offset + 2));
        }
    }
}
