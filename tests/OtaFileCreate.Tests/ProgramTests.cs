/*
 * Runs the program's entry point with command-line arguments and checks its exit code, its
 * standard error text, and the .ota and .hex files it writes into a temporary directory. Run swaps
 * Console.Error for a StringWriter around each call and restores it afterwards. WriteBins and
 * WriteHex prepare the same boot and app images as binary or Intel hex input. The expected .ota is
 * built independently here from a 12-byte descriptor, its CRC32 and the app bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace OtaFileCreate.Tests
{
    // One class, so that no two tests redirect Console.Error at once.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets a fresh directory, which Dispose
        /// deletes.
        /// </summary>
        readonly string Dir = Directory.CreateTempSubdirectory().FullName;
        readonly byte[] Boot = Bytes(40, 7);
        /// <summary>
        /// 3000 is 0x0BB8, which appears little-endian as B8 0B 00 00 in the expected descriptor.
        /// </summary>
        readonly byte[] App = Bytes(3000, 11);

        public void Dispose()
        {
            Directory.Delete(Dir, true);
        }

        static byte[] Bytes(int count, int seed)
        {
            // The byte cast wraps values modulo 256; seed 7 gives 7, 14, 21, and so on.
            return Enumerable.Range(0, count).Select(i => (byte)(i * seed + seed)).ToArray();
        }

        (int code, string error) Run(params string[] args)
        {
            TextWriter oldError = Console.Error;
            StringWriter error = new StringWriter();
            Console.SetError(error);
            try
            {
                // The args array is wrapped in an object[] so it reaches the entry point as its
                // single string[] parameter.
                int code = (int)typeof(Program).Assembly.EntryPoint.Invoke(null, new object[] { args });
                return (code, error.ToString());
            }
            finally
            {
                Console.SetError(oldError);
            }
        }

        string WriteBins()
        {
            Directory.CreateDirectory(Path.Combine(Dir, "sub"));
            File.WriteAllBytes(Path.Combine(Dir, "boot.bin"), Boot);
            File.WriteAllBytes(Path.Combine(Dir, "sub", "app.bin"), App);
            return Path.Combine(Dir, "sub");
        }

        static string HexLine(int type, uint address, byte[] data)
        {
            byte[] line = new byte[] { (byte)data.Length, (byte)(address >> 8), (byte)address, (byte)type }.Concat(data).ToArray();
            // The checksum is the negated byte sum, so the whole record sums to zero; for 01 00 00
            // 00 41 the sum is 0x42, giving BE.
            return ":" + Convert.ToHexString(line) + ((byte)-line.Sum(b => b)).ToString("X2");
        }

        // Intel hex with 16-byte data lines and an extended address record wherever the upper word changes.
        static void WriteHex(string path, uint address, byte[] bytes)
        {
            List<string> lines = new List<string>();
            for (int i = 0; i < bytes.Length; i += 16, address += 16)
            {
                // A cast to ushort of zero means a 64 KiB boundary was crossed; starting at
                // 0x42FF00, the seventeenth line sits at 0x430000 and gets a new upper-word record
                // 00 43.
                if (i == 0 || (ushort)address == 0)
                {
                    lines.Add(HexLine(4, 0, new byte[] { (byte)(address >> 24), (byte)(address >> 16) }));
                }
                lines.Add(HexLine(0, address, bytes.Skip(i).Take(16).ToArray()));
            }
            lines.Add(HexLine(1, 0, new byte[0]));
            File.WriteAllLines(path, lines);
        }

        [Theory]
        [InlineData("DAQ", "mfmb-", 45)]
        [InlineData("CTL", "mfcb-", 60)]
        [InlineData("PWR", "mf_ac_mains_pb_", 78)]
        [InlineData("SOLAR", "mfsolar-", 90)]
        public void BinInputsGiveOtaAndHexBesideTheApp(string type, string prefix, byte typeCode)
        {
            string appDir = WriteBins();

            // The arguments are boot file, app file, type, version, boot address, app address and
            // descriptor address; the last one omits the 0x prefix.
            var (code, _) = Run(Path.Combine(Dir, "boot.bin"), Path.Combine(appDir, "app.bin"), type, "v1.3.5-0-gfade", "0x400000", "0x420000", "5FF000");

            Assert.Equal(0, code);
            byte[] ota = File.ReadAllBytes(Path.Combine(appDir, prefix + "v1.3.5-0-gfade.ota"));
            // App start 0x420000 and length 3000 in little-endian order, then the type code and
            // version 1.3.5; the CRC added below makes 16 bytes.
            byte[] descriptor = new byte[] { 0x00, 0x00, 0x42, 0x00, 0xB8, 0x0B, 0x00, 0x00, typeCode, 1, 3, 5 };
            CRC32 crc = new CRC32();
            crc.AddValues(descriptor, 12);
            crc.AddValues(App, (uint)App.Length);
            descriptor = descriptor.Concat(BitConverter.GetBytes(crc.Value)).ToArray();
            Assert.Equal(descriptor.Concat(App), ota);

            // Read the whole-flash hex file back into an address map.
            string[] lines = File.ReadAllLines(Path.Combine(appDir, prefix + "v1.3.5-0-gfade.hex"));
            Dictionary<uint, byte> flash = new Dictionary<uint, byte>();
            uint upper = 0;
            foreach (string line in lines)
            {
                byte[] record = Convert.FromHexString(line.Substring(1));
                Assert.Equal(0, (byte)record.Sum(b => b));
                if (record[3] == 4)
                {
                    // A type 4 record sets the upper 16 address bits for the data records that
                    // follow.
                    upper = (uint)(record[4] << 24 | record[5] << 16);
                }
                for (int i = 0; record[3] == 0 && i < record[0]; i++)
                {
                    // Dictionary.Add throws on a repeated key, so overlapping data in the output
                    // fails the test.
                    flash.Add(upper + (uint)(record[1] << 8 | record[2]) + (uint)i, record[4 + i]);
                }
            }
            Assert.Equal(":00000001FF", lines.Last());
            // Anything beyond boot, app and the 16-byte descriptor would raise this count.
            Assert.Equal(Boot.Length + App.Length + 16, flash.Count);
            Assert.Equal(Boot, Enumerable.Range(0, Boot.Length).Select(i => flash[0x400000 + (uint)i]));
            Assert.Equal(App, Enumerable.Range(0, App.Length).Select(i => flash[0x420000 + (uint)i]));
            Assert.Equal(descriptor, Enumerable.Range(0, 16).Select(i => flash[0x5FF000 + (uint)i]));
        }

        [Fact]
        public void HexInputsGiveTheSameOtaAsBinInputs()
        {
            string appDir = WriteBins();
            WriteHex(Path.Combine(Dir, "boot.hex"), 0x400000, Boot);
            // 0x42FF00 makes the app cross 0x430000 after 256 bytes, which exercises the extended
            // address record.
            WriteHex(Path.Combine(Dir, "app.hex"), 0x42FF00, App);

            var (binCode, _) = Run(Path.Combine(Dir, "boot.bin"), Path.Combine(appDir, "app.bin"), "CTL", "v2.10.7-beta", "0x400000", "0x42FF00", "0x5FF000");
            var (hexCode, _) = Run(Path.Combine(Dir, "boot.hex"), Path.Combine(Dir, "app.hex"), "CTL", "v2.10.7-beta", "0x400000", "0x42FF00", "0x5FF000");

            Assert.Equal(0, binCode);
            Assert.Equal(0, hexCode);
            // The .bin run writes beside sub/app.bin and the .hex run beside Dir/app.hex, so the
            // two outputs do not overwrite each other.
            Assert.Equal(File.ReadAllBytes(Path.Combine(appDir, "mfcb-v2.10.7-beta.ota")), File.ReadAllBytes(Path.Combine(Dir, "mfcb-v2.10.7-beta.ota")));
        }

        [Fact]
        public void WrongArgumentCountPrintsUsage()
        {
            // Only six arguments are passed, so the seventh is reported missing.
            var (code, error) = Run("boot.bin", "app.bin", "DAQ", "v1.3.5-0-gfade", "0x400000", "0x420000");

            Assert.Equal(-1, code);
            Assert.StartsWith("OtaFileCreate usage:", error);
            Assert.Contains("Argument 7:", error);
        }

        [Theory]
        [InlineData(2, "XYZ", "Argument 3 is not a recognized OTA executable type.")]
        [InlineData(3, "v1.3-beta", "Argument 4 is not a recognized version string.")]
        [InlineData(5, "0x42G000", "Argument 6 is not a recognized application start address.")]
        [InlineData(5, "0x5FEFFF", "The app executable is too large.")]
        [InlineData(0, "none.bin", "could not be opened.")]
        public void RejectedArgumentWritesNothing(int index, string value, string message)
        {
            WriteBins();
            string[] args = new string[] { Path.Combine(Dir, "boot.bin"), Path.Combine(Dir, "sub", "app.bin"), "DAQ", "v1.3.5-0-gfade", "0x400000", "0x420000", "0x5FF000" };
            // A file argument is replaced by a path inside Dir that does not exist; other
            // arguments take the raw value.
            args[index] = index == 0 ? Path.Combine(Dir, value) : value;

            var (code, error) = Run(args);

            Assert.Equal(-1, code);
            Assert.Contains(message, error);
            // A rejected argument must leave no output anywhere under Dir.
            Assert.Empty(Directory.GetFiles(Dir, "*.ota", SearchOption.AllDirectories));
            Assert.Empty(Directory.GetFiles(Dir, "*.hex", SearchOption.AllDirectories));
        }

        [Fact]
        public void Crc32GivesTheCheckValueOverSeveralCalls()
        {
            CRC32 crc = new CRC32();
            crc.AddValues(new byte[] { (byte)'1', (byte)'2', (byte)'3', (byte)'4' }, 4);
            // A count of 5 leaves out the trailing 0, so together the two calls cover "123456789",
            // whose CRC-32 check value is 0xCBF43926.
            crc.AddValues(new byte[] { (byte)'5', (byte)'6', (byte)'7', (byte)'8', (byte)'9', 0 }, 5);

            Assert.Equal(0xCBF43926, crc.Value);
        }

        [Fact]
        public void IntelHexLineWithBadChecksumIsRefused()
        {
            Assert.True(new IntelHex().Parse(":0100000041BE"));
            // The checksum is one too high, so the record no longer sums to zero.
            Assert.False(new IntelHex().Parse(":0100000041BF"));
        }

        [Fact]
        public void HexInputWithAnAddressGapIsRefused()
        {
            string path = Path.Combine(Dir, "gap.hex");
            // The data covers 0x0000–0x000F and then 0x0020–0x002F, which leaves a 16-byte gap.
            File.WriteAllLines(path, new string[] { HexLine(0, 0x0000, Bytes(16, 3)), HexLine(0, 0x0020, Bytes(16, 5)), HexLine(1, 0, new byte[0]) });

            Assert.False(new InputFile(path).isOK);
        }
    }
}
