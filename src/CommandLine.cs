using System;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.Security.Permissions;

using System.Windows.Forms;
using System.IO;
using System.Security.Cryptography;



namespace Emulator
{
    public static class CommandLine
    {
        internal static int Extract(string dir, string outfile)
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("student number,Comment,PC name,MAC address");

            foreach (string f in Directory.GetFiles(dir))
            {
                FileInfo file = new FileInfo(f);
                // Takes the first eight characters of the file name as the student number, or the
                // whole name when it is shorter.
                sb.Append(CsvField(file.Name.Substring(0, Math.Min(8, file.Name.Length))));

                byte[] contents = File.ReadAllBytes(f);
                // Saved work starts with a fixed 512 KiB image; anything shorter cannot hold the
                // trailing fields.
                if (contents.Length < 512 * 1024)
                {
                    sb.AppendLine(",invalid file size,,");
                    continue;
                }

                // After the image come two length-prefixed encrypted strings, then a two-byte CRC
                // over everything before it. A length that runs past the end of the file makes the
                // file invalid, and text that does not decrypt is damage that the CRC would show.
                try
                {
                    int pos = 512 * 1024;
                    int blackboardIdLen = BitConverter.ToInt32(contents, pos);
                    pos += 4;

                    string blackboardId = SavedState.Decrypt(contents, pos, blackboardIdLen);
                    pos += blackboardIdLen;

                    int macAddressLen = BitConverter.ToInt32(contents, pos);
                    pos += 4;

                    string macAddress = SavedState.Decrypt(contents, pos, macAddressLen);
                    pos += macAddressLen;

                    // The checksum covers bytes 0 to pos, the image plus both strings, so it must
                    // be computed after both lengths are consumed.
                    byte[] crc = Crc16.ComputeChecksum(contents, 0, pos);

                    if (crc[0] != contents[pos] || crc[1] != contents[pos + 1])
                    {
                        sb.AppendLine(",CRC mismatch,,");
                        continue;
                    }
                    else
                    {
                        sb.AppendLine(string.Format(",OK,{0},{1}", CsvField(blackboardId), CsvField(macAddress)));
                    }
                }
                catch (Exception e) when (e is ArgumentException || e is IndexOutOfRangeException)
                {
                    sb.AppendLine(",invalid file size,,");
                }
                catch (CryptographicException)
                {
                    sb.AppendLine(",CRC mismatch,,");
                }
            }

            File.WriteAllText(outfile, sb.ToString());
            return 0;
        }

        /// <summary>
        /// Quotes a value that holds a comma, a quote or a line break, doubling its quotes.
        /// </summary>
        static string CsvField(string value)
        {
            if (value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0)
                return value;
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }
    }
}
