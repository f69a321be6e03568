/*
 * Builds a temporary folder of saved files, some intact and some damaged in size, content or the
 * PC name field, runs CommandLine.Extract over it into a CSV, and checks that each file gets one
 * row with its verdict.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Emulator.Tests
{
    public class CommandLineTests
    {
        [Fact]
        public void ExtractListsEachSavedFile()
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            try
            {
                var image = new byte[512 * 1024];
                image[100] = 0x5A;
                // A file written by SavedState.Save is longer than the bare 512 KiB image, which
                // is why byte 512*1024+4 exists in the copies made from it.
                SavedState.Save(Path.Combine(dir, "12345678_ok.bin"), image);
                File.WriteAllBytes(Path.Combine(dir, "22222222_short.bin"), new byte[100]);
                byte[] broken = File.ReadAllBytes(Path.Combine(dir, "12345678_ok.bin"));
                broken[100] = 0x5B;
                File.WriteAllBytes(Path.Combine(dir, "33333333_broken.bin"), broken);
                File.WriteAllBytes(Path.Combine(dir, "44444444_image.bin"), image);
                // Putting the image byte back leaves the PC name byte as the only damage in the
                // next file.
                broken[100] = 0x5A;
                broken[512 * 1024 + 4] ^= 1;   // in the encrypted PC name
                File.WriteAllBytes(Path.Combine(dir, "55555555_name.bin"), broken);
                File.WriteAllBytes(Path.Combine(dir, "tiny"), new byte[100]);
                // The CSV sits outside the scanned folder, so it cannot show up as one of the
                // rows.
                string csv = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

                // Extract returns 0 even though five of the six files are rejected; bad files
                // become rows, not a failure.
                Assert.Equal(0, CommandLine.Extract(dir, csv));

                string[] lines = File.ReadAllLines(csv);
                File.Delete(csv);
                Assert.Equal("student number,Comment,PC name,MAC address", lines[0]);
                // The rows are sorted because the test does not rely on the order in which Extract
                // visits files. The student number is the name before the underscore, or the whole
                // name, as for "tiny".
                string[] rows = lines.Skip(1).OrderBy(l => l).ToArray();
                Assert.Equal(6, rows.Length);
                Assert.Matches("^12345678,OK," + Environment.MachineName + ",[0-9A-F]*$", rows[0]);
                Assert.Equal("22222222,invalid file size,,", rows[1]);
                Assert.Equal("33333333,CRC mismatch,,", rows[2]);
                Assert.Equal("44444444,invalid file size,,", rows[3]);
                Assert.Equal("55555555,CRC mismatch,,", rows[4]);
                Assert.Equal("tiny,invalid file size,,", rows[5]);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
