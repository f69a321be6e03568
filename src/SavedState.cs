using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace Emulator
{
    /// <summary>
    /// The saved-work file: the 512 KiB program image, the name of the PC it was saved on and
    /// that PC's MAC address, each an Int32 length and then the AES-encrypted UTF-8 text, and last
    /// a 2-byte Crc16 of everything before it. CommandLine.Extract reads these files back.
    /// </summary>
    public static class SavedState
    {
        private static readonly byte[] key = { 0x63, 0xb1, 0x7c, 0xbe, 0x6f, 0xf3, 0x23, 0xbe, 0x46, 0xb1, 0xb0, 0x10, 0x35, 0xb6, 0x30, 0xfe };
        private static readonly byte[] iv = { 0x8d, 0xf4, 0x73, 0xe3, 0xa7, 0xeb, 0x8c, 0x79, 0x34, 0xa9, 0x48, 0x19, 0x77, 0x2b, 0xf5, 0x2a };

        public static void Save(string path, byte[] programMemory)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                ms.Write(programMemory, 0, programMemory.Length);
                WriteEncrypted(ms, Environment.MachineName);
                WriteEncrypted(ms, GetMacAddress());
                byte[] contents = ms.ToArray();
                ms.Write(Crc16.ComputeChecksum(contents, 0, contents.Length), 0, 2);
                File.WriteAllBytes(path, ms.ToArray());
            }
        }

        private static void WriteEncrypted(Stream stream, string text)
        {
            byte[] encrypted;
            using (Aes aes = Aes.Create())
            using (ICryptoTransform encryptor = aes.CreateEncryptor(key, iv))
            {
                byte[] plain = Encoding.UTF8.GetBytes(text);
                encrypted = encryptor.TransformFinalBlock(plain, 0, plain.Length);
            }
            stream.Write(BitConverter.GetBytes(encrypted.Length), 0, 4);
            stream.Write(encrypted, 0, encrypted.Length);
        }

        /// <summary>
        /// Decrypts len bytes from pos that WriteEncrypted wrote.
        /// </summary>
        public static string Decrypt(byte[] data, int pos, int len)
        {
            using (Aes aes = Aes.Create())
            using (ICryptoTransform decryptor = aes.CreateDecryptor(key, iv))
            {
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, pos, len));
            }
        }

        /// <summary>
        /// The address of the first working network interface other than loopback, or an empty
        /// string when there is none.
        /// </summary>
        private static string GetMacAddress()
        {
            NetworkInterface nic = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n =>
                n.OperationalStatus == OperationalStatus.Up &&
                n.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                n.GetPhysicalAddress().GetAddressBytes().Length > 0);
            return nic == null ? "" : nic.GetPhysicalAddress().ToString();
        }
    }
}
