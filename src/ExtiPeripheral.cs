namespace Emulator
{
    /// <summary>
    /// This class is used to emulate the external interrupt controller. GPIO edges arrive through
    /// ExtiChanged; an edge selected in RTSR or FTSR sets the line's PR bit, and an unmasked line
    /// raises its interrupt.
    /// </summary>
    public class ExtiPeripheral : MemoryMappedRegisterBlock
    {
        private const uint LineMask = 0x007fffff;

        private Stm32Cpu cpu;
        private uint imr;
        private uint emr;
        private uint rtsr;
        private uint ftsr;
        private uint swier;
        private uint pr;

        public ExtiPeripheral(uint startaddr, Stm32Cpu cpu) : base(startaddr)
        {
            this.cpu = cpu;
            SetRegs(new MemoryMappedRegister[]
                {
                    new MemoryMappedRegister() //IMR
                    {
                        GetFunc = () => imr,
                        SetFunc = (val) => { imr = val & LineMask; }
                    },
                    new MemoryMappedRegister() //EMR
                    {
                        GetFunc = () => emr,
                        SetFunc = (val) => { emr = val & LineMask; }
                    },
                    new MemoryMappedRegister() //RTSR
                    {
                        GetFunc = () => rtsr,
                        SetFunc = (val) => { rtsr = val & LineMask; }
                    },
                    new MemoryMappedRegister() //FTSR
                    {
                        GetFunc = () => ftsr,
                        SetFunc = (val) => { ftsr = val & LineMask; }
                    },
                    new MemoryMappedRegister() //SWIER
                    {
                        GetFunc = () => swier,
                        SetFunc = (val) =>
                                        {
                                            // Writing 1 to a bit that reads 0 acts as an edge on
                                            // that line. The bit clears with its PR bit.
                                            uint set = val & ~swier & LineMask;
                                            swier |= set;
                                            for (int line = 0; line < 23; line++)
                                                if (((set >> line) & 1) == 1)
                                                    SetPending(line);
                                        }
                    },
                    new MemoryMappedRegister() //PR
                    {
                        GetFunc = () => pr,
                        SetFunc = (val) =>
                                        {
                                            // Pending bits clear by writing 1.
                                            pr &= ~val;
                                            swier &= ~val;
                                        }
                    }
                });
        }

        /// <summary>
        /// Called by a GPIO port when the pin selected for EXTI line pin changes level.
        /// </summary>
        public void ExtiChanged(int pin, bool high)
        {
            uint edges = high ? rtsr : ftsr;
            if (((edges >> pin) & 1) == 1)
                SetPending(pin);
        }

        private void SetPending(int line)
        {
            pr |= 1u << line;
            if (((imr >> line) & 1) == 0)
                return;
            // Lines 0 to 4 have a vector each; 5 to 9 and 10 to 15 share one. The lines above 15
            // (PVD, RTC, USB wakeup) have no source here.
            if (line <= 4)
                cpu.Interrupt((int)Stm32Irq.EXTI0 + line);
            else if (line <= 9)
                cpu.Interrupt((int)Stm32Irq.EXTI9_5);
            else if (line <= 15)
                cpu.Interrupt((int)Stm32Irq.EXTI15_10);
        }

        public void Reset()
        {
            imr = 0;
            emr = 0;
            rtsr = 0;
            ftsr = 0;
            swier = 0;
            pr = 0;
        }
    }
}
