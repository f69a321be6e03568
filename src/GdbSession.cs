/*
 * Translates GDB remote serial protocol packets into replies for an emulated STM32 CPU and drives
 * that CPU from them. ParseRequest dispatches on the packet's command letter to a handler, frames
 * the handler's payload with FormatResponse, and reports through out flags whether an ack, an
 * interrupt reply or a disconnect is due. Register traffic goes through the RegInfos table, memory
 * and flash through the cpu's block calls, and breakpoints and run control straight to the cpu.
 * The ack flag is the only field that changes after construction; a QStartNoAckMode query clears
 * it for the rest of the session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Emulator.Devices;
using System.Text;


namespace Emulator
{
    public class GdbSession
    {
        /// <summary>
        /// Every handler reads or changes the emulated target through this one CPU; the session
        /// holds no copy of registers or memory.
        /// </summary>
        Stm32Cpu cpu;

        public GdbSession(Stm32Cpu cpu)
        {
            this.cpu = cpu;
        }

        /// <summary>
        /// Frames a payload as $payload#checksum. The checksum covers the whole payload, also the
        /// leading 'l' that the qXfer XML replies here start with.
        /// </summary>
        public static string FormatResponse(string response)
        {
            return "$" + response + "#" + GdbPacket.CalculateChecksum(response);
        }

        /// <summary>
        /// Starts true and is set false only by the StartNoAckMode query; nothing sets it back, so
        /// acks stay off for the life of this session.
        /// </summary>
        bool shouldAck = true;

        /// <summary>
        /// Returns the framed reply, or null when no reply should be sent: for an empty command
        /// letter, for 'k', and when a handler returns null. The out shouldAck is copied from the
        /// field before dispatch, so the QStartNoAckMode packet that turns acks off is itself still
        /// acked and only later packets are not.
        /// </summary>
        public string ParseRequest(GdbPacket packet, out bool isSignal, out bool shouldAck, out bool shouldDisconnect)
        {
            shouldAck = this.shouldAck;
            string result = null;
            isSignal = false;
            shouldDisconnect = false;

            // A raw 0x03 byte is an interrupt request. It presets the "T02" stop reply, but the
            // switch below still runs, and a matching case replaces the result.
            if (packet.GetBytes()[0] == 0x3)
            {
                result = "T02";
                isSignal = true;
            }

            switch (packet.CommandName)
            {
                case '\0':
                    return null;
                case 'q':
                    result = GeneralQueryResponse(packet);
                    break;
                case 'Q':
                    result = GeneralQueryResponse(packet);
                    break;
                case '?': //reason for last stop
                    result = GetTargetHaltedReason(packet);
                    break;
                case '!': //use extended mode
                    result = "OK";
                    break;
                case 'g':
                    result = ReadRegisters(packet);
                    break;
                case 'G':
                    result = WriteRegisters(packet);
                    break;
                case 'm':
                    result = ReadMemory(packet);
                    break;
                case 'M':
                    result = WriteMemory(packet);
                    break;
                case 'X':
                    result = WriteMemoryBinary(packet);
                    break;
                case 'p':
                    result = GetRegister(packet);
                    break;
                case 'P':
                    result = SetRegister(packet);
                    break;
                case 'v':
                    result = ExecutionRequest(packet);
                    break;
                case 's':
                    result = "T05"; //step
                    break;
                case 'z':
                    result = RemoveBreakpoint(packet);
                    break;
                case 'Z':
                    result = SetBreakpoint(packet);
                    break;
                case 'k':
                    break;
                case 'H':
                    // An empty payload still goes out framed as "$#00"; gdb reads an empty reply
                    // as "not supported" rather than as an error.
                    result = ""; //set thread for operation
                    break;
                case 'c':
                    result = "T05";
                    break;
                case 'D':
                    result = "OK";
                    shouldDisconnect = true;
                    break;
                case 'T':
                    result = "OK";
                    break;
            }
            
            // Every non-null payload is framed here, including the empty string, so handlers
            // return bare payloads and never add '$' or the checksum themselves.
            if (result != null)
                return FormatResponse(result);

            return null;
        }

        /// <summary>
        /// Handles both 'q' and 'Q' packets; parms[0] is the query name and later entries are its
        /// fields. Any query not matched below, and any Xfer object not listed, gets "OK" from the
        /// final return.
        /// </summary>
        string GeneralQueryResponse(GdbPacket packet)
        {
            var parms = packet.GetCommandParameters();
            
            var cmdName = parms[0];

            if (cmdName == "Supported")
            {
                // PacketSize is hex, so 0xc00 tells gdb it may send packets of up to 3072 bytes.
                // The '+' features tell gdb which qXfer objects and modes it may request.
                return "PacketSize=c00" 
                    + ";qXfer:memory-map:read+" 
                    + ";qXfer:features:read+"
                    + ";QStartNoAckMode+"
                    + ";QNonStop+"
                    + ";qXfer:threads:read+"
                    + ";hwbreak+"
                    + ";swbreak+"
                    ;
            }
            else if (cmdName == "Xfer")
            {
                if (parms.Length >= 4 && parms[1] == "features" && parms[2] == "read" && parms[3] == "target.xml")
                {
                    // The whole target description is returned at once with the 'l' (last chunk)
                    // prefix, whatever offset and length gdb asked for, so gdb stops after one
                    // request.
                    return xmlFeatures;
                }
                else if (parms.Length >= 3 && parms[1] == "threads" && parms[2] == "read")
                {
                    // Reports a single thread with id 1, the same id the stop reply and the QC1
                    // answer use.
                    return "l<?xml version=\"1.0\"?><threads><thread id=\"1\" core=\"0\" name=\"main\"></thread></threads>";
                }
                else if (parms.Length >= 3 && parms[1] == "memory-map" && parms[2] == "read")
                {
                    return memMapXml;
                }
            }
            else if (cmdName == "NonStop")
            {
                // Entering non-stop mode halts the emulated CPU before "OK" is sent.
                cpu.DebugSuspend();
                return "OK";
            }
            else if (cmdName == "StartNoAckMode")
            {
                shouldAck = false;
                return "OK";
            }
            else if (cmdName == "Attached")
            {
                // "1" reports that the session is attached to an existing process.
                return "1";
            }
            else if (cmdName == "C") //current thread
            {
                return "QC1";
            }
            else if (cmdName == "Offsets")
            {
                return "";
            }
            else if (cmdName == "TStatus")
            {
                return "";
            }
            else if (cmdName == "Symbol")
            {
                return "";
            }
            else if (cmdName == "Rcmd")
            {
                //some commands sent by openocd
                if (parms.Length > 1 && parms[1] == "57726974654450203078322030783030303030304630")
                { //WriteDP
                    return "4f2e4b2e0a";
                }
                else if (parms.Length > 1 && parms[1] == "52656164415020307832")
                {
                    return "4f2e4b2e3a307865303066666664300a";
                }
                else if (parms.Length > 1 && parms[1] == "7265736574") //reset
                {
                    // The CPU is reset before the reply string is returned, so gdb sees the output
                    // only after the reset has happened.
                    cpu.Reset();
                    return "53544d3332205375636365737366756c6c7920636f6d706c65746564207265736574206f7065726174696f6e0a";
                }
            }
            
            return "OK";
        }

        /// <summary>
        /// Handles the 'v' packets. Parameters come split so that "vCont;s:1" gives "Cont", "s",
        /// "1". Returns null for an unknown v command, which makes ParseRequest send nothing.
        /// </summary>
        string ExecutionRequest(GdbPacket packet)
        {
            var cmdName = packet.GetCommandParameters()[0];
            if (cmdName == "Cont?")
            {
                // gdb uses vCont only when both c and C are advertised, and stops a thread in
                // non-stop mode only with t. The range-step action is not advertised.
                return "vCont;c;C;s;S;t"; //c signal sig ; s signal sig ; r start,end ; t
            }
            else if (cmdName == "Cont")
            {
                // "vCont;c" starts the CPU running, and "OK" is returned at once rather than a
                // stop reply.
                if (packet.GetCommandParameters()[1] == "c")
                {
                    cpu.Run();
                }
                else if (packet.GetCommandParameters()[1] == "s")
                {
                    // The thread id is parsed as decimal before being handed to Step.
                    var thread = int.Parse(packet.GetCommandParameters()[2]);
                    cpu.Step(thread);
                }
                else if (packet.GetCommandParameters()[1] == "t")
                {
                    var thread = int.Parse(packet.GetCommandParameters()[2]);
                    cpu.Suspend();
                }
                return "OK";
            }
            else if (cmdName.StartsWith("MustReplyEmpty"))
            {
                // The protocol requires an empty reply to vMustReplyEmpty, and gdb uses it to
                // check how unknown v packets are answered.
                return "";
            }
            else if (cmdName == "Stopped")
            {
                return "OK";
            }
            else if (cmdName == "FlashErase")
            {
                var parms = packet.GetCommandParameters();

                // Both fields of "vFlashErase:addr,length" are hex, e.g. "8000000,4000" erases
                // 0x4000 bytes from 0x8000000.
                uint addr = Convert.ToUInt32(parms[1], 16);
                uint len = Convert.ToUInt32(parms[2], 16);

                cpu.FlashErase(addr, len);

                return "OK";
            }
            else if (cmdName == "FlashWrite")
            {
                var parms = packet.GetCommandParameters();
                uint addr = Convert.ToUInt32(parms[1], 16);

                // The search for ':' starts at offset 13, past the ':' that ends the command name,
                // so the one found is the colon after the address and the data that follows is
                // binary.
                cpu.FlashWrite(addr, ExtractBinaryData(packet, 13));
                
                return "OK";
            }
            else if (cmdName == "FlashDone")
            {
                return "OK";
            }
            else if (cmdName == "Kill")
            {
                return "OK";
            }
            
            return null;
        }

        /// <summary>
        /// Returns the unescaped binary data that follows the first ':' at or after startsearch.
        /// The offset must be past any earlier ':' in the packet, or the data would start too soon.
        /// Throws when no ':' is found.
        /// </summary>
        byte[] ExtractBinaryData(GdbPacket packet, int startsearch)
        {
            byte[] bytes = packet.GetBytes();
            int len = packet.Length;

            int paramStart = 0;
            for (int i = startsearch; i < len; i++)
            {
                if (bytes[i] == ':')
                {
                    paramStart = i + 1;
                    break;
                }
            }

            // paramStart is always at least 1 once a ':' is found, because it is set to i + 1;
            // zero therefore means the search failed.
            if (paramStart == 0) //some error, it means ':' was not found
                throw new Exception("invalid packet");

            var paramBytes = new List<byte>();
            bool nextEscaped = false;
            // The loop stops three bytes before the packet length, which leaves out the '#' and
            // two checksum characters that close a framed packet.
            for (int i = paramStart; i < len - 3; i++)
            {
                if (!nextEscaped)
                {
                    // The '}' byte is not added itself. It only marks the next byte, so "}]"
                    // decodes to 0x5d ^ 0x20 = 0x7d, a literal '}'.
                    if (bytes[i] == (byte)'}') //this is an escaped character, xor next by 0x20 
                    {
                        nextEscaped = true;
                    }
                    else
                        paramBytes.Add(bytes[i]);
                }
                else
                {
                    paramBytes.Add((byte)(bytes[i] ^ 0x20));
                    nextEscaped = false;
                }
            }

            return paramBytes.ToArray();
        }

        /// <summary>
        /// The getter returns the register's raw bytes from BitConverter in host byte order, 4 for
        /// 32-bit registers and 8 for doubles. The setter reads the same layout from the front of
        /// the byte array.
        /// </summary>
        delegate byte[] GetReg(Stm32Cpu cpu);
        delegate void SetReg(Stm32Cpu cpu, byte[] val);
        /// <summary>
        /// Getter and setter for one register. Its place in RegInfos is the order ReadRegisters
        /// emits; SetRegister maps gdb's register number to it.
        /// </summary>
        struct RegInfo
        {
            public string Name;
            public SetReg SetRegFunc;
            public GetReg GetRegFunc;
        }

        /// <summary>
        /// The 40 entries are ordered R0..PC, xPSR, D0..D15, fpscr, then the six system registers,
        /// matching the order of target.xml. Index 16 is xPSR, 17..32 are D0..D15, 33 is fpscr and
        /// 34..39 run from PRIMASK to PSP. Adding or moving an entry shifts both the 'g' reply
        /// layout and the number mapping in SetRegister.
        /// </summary>
        RegInfo[] RegInfos = new[]
        {
            new RegInfo() {
                Name = "R0",
                GetRegFunc = (c) => BitConverter.GetBytes(c.GetGpRegister(0)), 
                SetRegFunc = (c, b) => { c.SetGpRegister(0, BitConverter.ToUInt32(b, 0)); }
            },
            new RegInfo() {
                Name = "R1",
                GetRegFunc = (c) => BitConverter.GetBytes(c.GetGpRegister(1)), 
                SetRegFunc = (c, b) => { c.SetGpRegister(1, BitConverter.ToUInt32(b, 0)); }
            },
            new RegInfo() {
                Name = "R2",
                GetRegFunc = (c) => BitConverter.GetBytes(c.GetGpRegister(2)), 
                SetRegFunc = (c, b) => { c.SetGpRegister(2, BitConverter.ToUInt32(b, 0)); }
            },
            new RegInfo() {
                Name = "R3",
                GetRegFunc = (c) => BitConverter.GetBytes(c.GetGpRegister(3)), 
                SetRegFunc = (c, b) => { c.SetGpRegister(3, BitConverter.ToUInt32(b, 0)); }
            },
            new RegInfo() {
                Name = "R4",
                GetRegFunc = (c) => BitConverter.GetBytes(c.GetGpRegister(4)), 
                SetRegFunc = (c, b) => { c.SetGpRegister(4, BitConverter.ToUInt32(b, 0)); }
            },
            new RegInfo() {
                Name = "R5",
                GetRegFunc = (c) => BitConverter.GetBytes(c.GetGpRegister(5)), 
                SetRegFunc = (c, b) => { c.SetGpRegister(5, BitConverter.ToUInt32(b, 0)); }
            },
            new RegInfo() {
                Name = "R6",
                GetRegFunc = (c) => BitConverter.GetBytes(c.GetGpRegister(6)), 
                SetRegFunc = (c, b) => { c.SetGpRegister(6, BitConverter.ToUInt32(b, 0)); }
            },
            new RegInfo() {
                Name = "R7",
                GetRegFunc = (c) => BitConverter.GetBytes(c.GetGpRegister(7)), 
                SetRegFunc = (c, b) => { c.SetGpRegister(7, BitConverter.ToUInt32(b, 0)); }
            },
            new RegInfo() {
                Name = "R8",
                GetRegFunc = (c) => BitConverter.GetBytes(c.GetGpRegister(8)), 
                SetRegFunc = (c, b) => { c.SetGpRegister(8, BitConverter.ToUInt32(b, 0)); }
            },
            new RegInfo() {
                Name = "R9",
                GetRegFunc = (c) => BitConverter.GetBytes(c.GetGpRegister(9)), 
                SetRegFunc = (c, b) => { c.SetGpRegister(9, BitConverter.ToUInt32(b, 0)); }
            },
            new RegInfo() {
                Name = "R10",
                GetRegFunc = (c) => BitConverter.GetBytes(c.GetGpRegister(10)), 
                SetRegFunc = (c, b) => { c.SetGpRegister(10, BitConverter.ToUInt32(b, 0)); }
            },
            new RegInfo() {
                Name = "R11",
                GetRegFunc = (c) => BitConverter.GetBytes(c.GetGpRegister(11)), 
                SetRegFunc = (c, b) => { c.SetGpRegister(11, BitConverter.ToUInt32(b, 0)); }
            },
            new RegInfo() {
                Name = "R12",
                GetRegFunc = (c) => BitConverter.GetBytes(c.GetGpRegister(12)), 
                SetRegFunc = (c, b) => { c.SetGpRegister(12, BitConverter.ToUInt32(b, 0)); }
            },
            new RegInfo() {
                Name = "SP",
                GetRegFunc = (c) => BitConverter.GetBytes(c.GetGpRegister(13)), 
                SetRegFunc = (c, b) => { c.SetGpRegister(13, BitConverter.ToUInt32(b, 0)); }
            },
            new RegInfo() {
                Name = "LR",
                GetRegFunc = (c) => BitConverter.GetBytes(c.GetGpRegister(14)), 
                SetRegFunc = (c, b) => { c.SetGpRegister(14, BitConverter.ToUInt32(b, 0)); }
                
            },
            new RegInfo() {
                Name = "PC",
                GetRegFunc = (c) => BitConverter.GetBytes(c.GetGpRegister(15)), 
                SetRegFunc = (c, b) => { c.SetGpRegister(15, BitConverter.ToUInt32(b, 0)); }
            },
            new RegInfo() {
                Name = "xPSR",
                GetRegFunc = (c) => BitConverter.GetBytes(c.GetxPSR()), 
                SetRegFunc = (c, b) => { c.SetxPSR(BitConverter.ToUInt32(b, 0)); }
            },            

            new RegInfo() {
                Name = "D0",
                GetRegFunc = (c) => BitConverter.GetBytes(c.GetFpRegister(0)),
                SetRegFunc = (c, b) => { c.SetFpRegister(0, BitConverter.ToDouble(b, 0)); }
            },
            new RegInfo() {
                Name = "D1",
                GetRegFunc = (c) => BitConverter.GetBytes(c.GetFpRegister(1)), 
                SetRegFunc = (c, b) => { c.SetFpRegister(1, BitConverter.ToDouble(b, 0)); }
            },
            new RegInfo() {
                Name = "D2",
                GetRegFunc = (c) => BitConverter.GetBytes(c.GetFpRegister(2)), 
                SetRegFunc = (c, b) => { c.SetFpRegister(2, BitConverter.ToDouble(b, 0)); }
            },
            new RegInfo() {
                Name = "D3",
                GetRegFunc = (c) => BitConverter.GetBytes(c.GetFpRegister(3)), 
                SetRegFunc = (c, b) => { c.SetFpRegister(3, BitConverter.ToDouble(b, 0)); }
            },
            new RegInfo() {
                Name = "D4",
                GetRegFunc = (c) => BitConverter.GetBytes(c.GetFpRegister(4)), 
                SetRegFunc = (c, b) => { c.SetFpRegister(4, BitConverter.ToDouble(b, 0)); }
            },
            new RegInfo() {
                Name = "D5",
                GetRegFunc = (c) => BitConverter.GetBytes(c.GetFpRegister(5)), 
                SetRegFunc = (c, b) => { c.SetFpRegister(5, BitConverter.ToDouble(b, 0)); }
            },
            new RegInfo() {
                Name = "D6",
                GetRegFunc = (c) => BitConverter.GetBytes(c.GetFpRegister(6)), 
                SetRegFunc = (c, b) => { c.SetFpRegister(6, BitConverter.ToDouble(b, 0)); }
            },
            new RegInfo() {
                Name = "D7",
                GetRegFunc = (c) => BitConverter.GetBytes(c.GetFpRegister(7)), 
                SetRegFunc = (c, b) => { c.SetFpRegister(7, BitConverter.ToDouble(b, 0)); }
            },
            new RegInfo() {
                Name = "D8",
                GetRegFunc = (c) => BitConverter.GetBytes(c.GetFpRegister(8)), 
                SetRegFunc = (c, b) => { c.SetFpRegister(8, BitConverter.ToDouble(b, 0)); }
            },
            new RegInfo() {
                Name = "D9",
                GetRegFunc = (c) => BitConverter.GetBytes(c.GetFpRegister(9)), 
                SetRegFunc = (c, b) => { c.SetFpRegister(9, BitConverter.ToDouble(b, 0)); }
            },
            new RegInfo() {
                Name = "D10",
                GetRegFunc = (c) => BitConverter.GetBytes(c.GetFpRegister(10)), 
                SetRegFunc = (c, b) => { c.SetFpRegister(10, BitConverter.ToDouble(b, 0)); }
            },
            new RegInfo() {
                Name = "D11",
                GetRegFunc = (c) => BitConverter.GetBytes(c.GetFpRegister(11)), 
                SetRegFunc = (c, b) => { c.SetFpRegister(11, BitConverter.ToDouble(b, 0)); }
            },
            new RegInfo() {
                Name = "D12",
                GetRegFunc = (c) => BitConverter.GetBytes(c.GetFpRegister(12)), 
                SetRegFunc = (c, b) => { c.SetFpRegister(12, BitConverter.ToDouble(b, 0)); }
            },
            new RegInfo() {
                Name = "D13",
                GetRegFunc = (c) => BitConverter.GetBytes(c.GetFpRegister(13)), 
                SetRegFunc = (c, b) => { c.SetFpRegister(13, BitConverter.ToDouble(b, 0)); }
            },
            new RegInfo() {
                Name = "D14",
                GetRegFunc = (c) => BitConverter.GetBytes(c.GetFpRegister(14)), 
                SetRegFunc = (c, b) => { c.SetFpRegister(14, BitConverter.ToDouble(b, 0)); }
            },
            new RegInfo() {
                Name = "D15",
                GetRegFunc = (c) => BitConverter.GetBytes(c.GetFpRegister(15)), 
                SetRegFunc = (c, b) => { c.SetFpRegister(15, BitConverter.ToDouble(b, 0)); }
            },
            new RegInfo() {
                Name = "fpscr",
                GetRegFunc = (c) => BitConverter.GetBytes((uint)0), 
                SetRegFunc = (c, b) => { }
            },

            new RegInfo() {
                Name = "PRIMASK",
                GetRegFunc = (c) => BitConverter.GetBytes(c.GetPRIMASK()),
                SetRegFunc = (c, b) => { c.SetPRIMASK(BitConverter.ToUInt32(b, 0)); }
            },
            new RegInfo() {
                Name = "BASEPRI",
                GetRegFunc = (c) => BitConverter.GetBytes(c.GetBASEPRI()),
                SetRegFunc = (c, b) => { c.SetBASEPRI(BitConverter.ToUInt32(b, 0)); }
            },            
            new RegInfo() {
                Name = "FAULTMASK",
                GetRegFunc = (c) => BitConverter.GetBytes(c.GetFAULTMASK()),
                SetRegFunc = (c, b) => { c.SetFAULTMASK(BitConverter.ToUInt32(b, 0)); }
            },            
            new RegInfo() {
                Name = "CONTROL",
                GetRegFunc = (c) => BitConverter.GetBytes(c.GetCONTROL()), 
                SetRegFunc = (c, b) => { c.SetCONTROL(BitConverter.ToUInt32(b, 0)); }
            },
            new RegInfo() {
                Name = "MSP",
                GetRegFunc = (c) => BitConverter.GetBytes(c.GetMSP()), 
                SetRegFunc = (c, b) => { c.SetMSP(BitConverter.ToUInt32(b, 0)); }
            },
            new RegInfo() {
                Name = "PSP",
                GetRegFunc = (c) => BitConverter.GetBytes(c.GetPSP()), 
                SetRegFunc = (c, b) => { c.SetPSP(BitConverter.ToUInt32(b, 0)); }
            },
        };

        /// <summary>
        /// Registers without a regnum attribute take the number after the previous register. With
        /// xpsr pinned at 25, d0..d15 become 26..41 and fpscr 42, and PRIMASK..PSP take 93..98. The
        /// leading 'l' is the qXfer last-chunk marker and is not part of the XML.
        /// </summary>
        string xmlFeatures = "l"
+ "<?xml version=\"1.0\"?>"
+ "<!-- Copyright (C) 2009, 2010, 2011 Free Software Foundation, Inc."
+ ""
+ "     Copying and distribution of this file, with or without modification,"
+ "     are permitted in any medium without royalty provided the copyright"
+ "     notice and this notice are preserved.  -->"
+ "<!DOCTYPE target SYSTEM \"gdb-target.dtd\"><target>"
+ "<feature name=\"org.gnu.gdb.arm.m-profile\">"
+ "  <reg name=\"r0\" bitsize=\"32\"/>"
+ "  <reg name=\"r1\" bitsize=\"32\"/>"
+ "  <reg name=\"r2\" bitsize=\"32\"/>"
+ "  <reg name=\"r3\" bitsize=\"32\"/>"
+ "  <reg name=\"r4\" bitsize=\"32\"/>"
+ "  <reg name=\"r5\" bitsize=\"32\"/>"
+ "  <reg name=\"r6\" bitsize=\"32\"/>"
+ "  <reg name=\"r7\" bitsize=\"32\"/>"
+ "  <reg name=\"r8\" bitsize=\"32\"/>"
+ "  <reg name=\"r9\" bitsize=\"32\"/>"
+ "  <reg name=\"r10\" bitsize=\"32\"/>"
+ "  <reg name=\"r11\" bitsize=\"32\"/>"
+ "  <reg name=\"r12\" bitsize=\"32\"/>"
+ "  <reg name=\"sp\" bitsize=\"32\" type=\"data_ptr\"/>"
+ "  <reg name=\"lr\" bitsize=\"32\"/>"
+ "  <reg name=\"pc\" bitsize=\"32\" type=\"code_ptr\"/>"
+ "  <reg name=\"xpsr\" bitsize=\"32\" regnum=\"25\"/>"
+ "</feature>"
+ "<feature name=\"org.gnu.gdb.arm.vfp\">"
+ "  <reg name=\"d0\" bitsize=\"64\" type=\"ieee_double\"/>"
+ "  <reg name=\"d1\" bitsize=\"64\" type=\"ieee_double\"/>"
+ "  <reg name=\"d2\" bitsize=\"64\" type=\"ieee_double\"/>"
+ "  <reg name=\"d3\" bitsize=\"64\" type=\"ieee_double\"/>"
+ "  <reg name=\"d4\" bitsize=\"64\" type=\"ieee_double\"/>"
+ "  <reg name=\"d5\" bitsize=\"64\" type=\"ieee_double\"/>"
+ "  <reg name=\"d6\" bitsize=\"64\" type=\"ieee_double\"/>"
+ "  <reg name=\"d7\" bitsize=\"64\" type=\"ieee_double\"/>"
+ "  <reg name=\"d8\" bitsize=\"64\" type=\"ieee_double\"/>"
+ "  <reg name=\"d9\" bitsize=\"64\" type=\"ieee_double\"/>"
+ "  <reg name=\"d10\" bitsize=\"64\" type=\"ieee_double\"/>"
+ "  <reg name=\"d11\" bitsize=\"64\" type=\"ieee_double\"/>"
+ "  <reg name=\"d12\" bitsize=\"64\" type=\"ieee_double\"/>"
+ "  <reg name=\"d13\" bitsize=\"64\" type=\"ieee_double\"/>"
+ "  <reg name=\"d14\" bitsize=\"64\" type=\"ieee_double\"/>"
+ "  <reg name=\"d15\" bitsize=\"64\" type=\"ieee_double\"/>"
+ "  <reg name=\"fpscr\" bitsize=\"32\" type=\"int\" group=\"float\"/>"
+ "  <reg name=\"PRIMASK\" bitsize=\"32\" regnum=\"93\"/>"
+ "  <reg name=\"BASEPRI\" bitsize=\"32\" regnum=\"94\"/>"
+ "  <reg name=\"FAULTMASK\" bitsize=\"32\" regnum=\"95\"/>"
+ "  <reg name=\"CONTROL\" bitsize=\"32\" regnum=\"96\"/>"
+ "  <reg name=\"MSP\" bitsize=\"32\" regnum=\"97\"/>"
+ "  <reg name=\"PSP\" bitsize=\"32\" regnum=\"98\"/>  "
+ "  </feature>"
+ "</target>";

        /// <summary>
        /// Declares RAM below 0x8000000, 0x80000 bytes (512 KiB) of flash from 0x8000000, and RAM
        /// again from 0x8080000, where flash ends. gdb sends flash writes to the flash region as
        /// vFlashErase/vFlashWrite packets, with erases aligned to the 0x4000 blocksize.
        /// </summary>
        string memMapXml = "l"
+ "<?xml version=\"1.0\"?>\n"
+ "<!DOCTYPE memory-map\n"
+ "          PUBLIC \"+//IDN gnu.org//DTD GDB Memory Map V1.0//EN\"\n"
+ "                 \"http://sourceware.org/gdb/gdb-memory-map.dtd\">" +
"<memory-map>" + 
"<memory type=\"ram\" start=\"0x0\" length=\"0x8000000\"/>" + 
"<memory type=\"flash\" start=\"0x8000000\" length=\"0x80000\">\n"
        + "<property name=\"blocksize\">0x4000</property>\n"
        + "</memory>" +
"<memory type=\"ram\" start=\"0x8080000\" length=\"0xf7f7ffff\"/>" + 
"</memory-map>";

        string GetTargetHaltedReason(GdbPacket packet)
        {
            // Always reports stop signal 5 (trap) on thread 1, core 0, whatever actually stopped
            // the CPU.
            return "T05thread:1;core:0;";
        }

        /// <summary>
        /// Concatenates every register's hex in RegInfos order with no separators. 24 32-bit
        /// registers at 8 digits and 16 doubles at 16 digits give 448 hex characters.
        /// </summary>
        string ReadRegisters(GdbPacket packet)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < RegInfos.Length; i++)
            {
                sb.Append(GetRegisterAsHex(RegInfos[i])); 
            }
            
            return sb.ToString();
        }

        string WriteRegisters(GdbPacket packet)
        {
            return "OK";
        }

        string GetRegister(GdbPacket packet)
        {
            return ""; //non supported 
        }

        /// <summary>
        /// Expects "n=v", with n gdb's hex register number and v hex bytes in target order. Returns
        /// E00 when '=' is missing, the digit count is odd, the number is not a register, or there
        /// are too few bytes.
        /// </summary>
        string SetRegister(GdbPacket packet)
        {
            // The command parameter is the text after 'P'; "19=78563412" splits into "19" and
            // "78563412".
            var regval = packet.GetCommandParameters()[0].Split('=');
            if (regval.Length < 2 || regval[1].Length % 2 != 0)
                return "E00";
            int regnum = Convert.ToInt32(regval[0], 16);
            // gdb numbers the registers as target.xml does: xpsr is 25, d0..d15 and fpscr follow,
            // and PRIMASK is 93. RegInfos holds them without the gaps.
            if ((regnum > 15 && regnum < 25) || (regnum > 42 && regnum < 93))
                return "E00";
            // Removes the gaps: 25 (xpsr) minus 9 gives index 16, 42 (fpscr) gives 33, and 93
            // (PRIMASK) minus 59 gives 34.
            regnum -= regnum >= 93 ? 59 : regnum >= 25 ? 9 : 0;
            if (regnum < 0 || regnum >= RegInfos.Length)
                return "E00";
            var bytes = new List<byte>();
            // Each pair of hex digits is one byte in the order sent, so "78563412" becomes 78 56
            // 34 12, which BitConverter reads as 0x12345678 on a little-endian host.
            for(int i = 0; i < regval[1].Length; i += 2)
            {
                bytes.Add(Convert.ToByte(regval[1].Substring(i, 2), 16));
            }
            // Reading the current value only gives its width, 4 or 8 bytes, so a short value is
            // refused before the setter would read past the array. Extra bytes are ignored.
            if (bytes.Count < RegInfos[regnum].GetRegFunc(cpu).Length)
                return "E00";
            RegInfos[regnum].SetRegFunc(cpu, bytes.ToArray());
            return "OK";
        }

        /// <summary>
        /// Writes the getter's bytes in their array order as two lowercase hex digits each, e.g.
        /// the value 1 in R0 becomes "01000000" on a little-endian host.
        /// </summary>
        string GetRegisterAsHex(RegInfo r)
        {
            var bytes = r.GetRegFunc(cpu);
            StringBuilder sb = new StringBuilder();
            foreach (var b in bytes)
                sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        /// <summary>
        /// Parses "addr,length" in hex, e.g. "20000000,4" reads four bytes from 0x20000000. A null
        /// block from the CPU means the read could not be served, and it turns into "E31".
        /// </summary>
        string ReadMemory(GdbPacket packet)
        {
            var parms = packet.GetCommandParameters();
            uint addr = Convert.ToUInt32(parms[0], 16);
            uint len = Convert.ToUInt32(parms[1], 16);

            var bytes = cpu.ReadMemoryBlock(addr, len);
            if (bytes == null)
                return "E31";

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < bytes.Length; i++)
            {
                sb.Append(bytes[i].ToString("x2"));
            }

            return sb.ToString();
        }

        string WriteMemory(GdbPacket packet)
        {
            var parms = packet.GetCommandParameters();
            // Both the address and the byte count are hex. The count decides how many digit pairs
            // are taken from the data, so "20000000,2:abcd" writes 0xab then 0xcd.
            uint addr = Convert.ToUInt32(parms[0], 16);
            uint len = Convert.ToUInt32(parms[1], 16);
            // The data follows the ':' as two hex digits a byte.
            var bytes = new byte[len];
            for (int i = 0; i < len; i++)
                bytes[i] = Convert.ToByte(parms[2].Substring(i * 2, 2), 16);
            cpu.WriteMemoryBlock(addr, bytes);
            return "OK";
        }
        
        string WriteMemoryBinary(GdbPacket packet)
        {
            var parms = packet.GetCommandParameters();
            uint addr = Convert.ToUInt32(parms[0], 16);
            uint len = Convert.ToUInt32(parms[1], 16);

            // gdb sends a zero-length X packet to learn whether binary writes are supported, so no
            // data is parsed and the CPU is not touched.
            if (len == 0) //just check for write capability
                return "OK";

            // Offset 2 skips the leading bytes before the address so that the ':' found is the one
            // that starts the binary data.
            var paramBytes = ExtractBinaryData(packet, 2);

            // The count after unescaping must equal the declared length; a mismatch throws instead
            // of writing a partial block.
            if (paramBytes.Length != len)
                throw new Exception("Invalid packet");

            cpu.WriteMemoryBlock(addr, paramBytes);

            return "OK";
        }

        string SetBreakpoint(GdbPacket packet)
        {
            // "Z1,8000100,2" gives parms of type, address and kind. The type is not read, so
            // software and hardware breakpoints are set alike, and the kind (2 here) is passed as
            // the breakpoint length.
            var parms = packet.GetCommandParameters();

            uint addr = Convert.ToUInt32(parms[1], 16);
            int length = Convert.ToInt32(parms[2], 16);
            
            cpu.SetBreakpoint(addr, length);
            return "OK";
        }

        /// <summary>
        /// Mirrors SetBreakpoint: the type is ignored and the same address and length go to the
        /// CPU, so the values must match what was set.
        /// </summary>
        string RemoveBreakpoint(GdbPacket packet)
        {
            var parms = packet.GetCommandParameters();

            uint addr = Convert.ToUInt32(parms[1], 16);
            int length = Convert.ToInt32(parms[2], 16);

            cpu.RemoveBreakpoint(addr, length);
            return "OK";
        }
    }
}
