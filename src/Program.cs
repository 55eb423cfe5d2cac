using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace pss_to_pmf
{
    class Program
    {
        static ushort bc, de, hl, af, bc2, de2, hl2, af2, pc, sp, ir, ix, iy;
        static byte[] pssHeader = new byte[38];
        static byte[] pssMemory = new byte[49152]; // Standard 48K (16384-65535)
        static byte[] pssExtra = new byte[512];
        static ushort GetWord(byte[] arr, int idx)
        {
            // Little-endian: low byte at idx, high byte at idx+1; e.g. bytes 0x34,0x12 give
            // 0x1234.
            return (ushort)(arr[idx] + (arr[idx + 1] << 8));

        }
        static void push(ushort w)
        {
            // Mimics a stack push: high byte at sp-1, low byte at sp-2, then sp drops by 2, so the
            // last pushed word is at the final sp.
            // Memory image starts at address 16384, so address A is index A-16384; sp must be at
            // least 16386 or the index goes negative.
            pssMemory[sp - 1 - 16384] = (byte)(w >> 8);
            pssMemory[sp - 2 - 16384] = (byte)(w & 0x00FF);
            sp -= 2;

        }
        static bool LoadPSS(string fn)
        {
            try
            {
                using (FileStream fls = new FileStream(fn, FileMode.Open))
                {
                    using (BinaryReader br = new BinaryReader(fls))
                    {
                        pssHeader = br.ReadBytes(38);
                        // ReadBytes returns fewer bytes on a short file; the later index and write
                        // steps then throw or read past the data.
                        pssMemory = br.ReadBytes(49152);
                        pssExtra = br.ReadBytes(512);
                        br.Close();
                    }
                    fls.Close();
                }
                bc = GetWord(pssHeader, 4);
                de = GetWord(pssHeader, 6);
                hl = GetWord(pssHeader, 8);
                af = GetWord(pssHeader, 10);
                bc2 = GetWord(pssHeader, 12);
                de2 = GetWord(pssHeader, 14);
                hl2 = GetWord(pssHeader, 16);
                af2 = GetWord(pssHeader, 18);
                pc = GetWord(pssHeader, 20);
                sp = GetWord(pssHeader, 22);
                ir = GetWord(pssHeader, 24);
                ix = GetWord(pssHeader, 26);
                iy = GetWord(pssHeader, 28);

            }
            catch (Exception ex)
            {

                Console.WriteLine("Error occured while reading PSS file: \r\n" + ex.ToString());
                return false;
            }
            return true;
        }

        private static void pushregs()
        {
            // The push order is the layout the loader expects; pc is pushed first so it ends up
            // deepest.
            push(pc);
            push(af);
            push(af2); // Odd ordering from PSS format
            push(bc); // Some strange
            push(de); // Unproductive 
            push(hl); // ASM is nescessary to handle those
            push(bc2); // The alternate registers 
            push(de2); // Could also be rewritten in 
            push(hl2); // More sane ways

            push(ix);
            push(iy);
            // Header byte 30 goes in the low byte and interrupt mode 2 is fixed in the high byte.
            push((ushort)(pssHeader[30] | (2 << 8)));

            push(ir);
        }
        public static string ReplaceLastOccurrence(string source, string find, string replace)
        {
            int place = source.LastIndexOf(find);

            if (place == -1)
                return source;

            string result = source.Remove(place, find.Length).Insert(place, replace);
            return result;
        }


        static bool SaveAsPMF(string fn)
        {
            try
            {
                // Registers are pushed before the file is opened, so the image and sp are changed even
                // if writing fails; a push outside the image is reported here and the file skipped.
                pushregs();
                // Remove file extension from fn and replace w/ .BIN
                fn = Path.ChangeExtension(fn, "bin");

                if (File.Exists(fn))
                {
                    File.Delete(fn);
                }


                using (FileStream fls = new FileStream(fn, FileMode.Create))
                {
                    using (BinaryWriter bw = new BinaryWriter(fls))
                    {
                        bw.Write(pssMemory, 0, 49152);
                        // The final sp is written as two bytes, low byte first, right after the
                        // 49152-byte image.
                        bw.Write(sp);
                        bw.Close();
                    }
                    fls.Close();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error occured while writing the PMF file: \r\n" + ex.ToString());
                return false;
            }
            return true;
        }

        static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("Usage: pss_to_pmf <folder>");
                return;
            }
            var dir = args[0];
            try
            {
                var files = Directory.GetFiles(dir, "*.pss");
                foreach (var file in files)
                {
                    // A file that fails to load is skipped and the loop goes on with the next one.
                    if (LoadPSS(file))
                    {
                        if (SaveAsPMF(file))
                        {
                            Console.WriteLine("File " + file + " converted to PMF (bin)");
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                Console.WriteLine("Error occured while reading folder content:\r\n" + ex.ToString());
                return;
            }
        }
    }
}
