namespace Emulator
{
    /// <summary>
    /// Identifies one of the processor's general I/O ports (GpioA, GpioB, ... etc)
    /// </summary>
    public enum GpioPort
    {
        /// <summary>
        /// GpioA is pinned to 0 so the ports can be used as indexes; GpioH follows GpioE.
        /// </summary>
        GpioA=0,
        GpioB,
        GpioC,
        GpioD,
        GpioE,
        GpioH
    }
}
