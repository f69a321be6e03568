/*
 * Adds settable clock-enable and clock-rate properties to a memory-mapped register block;
 * subclasses may override them, and the ADC worker polls ClockEnabled.
 */
namespace Emulator
{
    public class ClockEnabledPeripheral : MemoryMappedRegisterBlock
    {
        public ClockEnabledPeripheral(uint startaddr)
            : base(startaddr)
        {
        }

        public ClockEnabledPeripheral(uint startaddr, MemoryMappedRegister[] regs) :
            base(startaddr, regs)
        {
        }

        public virtual bool ClockEnabled { get; set; }
        public virtual int ClockRate { get; set; }
    }
}
