/*
 * Presents a .bin or Intel hex file as a flat stream of bytes read in order through Read. A binary
 * file is read by seeking to a running offset. A hex file is parsed line by line with IntelHex,
 * and its data records are appended to a staging buffer that Read drains from the front. Address
 * records are tracked so that a jump in address between records marks the file as a problem rather
 * than being filled in. For hex input the constructor first reads the whole file to learn its data
 * length, then reopens it so the first Read starts at the beginning.
 */
using System;
using System.IO;

namespace OtaFileCreate
{
    class InputFile
    {
        /// <summary>
        /// Capacity of HexBuffer in bytes: 68 * 16 = 1088.
        /// </summary>
        const uint bufferSize = 68 * 16;
        FileStream BinaryFile = null;
        StreamReader HexFile = null;
        /// <summary>
        /// Set true by the constructor until a file opens, and by any hex parse or
        /// address-continuity error; once set, AddNextLine stops reading lines.
        /// </summary>
        bool isProblem;
        /// <summary>
        /// For binary input, the file offset of the next Read; for hex input, the full 32-bit
        /// address expected for the next data record, built from the high-word record and the
        /// 16-bit record address.
        /// </summary>
        uint LastAddress;
        byte[] HexBuffer = null;
        uint BytesInBuffer = 0;
        IntelHex HexFormat;
        uint LineCount;
        /// <summary>
        /// Both flags stay true until the first extended-address or data record is seen, so that
        /// record sets LastAddress instead of being checked against it.
        /// </summary>
        bool IsNewHighAddress;
        bool IsNewLowAddress;
        /// <summary>
        /// Number of data bytes: the byte length for .bin, the sum of data-record bytes for .hex.
        /// </summary>
        uint FileLength = 0;

        public InputFile(string fileName)
        {
            // Starts as a problem so a name ending in neither .bin nor .hex, or a failed open,
            // leaves isOK false.
            isProblem = true;

            if (fileName.Substring(fileName.Length - 4) == ".bin")
            {
                try
                {
                    BinaryFile = new FileStream(fileName, FileMode.Open);
                }
                catch (Exception e)
                {
                    Console.WriteLine("The file '" + fileName + "' could not be opened due to '" + e.ToString());
                    BinaryFile = null;
                    return;
                }
                FileLength = (uint)BinaryFile.Length;
                isProblem = false;

            }

            if (fileName.Substring(fileName.Length - 4) == ".hex")
            {
                try
                {
                    HexFile = new StreamReader(fileName);
                }
                catch (Exception e)
                {
                    Console.WriteLine("The file '" + fileName + "' could not be opened due to '" + e.ToString());
                    HexFile = null;
                    return;
                }
                HexBuffer = new byte[bufferSize];
                BytesInBuffer = 0;
                isProblem = false;
                HexFormat = new IntelHex();
                LineCount = 0;
                LastAddress = 0;
                IsNewHighAddress = true;
                IsNewLowAddress = true;
                
                // Length pass: Read with a 1024-byte scratch array until a short read, summing the
                // bytes, e.g. 2500 data bytes give reads of 1024, 1024 and 452 and FileLength
                // 2500.
                byte[] junk = new byte[1024];
                uint amtRead;
                do
                {
                    amtRead = Read(1024, junk);
                    FileLength += amtRead;
                } while (amtRead == 1024);
                // A well-formed hex file reaches its end record, where AddNextLine calls Close and
                // sets HexFile to null; if HexFile is still open or a problem was found, the file
                // lacked an end record or had bad lines and is rejected.
                if (HexFile == null && isProblem == false)
                {
                    // Open it again so that we read the whole thing from the start.
                    try
                    {
                        HexFile = new StreamReader(fileName);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("The file '" + fileName + "' could not be opened due to '" + e.ToString());
                        HexFile = null;
                        isProblem = true;
                        return;
                    }
                    // Staging state is reset so the reopened file is read from its first line into
                    // an empty buffer.
                    BytesInBuffer = 0;
                    LineCount = 0;
                }
                else
                {
                    isProblem = true;
                    Close();
                    return;
                }
            }

            // Reset these even with the Hex file re-open.
            LastAddress = 0;
            // For the reopened hex file this lets the first records set LastAddress afresh; for
            // binary input LastAddress is the read offset and starts at zero.
            IsNewHighAddress = true;
            IsNewLowAddress = true;
        }
        public bool isOK
        {
            get {
                return isProblem ? false : true;
            }
        }
        /// <summary>
        /// The data length computed by the constructor, not the number of bytes still unread.
        /// </summary>
        public uint Length { get { return FileLength; } }
        /// <summary>
        /// Closes whichever stream is open and nulls it, so it can be called repeatedly;
        /// AddNextLine also calls it on the end record.
        /// </summary>
        public void Close()
        {
            if (BinaryFile != null)
            {
                BinaryFile.Close();
                BinaryFile = null;
            }
            if (HexFile != null)
            {
                HexFile.Close();
                HexFile = null;
            }
        }
        /// <summary>
        /// Copies up to byteCount bytes into data from index 0 and returns the count; a return
        /// below byteCount means the input is exhausted or reading stopped on an error, and data
        /// must hold at least byteCount bytes.
        /// </summary>
        public uint Read(uint byteCount, byte[] data)
        {
            uint amountCopied = 0;
            if (BinaryFile != null)
            {
                // Seeking to LastAddress each call keeps reads sequential from the stored offset.
                BinaryFile.Seek(LastAddress, SeekOrigin.Begin);
                amountCopied = (uint)BinaryFile.Read(data, 0, (int)byteCount);
                LastAddress += amountCopied;
                return amountCopied;
            }

            // Neither stream is open, e.g. after the hex end record closed the reader.
            if (HexFile == null)
            {
                // If we don't have either :(
                return 0;
            }

            // Pull parsed lines into HexBuffer until enough bytes are staged or AddNextLine yields
            // nothing (end record, end of stream or error).
            while(BytesInBuffer < byteCount && AddNextLine() != 0)
            {
            }
            // With 40 bytes staged and a request for 16, 16 are copied out and the other 24 move
            // to the front of the buffer for the next call.
            amountCopied = BytesInBuffer < byteCount ? BytesInBuffer : byteCount;

            // Copy the data out.
            for (uint i = 0; i < amountCopied; i++)
            {
                data[i] = HexBuffer[i];
            }
            // Move the rest of the data in the Hex buffer forward.
            for (uint j = 0; j < BytesInBuffer - amountCopied; j++)
            {
                HexBuffer[j] = HexBuffer[amountCopied + j];
            }
            // Reduce the amount of data in the Hex buffer now that we copied out data.
            BytesInBuffer -= amountCopied;

            return amountCopied;
        }
        /// <summary>
        /// Reads lines until one data record adds bytes and returns that count, or returns 0 when
        /// the stream ends, the end record closes it, or a parse error is flagged; blank lines and
        /// extended-address records add nothing and the loop continues, and other record types are
        /// parsed but ignored.
        /// </summary>
        private uint AddNextLine()
        {
            uint amountBytesAdded = 0;
            string line;

            while(amountBytesAdded == 0 && isProblem == false && HexFile != null)
            {
                line = HexFile.ReadLine();
                LineCount++;

                if(line == null)
                {
                    Console.WriteLine("Unexpected end of file found at line " + LineCount.ToString());
                    // Leaves HexFile open, which the constructor's length pass treats as a bad
                    // file.
                    break;
                }

                if(line == "")
                {
                    continue;
                }

                if(HexFormat.Parse(line) == false)
                {
                    Console.WriteLine("Line " + LineCount.ToString() + " was not in Intel Hex format.");
                    isProblem = true;
                    continue;
                }
                
                switch(HexFormat.type)
                {
                    case IntelHex.LineType.LINE_TYPE_DATA:
                        {
                            amountBytesAdded = (uint)(HexFormat.data == null ? 0 : HexFormat.data.Length);
                            for(uint i = 0; i < amountBytesAdded; i++)
                            {
                                HexBuffer[BytesInBuffer + i] = HexFormat.data[i];
                            }
                            // The first data record keeps the upper 16 bits set by any earlier
                            // high-word record and takes its lower 16 bits from the record, e.g.
                            // high word 0x0042 and record address 0x0000 give 0x00420000.
                            if (IsNewLowAddress == true)
                            {
                                // We're just getting started with this file.  Use the address here.
                                // The new address must have the previous upper 16 bits from HIGH_WORD lines.
                                LastAddress = (LastAddress & 0xffff0000) | HexFormat.address;
                                IsNewLowAddress = false;
                                IsNewHighAddress = false;
                            }
                            else if (HexFormat.address != (ushort)LastAddress)
                            {
                                Console.WriteLine("New address specified a gap at line " + LineCount.ToString());
                                isProblem = true;
                            }
                            BytesInBuffer += amountBytesAdded;
                            LastAddress += amountBytesAdded;
                            break;
                        }
                    case IntelHex.LineType.LINE_TYPE_HIGH_WORD32:
                        {
                            if(HexFormat.data != null && HexFormat.data.Length == 2)
                            {
                                // The extended linear address record carries the upper address
                                // word big-endian, e.g. data 00 42 gives 0x0042.
                                ushort address16 = (ushort)(HexFormat.data[0] << 8 | HexFormat.data[1]);
                                // After the first, a high word is accepted only if it equals the
                                // upper half LastAddress has reached by counting data bytes, e.g.
                                // data ending just below 0x00430000 makes 0x0043 a continuation.
                                if (IsNewHighAddress == true)
                                {
                                    // First time.
                                    LastAddress = ((uint)address16) << 16;
                                    IsNewHighAddress = false;
                                }
                                else
                                {
                                    // Check that the address is a continuation.
                                    if (address16 != (ushort)(LastAddress >> 16))
                                    {
                                        Console.WriteLine("New address specified a gap at line " + LineCount.ToString());
                                        isProblem = true;
                                    }
                                }
                            }
                            else
                            {
                                // A high-word record without exactly two data bytes is rejected
                                // without a message.
                                isProblem = true;
                            }
                        break;
                    }
                    case IntelHex.LineType.LINE_TYPE_END:
                    {
                        // Closing the reader ends the loop and marks the normal end of file that
                        // the constructor checks for.
                        Close();
                        break;
                    }
                }
            }
            return amountBytesAdded;
        }
    }
}
