using System.Text;

namespace Emulator.Devices
{
    /// <summary>
    /// One packet received from the debugger, as its raw bytes: "$payload#cs", or the single
    /// interrupt byte 0x03. The payload is read byte for byte (Latin-1), so binary data survives.
    /// </summary>
    public class GdbPacket
    {
        private static readonly Encoding latin1 = Encoding.GetEncoding(28591);

        private byte[] bytes;

        public GdbPacket(byte[] bytes)
        {
            this.bytes = bytes;
        }

        public byte[] GetBytes()
        {
            return bytes;
        }

        public int Length
        {
            get { return bytes.Length; }
        }

        /// <summary>
        /// The first payload character, '\0' for an empty payload. A packet that does not start
        /// with '$' (the interrupt byte) gives its first byte.
        /// </summary>
        public char CommandName
        {
            get
            {
                if (bytes[0] != '$')
                    return (char)bytes[0];
                return Length > 4 ? (char)bytes[1] : '\0';
            }
        }

        /// <summary>
        /// The payload after the command character, split at every ':', ',' and ';'. For
        /// "$qXfer:features:read:target.xml:0,fff#7d" this gives "Xfer", "features", "read",
        /// "target.xml", "0" and "fff".
        /// </summary>
        public string[] GetCommandParameters()
        {
            string parms = Length > 5 ? latin1.GetString(bytes, 2, Length - 5) : "";
            return parms.Split(':', ',', ';');
        }

        /// <summary>
        /// The checksum of a payload: the sum of its bytes modulo 256 as two hex digits.
        /// </summary>
        public static string CalculateChecksum(string str)
        {
            int sum = 0;
            foreach (byte b in latin1.GetBytes(str))
                sum += b;
            return (sum & 0xff).ToString("x2");
        }
    }
}
