using System;

namespace Emulator
{
    /// <summary>
    /// This class is used to emulate the GP Type 2 Timers (TIM9, TIM10, TIM11)
    /// </summary>
    public class GpType2TimerPeripheral : TimerPeripheral
    {
        /// <summary>
        /// No registers are mapped, so this timer type exposes nothing.
        /// </summary>
        public GpType2TimerPeripheral(uint startaddr) : base(startaddr)
        {
            SetRegs(new MemoryMappedRegister[]
                {
                });
        }
    }
}
