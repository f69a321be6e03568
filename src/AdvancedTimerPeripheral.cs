/*
 * Extends the timer peripheral with no added registers and a DmaReqCom query that always returns
 * false.
 */
namespace Emulator
{
    public class AdvancedTimerPeripheral : TimerPeripheral
    {
        public AdvancedTimerPeripheral(uint startaddr) :
            base(startaddr)
        {
            SetRegs(new MemoryMappedRegister[0]);
        }

        public bool DmaReqCom()
        {
            return false;
        }
    }
}
