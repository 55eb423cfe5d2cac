/*
 * Tests the pss_to_pmf program end to end. Each test writes synthetic .pss snapshots into a
 * temporary folder, runs the program's entry point on that folder while capturing console output,
 * then checks the .bin files and the printed messages. xUnit builds a new instance for each test,
 * so every test gets its own folder, which Dispose removes.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace pss_to_pmf.Tests
{
    // One class, so the tests that capture the console never run in parallel.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Created when the instance is built, so each test starts with an empty folder.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory("pss").FullName;

        public void Dispose()
        {
            // Recursive, so the generated .pss and .bin files go with the folder.
            Directory.Delete(dir, true);
        }

        // Runs the program's own Main with the folder as its argument and returns what it printed.
        static string Run(string folder)
        {
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try
            {
                // The string array is wrapped in an object array so that it reaches Main as its
                // single args parameter.
                Assembly.Load("pss_to_pmf").EntryPoint.Invoke(null, new object[] { new[] { folder } });
            }
            finally
            {
                // Restored in finally so that a throwing Main cannot leave later output captured.
                Console.SetOut(console);
            }
            return output.ToString();
        }

        // Writes a .pss file: registers bc..iy as words from offset 4, header byte 30, memory, extra.
        string WritePss(string name, ushort[] regs, byte byte30, byte[] memory)
        {
            // The 13 registers fill bytes 4 to 29 low byte first, and byte 30 follows; all other
            // header bytes stay zero.
            var header = new byte[38];
            for (int i = 0; i < regs.Length; i++)
            {
                header[4 + 2 * i] = (byte)(regs[i] & 0xFF);
                header[5 + 2 * i] = (byte)(regs[i] >> 8);
            }
            header[30] = byte30;
            var fn = Path.Combine(dir, name);
            using (var fs = File.Create(fn))
            {
                fs.Write(header);
                fs.Write(memory);
                fs.Write(new byte[512]);
            }
            return fn;
        }

        [Fact]
        public void ConvertsEachSnapshotWithRegistersPushedOntoItsStack()
        {
            var random = new Random(1);
            // bc, de, hl, af, bc2, de2, hl2, af2, pc, sp, ir, ix, iy
            var cases = new[]
            {
                (name: "one", regs: new ushort[] { 0x1111, 0x2222, 0x3333, 0x4444, 0x5555, 0x6666, 0x7777, 0x8888, 0x9999, 0xFF00, 0xAAAA, 0xBBBB, 0xCCCC }, byte30: (byte)0x01),
                (name: "two", regs: new ushort[] { 0x0102, 0x0304, 0x0506, 0x0708, 0x090A, 0x0B0C, 0x0D0E, 0x0F10, 0x8000, 0x6000, 0x3F44, 0x1357, 0x2468 }, byte30: (byte)0x07),
            };
            var memories = new byte[cases.Length][];
            for (int c = 0; c < cases.Length; c++)
            {
                // The memory stands for addresses 16384 and up, which is why stack addresses are
                // offset by 16384 below.
                memories[c] = new byte[49152];
                random.NextBytes(memories[c]);
                WritePss(cases[c].name + ".pss", cases[c].regs, cases[c].byte30, memories[c]);
            }

            var printed = Run(dir);

            for (int c = 0; c < cases.Length; c++)
            {
                var r = cases[c].regs;
                var bin = File.ReadAllBytes(Path.Combine(dir, cases[c].name + ".bin"));
                Assert.Equal(49154, bin.Length);
                // Thirteen words are pushed, which is 26 bytes; for case one, 0xFF00 becomes
                // 0xFEE6.
                int sp = r[9] - 26;
                // The last two bytes of the output hold the new sp, low byte first.
                Assert.Equal(sp, bin[49152] | bin[49153] << 8);
                // Listed from the lowest address up, so pc, the word nearest the old sp, is pushed
                // first; byte 30 of case two becomes 0x0207.
                var pushed = new ushort[] { r[10], (ushort)(0x0200 | cases[c].byte30), r[12], r[11], r[6], r[5], r[4], r[2], r[1], r[0], r[7], r[3], r[8] };
                for (int i = 0; i < pushed.Length; i++)
                {
                    // For case one, sp 0xFEE6 (65254) puts the first word at index 48870.
                    int at = sp - 16384 + 2 * i;
                    Assert.Equal(pushed[i], bin[at] | bin[at + 1] << 8);
                }
                for (int i = 0; i < 49152; i++)
                {
                    // Everything outside the 26 pushed bytes must match the input memory exactly.
                    if (i < sp - 16384 || i >= sp - 16384 + 26)
                    {
                        Assert.Equal(memories[c][i], bin[i]);
                    }
                }
                Assert.Contains("File " + Path.Combine(dir, cases[c].name + ".pss") + " converted to PMF (bin)", printed);
            }
        }

        [Fact]
        public void ReportsAndSkipsShortFileLeavesOtherFilesAndReportsMissingFolder()
        {
            // sp 0x8000 falls inside the memory, so this file converts normally.
            var good = WritePss("good.pss", new ushort[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 0x8000, 10, 11, 12 }, 0, new byte[49152]);
            // Shorter than the 38-byte header, so reading fails and no .bin is written.
            File.WriteAllBytes(Path.Combine(dir, "short.pss"), new byte[20]);
            // A full header with sp 0xFF00 but a short file: the push falls outside the memory read.
            WritePss("truncated.pss", new ushort[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 0xFF00, 10, 11, 12 }, 0, new byte[100]);
            // Large enough to convert, so a missing note.bin shows that only .pss files are
            // processed.
            File.WriteAllBytes(Path.Combine(dir, "note.txt"), new byte[60000]);

            var printed = Run(dir);

            Assert.Contains("Error occured while reading PSS file", printed);
            Assert.False(File.Exists(Path.Combine(dir, "short.bin")));
            // This message comes from truncated.pss.
            Assert.Contains("Error occured while writing the PMF file", printed);
            Assert.False(File.Exists(Path.Combine(dir, "note.bin")));
            Assert.Contains("File " + good + " converted to PMF (bin)", printed);
            Assert.Equal(49154, new FileInfo(Path.Combine(dir, "good.bin")).Length);
            Assert.DoesNotContain("Error occured while reading folder content", printed);

            // A folder that does not exist triggers the folder-reading error.
            printed = Run(Path.Combine(dir, "missing"));

            Assert.Contains("Error occured while reading folder content", printed);
        }
    }
}
