/*
 * Builds two outputs from a boot loader image and an application image, each .bin or .hex read
 * through InputFile. Seven arguments are validated into a Header (type, version, start address)
 * plus the boot and descriptor addresses. The OTA file is the 16-byte header followed by the
 * application bytes, with the header CRC computed in a first pass over the header's first 12 bytes
 * and the application data. The hex file holds the boot loader at its address, the application at
 * its start address and the header at the descriptor address, then an end record. Because
 * InputFile only reads forward, the application is reopened for each pass.
 */
using System;
using System.IO;

namespace OtaFileCreate
{
    class Program
    {
        /// <summary>
        /// High address word of the last extended-address record written by OutputHexLine; 0xFFFF
        /// at start forces one before the first data line unless that line's address is 0xFFFF0000
        /// or above.
        /// </summary>
        static ushort upperAddressWord;
        static int Main(string[] args)
        {
            InputFile boot;
            InputFile app;
            FileStream otaFile;
            StreamWriter hexFile;
            // Shared 1024-byte transfer buffer for the OTA passes, whose length also caps each
            // read request.
            byte[] data = new byte[1024];
            Header appHeader = new Header();
            string prefix = "";
            string otaFileName = "";
            string hexFileName = "";
            uint bootStartAddress = 0;
            uint appHeaderAddress = 0;

            upperAddressWord = 0xFFFF;

            if (args.Length != 7)
            {
                Console.Error.WriteLine("OtaFileCreate usage:");
                Console.Error.WriteLine("Creates an Over-The-Air update binary file from an executable binary file.");
                Console.Error.WriteLine("The command line requires seven arguments in this order:");
                Console.Error.WriteLine("  Argument 1:  The path to the boot loader binary or Intel hex file (i.e. \"$(OutputDirectory)/BootLoader.bin\" or \"$(OutputDirectory)/BootLoader.hex\")");
                Console.Error.WriteLine("  Argument 2:  The path to the application binary or Intel hex file (i.e. \"$(OutputDirectory)/$(OutputFileName).bin\" or \"$(OutputDirectory)/$(OutputFileName).hex\")");
                Console.Error.WriteLine("  Argument 3:  The type of executable (i.e. \"DAQ\", \"CTL\", \"PWR\", or \"SOLAR\")");
                Console.Error.WriteLine("  Argument 4:  The version string (i.e. %GIT_VERSION%)");
                Console.Error.WriteLine("  Argument 5:  The base address in Flash where the boot loader is located (in hex: i.e. 0x400000)");
                Console.Error.WriteLine("  Argument 6:  The base address in Flash where the executable is to be located (in hex: i.e. 0x420000)");
                Console.Error.WriteLine("  Argument 7:  The base address in Flash where the Firmware Descriptor Block is located (in hex: i.e. 0x5FF000)");
                return -1;
            }

            string bootPath = args[0];
            string appPath = args[1];
            string typeString = args[2];
            string versionString = args[3];
            string bootStartAddressString = args[4];
            string appStartAddressString = args[5];
            string appHeaderAddressString = args[6];

            // Decode the type string.
            if (typeString == "DAQ")
            {
                // Each type sets both the header type byte and the prefix of the output file name.
                appHeader.Type = Header.ImageType.DAQ;
                prefix = "mfmb-";

            }
            else if (typeString == "CTL")
            {
                appHeader.Type = Header.ImageType.CTL;
                prefix = "mfcb-";

            }
            else if (typeString == "PWR")
            {
                appHeader.Type = Header.ImageType.PWR;
                prefix = "mf_ac_mains_pb_";

            }
            else if (typeString == "SOLAR")
            {
                appHeader.Type = Header.ImageType.SOLAR;
                prefix = "mfsolar-";

            }
            else
            {
                Console.Error.WriteLine("Argument 3 is not a recognized OTA executable type.");
                Console.Error.WriteLine("Expected DAQ, CTL, PWR, or SOLAR, but got '" + typeString + "'");
                return -1;
            }

            if (ParseVersionString(appHeader, versionString) == false)
            {
                Console.Error.WriteLine("Argument 4 is not a recognized version string.");
                Console.Error.WriteLine("A version string must contain three decimal numbers separated by periods (.).");
                Console.Error.WriteLine("The version numbers must be preceded and followed by at least 1 non-numeric character.");
                Console.Error.WriteLine("Expected something like 'v1.3.5-0-gfade', but got '" + versionString + "'");
                return -1;
            }

            if (ParseStartingAddress(bootStartAddressString, out bootStartAddress) == false)
            {
                Console.Error.WriteLine("Argument 5 is not a recognized boot start address.");
                Console.Error.WriteLine("Expected a hexadecimal number like '400000' or '0x400000', but got '" + bootStartAddressString + "'");
                return -1;
            }

            if (ParseStartingAddress(appStartAddressString, out appHeader.StartAddress) == false)
            {
                Console.Error.WriteLine("Argument 6 is not a recognized application start address.");
                Console.Error.WriteLine("Expected a hexadecimal number like '420000' or '0x420000', but got '" + appStartAddressString + "'");
                return -1;
            }

            if (ParseStartingAddress(appHeaderAddressString, out appHeaderAddress) == false)
            {
                Console.Error.WriteLine("Argument 7 is not a recognized File Descriptor start address.");
                Console.Error.WriteLine("Expected a hexadecimal number like '5FF000' or '0x5FF000', but got '" + appHeaderAddressString + "'");
                return -1;
            }

            // Open up the input files.
            app = new InputFile(appPath);
            if (app.isOK == false)
            {
                Console.Error.WriteLine("The file '" + appPath + "' could not be opened.");
                return -1;
            }
            // Size is the data length InputFile computed, so for hex input it counts data bytes
            // rather than file characters.
            appHeader.SizeInBytes = app.Length;
            // The application must end at or before the descriptor block, e.g. start 0x420000 with
            // size 0x1DF000 ends exactly at 0x5FF000 and passes, while one more byte fails.
            if (appHeader.StartAddress + appHeader.SizeInBytes > appHeaderAddress)
            {
                Console.Error.WriteLine("The app executable is too large.  It overruns the Firmware Descriptor Block.");
                app.Close();
                return -1;
            }

            boot = new InputFile(bootPath);
            if (boot.isOK == false)
            {
                Console.Error.WriteLine("The file '" + bootPath + "' could not be opened.");
                app.Close();
                return -1;
            }

            // Put it next to the app binary.
            int lastSlash = appPath.LastIndexOfAny(new char[] { '\\', '/' });
            // Keeps the directory part with its trailing separator; without one, the name is
            // relative to the working directory.
            if(lastSlash >= 0)
            {
                otaFileName = appPath.Substring(0, lastSlash + 1);
            }

            // E.g. app path 'out/app.bin' and version 'v1.3.5' give 'out/', then the type prefix,
            // then 'v1.3.5.ota'.
            otaFileName = otaFileName + prefix + versionString + ".ota";
            // An existing output is deleted first because FileMode.CreateNew fails if the file
            // exists.
            if(File.Exists(otaFileName) == true)
            {
                File.Delete(otaFileName);
            }

            try
            {
                otaFile = new FileStream(otaFileName, FileMode.CreateNew);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("The binary output file '" + otaFileName + "' could not be opened due to '" + e.ToString());
                app.Close();
                boot.Close();
                return -1;
            }

            // Make an HEX file version.
            int lastDot = otaFileName.LastIndexOf('.');
            // The text after the last dot is replaced, so the '.ota' name becomes '.hex'; that dot
            // is always found because otaFileName ends in '.ota'.
            if (lastDot >= 0)
            {
                hexFileName = otaFileName.Substring(0, lastDot + 1);
            }

            hexFileName += "hex";
            if(File.Exists(hexFileName) == true)
            {
                File.Delete(hexFileName);
            }

            try
            {
                hexFile = new StreamWriter(hexFileName, false);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("The hex output file '" + hexFileName + "' could not be opened due to '" + e.ToString());
                app.Close();
                boot.Close();
                otaFile.Close();
                File.Delete(otaFileName);
                return -1;
            }


            // Generate the OTA file.

            // First pass to get the correct CRC for the header.
            CRC32 crc = new CRC32();
            // CRC32 is still zero here, and only the first 12 header bytes, up to but not
            // including the CRC field, enter the CRC, followed by the application data.
            byte[] header = appHeader.GetBinary();
            crc.AddValues(header, 12);

            uint amountRead = 0;
            // Reads in chunks of at most 1024 bytes until Length is reached, e.g. Length 2500
            // reads 1024, 1024 and 452.
            while(amountRead < app.Length)
            {
                uint amountToRead = app.Length - amountRead;
                if (amountToRead > data.Length)
                {
                    amountToRead = (uint)data.Length;
                }
                uint amountJustRead = app.Read(amountToRead, data);
                crc.AddValues(data, amountJustRead);
                amountRead += (uint)data.Length;
            }

            // The CRC must be set before the header is serialized again, since GetBinary copies
            // the field at call time.
            appHeader.CRC32 = crc.Value;

            // Write out the OTA file.
            // Write the first block by itself.
            header = appHeader.GetBinary();
            otaFile.Write(header, 0, header.Length);
            // Closed and reopened because the first pass has consumed the input and InputFile
            // cannot rewind.
            app.Close();

            // Open the input files.
            app = new InputFile(appPath);
            if (app.isOK == false)
            {
                Console.Error.WriteLine("Second Pass failure to open application binary input file.");
                app.Close();
                otaFile.Close();
                File.Delete(otaFileName);
                hexFile.Close();
                File.Delete(hexFileName);
                return -1;
            }

            amountRead = 0;
            while (amountRead < app.Length)
            {
                uint amountToRead = app.Length - amountRead;
                if (amountToRead > data.Length)
                {
                    amountToRead = (uint)data.Length;
                }
                uint amountJustRead = app.Read(amountToRead, data);
                otaFile.Write(data, 0, (int)amountJustRead);
                amountRead += (uint)data.Length;
            }

            otaFile.Close();

            // The boot loader goes into the hex file as 16-byte data records starting at
            // bootStartAddress.
            uint numRead = 0;
            uint address = bootStartAddress;
            byte[] data16 = new byte[16];

            numRead = boot.Read(16, data16);
            // A boot image that is unreadable or shorter than 16 bytes is rejected here.
            if(numRead != 16)
            {
                Console.Error.WriteLine("The boot binary file (" + bootPath + ") couldn't be read.");
                boot.Close();
                app.Close();
                hexFile.Close();
                File.Delete(hexFileName);
                return -1;
            }

            OutputHexLine(address, data16, numRead, hexFile);
            address += numRead;

            // Continues while full 16-byte reads come back; a final non-empty short read becomes a
            // shorter record.
            while (numRead == 16)
            {
                numRead = boot.Read(16, data16);
                if(numRead > 0)
                {
                    OutputHexLine(address, data16, numRead, hexFile);
                    address += numRead;
                }
            }
            boot.Close();
            app.Close();

            // Open the input files.
            app = new InputFile(appPath);
            if (app.isOK == false)
            {
                Console.Error.WriteLine("Third Pass failure to open application binary input file.");
                app.Close();
                otaFile.Close();
                File.Delete(otaFileName);
                hexFile.Close();
                File.Delete(hexFileName);
                return -1;
            }
            // Set to 16 so the loop body runs at least once.
            numRead = 16;
            // Application records are addressed from the header start address.
            address = appHeader.StartAddress;
            while (numRead == 16)
            {
                numRead = app.Read(16, data16);
                if(numRead > 0)
                {
                    OutputHexLine(address, data16, numRead, hexFile);
                    address += numRead;
                }
            }
            app.Close();

            // The header, now carrying the CRC, goes in as one 16-byte record at the
            // descriptor-block address after both images.
            OutputHexLine(appHeaderAddress, appHeader.GetBinary(), 16, hexFile);
            OutputHexFileEnd(hexFile);

            hexFile.Close();

            Console.WriteLine("Output files '" + otaFileName + " and " + hexFileName + "' were successfully written.");
            return 0;
        }
        /// <summary>
        /// Finds the last two dots, reads the digits after each as patch and minor, and reads the
        /// digits before the earlier dot, right to left, as major, e.g. 'v1.3.5-0-gfade' gives 1,
        /// 3, 5; values accumulate in bytes, so numbers above 255 wrap.
        /// </summary>
        static bool ParseVersionString(Header header, string version)
        {
            byte major, minor, patch;

            // Search for where the improper version code is.
            int lastDot = version.LastIndexOf('.');
            if (lastDot < 0)
            {
                return false;
            }

            // Searching only before the last dot finds the second-to-last dot.
            int firstDot = version.Substring(0, lastDot).LastIndexOf('.');
            if(firstDot < 0)
            {
                return false;
            }

            // Parse out the patch number using the remaining string.
            byte digits = 0;
            patch = 0;
            for(int i = lastDot + 1; version[i] >= '0' && version[i] <= '9'; i++)
            {
                digits++;
                patch = (byte)(patch * 10 + (version[i] - '0'));
            }
            if (digits == 0)
            {
                return false;
            }

            // Parse out the minor number using the remaining string.
            digits = 0;
            minor = 0;
            for (int i = firstDot + 1; version[i] >= '0' && version[i] <= '9'; i++)
            {
                digits++;
                minor = (byte)(minor * 10 + (version[i] - '0'));
            }
            if (digits == 0)
            {
                return false;
            }

            // Parse out the major number.
            byte scale = 1;
            major = 0;
            for (int i = firstDot - 1; version[i] >= '0' && version[i] <= '9'; i--)
            {
                major += (byte)(scale * (version[i] - '0'));
                scale *= 10;
            }
            // If scale is still 1, no digit stood directly before the earlier dot.
            if (scale == 1)
            {
                return false;
            }

            // Save it off.
            header.SetVersion(major, minor, patch);
            return true;
        }
        /// <summary>
        /// Accepts hex digits of either case with an optional lowercase '0x' prefix, e.g.
        /// '0x420000' gives 4325376; a bare '0x' is not stripped and fails on the 'x', and digits
        /// beyond eight shift earlier ones out of the 32-bit result.
        /// </summary>
        static bool ParseStartingAddress(string addressString, out uint address)
        {
            uint result = 0;
            address = 0;

            // Strip off leading 0x.
            if (addressString.Length > 2 && addressString[0] == '0' && addressString[1] == 'x')
            {
                addressString = addressString.Substring(2);
            }
            if (addressString.Length < 1)
            {
                return false;
            }

            for(int i = 0; i < addressString.Length; i++)
            {
                if(addressString[i] >= '0' && addressString[i] <= '9')
                {
                    result = (uint)(result * 16 + addressString[i] - '0');
                }
                else if(addressString[i] >= 'A' && addressString[i] <= 'F')
                {
                    result = (uint)(result * 16 + addressString[i] - 'A' + 10);
                }
                else if (addressString[i] >= 'a' && addressString[i] <= 'f')
                {
                    result = (uint)(result * 16 + addressString[i] - 'a' + 10);
                }
                else
                {
                    return false;
                }
            }
            address = result;

            return true;
        }
        /// <summary>
        /// Writes one data record, preceded by an extended-address record whenever the upper 16
        /// bits differ from the last one written, and writes nothing for count 0; only the low 16
        /// bits go into the record, so a record must not cross a 64 KB boundary.
        /// </summary>
        static void OutputHexLine(uint address, byte[] data, uint count, StreamWriter outputFile)
        {
            IntelHex line = new IntelHex();
            if(count == 0)
            {
                return;
            }

            if (upperAddressWord != (ushort)(address >> 16))
            {
                upperAddressWord = (ushort)(address >> 16);

                outputFile.WriteLine(line.MakeHighWord(upperAddressWord));
            }

            // Count is cast to a byte, so it must be at most 255; callers pass 16 or less.
            outputFile.WriteLine(line.MakeData((ushort)address, data, (byte)count));
        }
        /// <summary>
        /// Writes the ':00000001FF' end record that closes the hex file.
        /// </summary>
        static void OutputHexFileEnd(StreamWriter outputFile)
        {
            IntelHex line = new IntelHex();
            outputFile.WriteLine(line.MakeEnd());
        }
    }
}
