namespace Emulator
{
    /// <summary>
    /// Base of the timer peripherals. Timer DMA is not modelled, so no request is ever raised.
    /// </summary>
    public class TimerPeripheral : ClockEnabledPeripheral
    {
        public TimerPeripheral(uint startaddr) : base(startaddr)
        {
        }

        /// <summary>
        /// Turns the peripheral clock off, as the other peripherals' resets do.
        /// </summary>
        public virtual void Reset()
        {
            ClockEnabled = false;
        }

        public bool DmaReqCh1()
        {
            return false;
        }

        public bool DmaReqCh2()
        {
            return false;
        }

        public bool DmaReqCh3()
        {
            return false;
        }

        public bool DmaReqCh4()
        {
            return false;
        }

        public bool DmaReqUp()
        {
            return false;
        }

        public bool DmaReqTrig()
        {
            return false;
        }
    }
}
