using System;
using System.Collections.Generic;
using System.Threading;

namespace Emulator
{
    /// <summary>
    /// This class is used to emulate the DMA controllers. A worker thread, as AdcPeripheral has,
    /// moves one data item of every enabled stream per pass while the clock is enabled and the
    /// controller is running. A peripheral stream moves an item only while the request wired to
    /// its stream and channel is raised; a memory-to-memory stream needs no request.
    /// </summary>
    public class DmaController : ClockEnabledPeripheral
    {
        /// <summary>
        /// One stream's registers, and how far its transfer has got: the addresses and the count
        /// to reload are taken from the registers when the stream is enabled.
        /// </summary>
        private class DmaStream
        {
            public uint CR;
            public uint NDTR;
            public uint PAR;
            public uint M0AR;
            public uint M1AR;
            public uint FCR;
            public uint Flags;
            public uint Reload;
            public uint PeriphAddr;
            public uint MemAddr;
        }

        /// <summary>
        /// Bit position of each stream's flags in LISR and HISR (streams 0 to 3 and 4 to 7).
        /// </summary>
        private static readonly int[] flagOffsets = { 0, 6, 16, 22 };

        private Stm32Cpu cpu;
        private int[] streamIrqs;
        private DmaStream[] streams = new DmaStream[8];
        private DmaRequest[,] requests = new DmaRequest[8, 8];

        private bool shutdown;
        private bool running;
        private Thread dmaThread;

        public DmaController(uint startaddr, Stm32Cpu cpu, int[] streamIrqs) : base(startaddr)
        {
            this.cpu = cpu;
            this.streamIrqs = streamIrqs;

            List<MemoryMappedRegister> regs = new List<MemoryMappedRegister>
            {
                // DMA_LISR
                new MemoryMappedRegister { GetFunc = () => GetFlags(0), SetFunc = val => { } },
                // DMA_HISR
                new MemoryMappedRegister { GetFunc = () => GetFlags(4), SetFunc = val => { } },
                // DMA_LIFCR
                new MemoryMappedRegister { GetFunc = () => 0, SetFunc = val => ClearFlags(0, val) },
                // DMA_HIFCR
                new MemoryMappedRegister { GetFunc = () => 0, SetFunc = val => ClearFlags(4, val) },
            };
            for (int s = 0; s < 8; s++)
            {
                DmaStream st = streams[s] = new DmaStream();
                regs.AddRange(new MemoryMappedRegister[]
                {
                    // DMA_SxCR
                    new MemoryMappedRegister
                    {
                        GetFunc = () => st.CR,
                        SetFunc = val =>
                        {
                            lock (st)
                            {
                                if ((val & 1) == 1 && (st.CR & 1) == 0)
                                {
                                    st.Reload = st.NDTR;
                                    st.PeriphAddr = st.PAR;
                                    st.MemAddr = st.M0AR;
                                }
                                st.CR = val & 0x0fefffff;
                            }
                        }
                    },
                    // DMA_SxNDTR: counts down as items move; writable only while the stream is off
                    new MemoryMappedRegister { GetFunc = () => st.NDTR, SetFunc = val => { if ((st.CR & 1) == 0) st.NDTR = val & 0xffff; } },
                    // DMA_SxPAR
                    new MemoryMappedRegister { GetFunc = () => st.PAR, SetFunc = val => { st.PAR = val; } },
                    // DMA_SxM0AR
                    new MemoryMappedRegister { GetFunc = () => st.M0AR, SetFunc = val => { st.M0AR = val; } },
                    // DMA_SxM1AR
                    new MemoryMappedRegister { GetFunc = () => st.M1AR, SetFunc = val => { st.M1AR = val; } },
                    // DMA_SxFCR: FIFO status 100 (empty) reads back with the settings
                    new MemoryMappedRegister { GetFunc = () => st.FCR | 0x20, SetFunc = val => { st.FCR = val & 0x87; } },
                });
            }
            SetRegs(regs.ToArray());

            Reset();
            running = false;
            dmaThread = new Thread(DmaFunc);
            // As with the ADC, the thread keeps the process alive until Kill is called.
            dmaThread.Priority = ThreadPriority.Lowest;
            dmaThread.Start();
        }

        /// <summary>
        /// requests[stream, channel] is the request that a stream serves when CHSEL selects that
        /// channel; null means nothing is wired there.
        /// </summary>
        public void SetupRequests(DmaRequest[,] requests)
        {
            this.requests = requests;
        }

        private uint GetFlags(int first)
        {
            uint val = 0;
            for (int i = 0; i < 4; i++)
                val |= streams[first + i].Flags << flagOffsets[i];
            return val;
        }

        /// <summary>
        /// A 1 written to a clear-flag bit clears that flag. The stream's lock keeps the worker
        /// from setting a flag at the same moment and losing it.
        /// </summary>
        private void ClearFlags(int first, uint val)
        {
            for (int i = 0; i < 4; i++)
                lock (streams[first + i])
                    streams[first + i].Flags &= ~(val >> flagOffsets[i]) & 0x3d;
        }

        /// <summary>
        /// Sets a flag (TEIF bit 3, HTIF bit 4, TCIF bit 5) and interrupts when its enable, one
        /// bit lower in CR, is set.
        /// </summary>
        private void SetFlag(int s, int flag)
        {
            streams[s].Flags |= 1u << flag;
            if (((streams[s].CR >> (flag - 1)) & 1) == 1)
                cpu.Interrupt(streamIrqs[s]);
        }

        /// <summary>
        /// Moves one item of stream s if it is enabled and may move; returns true if it did.
        /// </summary>
        private bool Transfer(int s)
        {
            DmaStream st = streams[s];
            lock (st)
            {
                if ((st.CR & 1) == 0)
                    return false;
                // DIR (bits 7:6): 0 peripheral to memory, 1 memory to peripheral, 2 memory to
                // memory from PAR to M0AR.
                uint dir = (st.CR >> 6) & 3;
                if (dir != 2)
                {
                    DmaRequest request = requests[s, (st.CR >> 25) & 7];
                    if (request == null || !request())
                        return false;
                }
                int psize = 1 << (int)((st.CR >> 11) & 3);
                int msize = 1 << (int)((st.CR >> 13) & 3);
                try
                {
                    if (dir == 1)
                        Move(st.MemAddr, msize, st.PeriphAddr, psize);
                    else
                        Move(st.PeriphAddr, psize, st.MemAddr, msize);
                }
                catch (Exception)
                {
                    // A bus error turns the stream off with TEIF.
                    st.CR &= ~1u;
                    SetFlag(s, 3);
                    return true;
                }
                // PINC (bit 9) and MINC (bit 10) step the addresses by the item size.
                if ((st.CR & 0x200) != 0)
                    st.PeriphAddr += (uint)psize;
                if ((st.CR & 0x400) != 0)
                    st.MemAddr += (uint)msize;
                st.NDTR--;
                if (st.NDTR == st.Reload / 2)
                    SetFlag(s, 4);
                if (st.NDTR == 0)
                {
                    // In circular mode (bit 8) the stream starts over; otherwise it turns off.
                    if ((st.CR & 0x100) != 0)
                    {
                        st.NDTR = st.Reload;
                        st.PeriphAddr = st.PAR;
                        st.MemAddr = st.M0AR;
                    }
                    else
                        st.CR &= ~1u;
                    SetFlag(s, 5);
                }
                return true;
            }
        }

        /// <summary>
        /// Reads an item of srcSize bytes and writes it as dstSize bytes through the CPU's memory
        /// map.
        /// </summary>
        private void Move(uint src, int srcSize, uint dst, int dstSize)
        {
            uint val = srcSize == 1 ? cpu.MemReadByte(src) : srcSize == 2 ? cpu.MemReadHalfWord(src) : cpu.MemReadWord(src);
            if (dstSize == 1)
                cpu.MemWrite((byte)val, dst);
            else if (dstSize == 2)
                cpu.MemWrite((ushort)val, dst);
            else
                cpu.MemWrite(val, dst);
        }

        public void Reset()
        {
            ClockEnabled = false;
            foreach (DmaStream st in streams)
            {
                lock (st)
                {
                    st.CR = 0;
                    st.NDTR = 0;
                    st.PAR = 0;
                    st.M0AR = 0;
                    st.M1AR = 0;
                    st.FCR = 0x01;
                    st.Flags = 0;
                }
            }
        }

        public void Kill()
        {
            shutdown = true;
        }

        public void Suspend()
        {
            running = false;
        }

        public void Run()
        {
            running = true;
        }

        void DmaFunc()
        {
            while (!shutdown)
            {
                bool moved = false;
                if (ClockEnabled && running)
                    for (int s = 0; s < 8; s++)
                        moved |= Transfer(s);
                // While nothing moves the thread polls once per millisecond.
                if (!moved)
                    Thread.Sleep(1);
            }
        }
    }
}
