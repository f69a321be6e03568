/*
 * Emulates one 16-pin GPIO port, keeping each pin's level in pinState and exposing the MODER, ODR,
 * BSRR, IDR and alternate-function registers. Writes that affect outputs call UpdatePortState,
 * which copies ODR bits into pinState for output-mode pins and raises GpioPinStateChanged for each
 * pin whose level changed. External code drives input pins through SetPinState, which forwards
 * edges to the EXTI peripheral when SYSCFG routes that line to this port. MODER and AFRL/AFRH
 * writes also ask the peripheral memory to recompute its pin mappings. Both UpdatePortState and
 * SetPinState do nothing while the clock is disabled.
 */
using System;

namespace Emulator
{
    /// <summary>
    /// This class is used to emulate the GPIO peripherals
    /// </summary>
    public class GpioPeripheral : ClockEnabledPeripheral
    {
        /// <summary>
        /// Identifies this port in raised events and when matching the SYSCFG EXTI source.
        /// </summary>
        private GpioPort port;
        /// <summary>
        /// Told to recompute pin mappings whenever MODER, AFRL or AFRH change and on Reset.
        /// </summary>
        private PeripheralMemory periph;
        private ExtiPeripheral exti;
        /// <summary>
        /// Its EXTICR registers pick which port drives each EXTI line in SetPinState.
        /// </summary>
        private SysCfgPeripheral sysCfg;
        private uint odr;
        private uint moder;
        private uint otyper;
        private uint ospeedr;
        private uint pupdr;
        private uint lckr;
        private uint afrl;
        private uint afrh;

        /// <summary>
        /// An event that indicates when a GPIO pin has changed state
        /// </summary>
        public event EventHandler<GpioEventArgs> GpioPinStateChanged;

        //Public accessors of needed registers
        public uint MODER { get { return moder; } }
        public uint AFRL { get { return afrl; } }
        public uint AFRH { get { return afrh; } }


        /// <summary>
        /// One entry per pin: output-mode pins mirror ODR, and other pins hold the last level given
        /// to SetPinState.
        /// </summary>
        bool[] pinState = new bool[16];


        public GpioPeripheral(GpioPort port, uint startaddr, PeripheralMemory periph, ExtiPeripheral exti, SysCfgPeripheral sysCfg) : base(startaddr)
        {
            this.port = port;
            this.periph = periph;
            this.exti = exti;
            this.sysCfg = sysCfg;
            SetRegs(new MemoryMappedRegister[]
                        {
                            new MemoryMappedRegister() //MODER
                            {
                                // MODER has two bits per pin, 0 input, 1 output, 2 alternate
                                // function, 3 analog.
                                GetFunc = () => moder,
                                SetFunc = (val) =>   {
                                                        moder = val;
                                                        // The port state is refreshed before the mappings,
                                                        // so a pin switched to output takes its ODR level
                                                        // straight away.
                                                        UpdatePortState();
                                                        periph.UpdatePeripheralPinMappings();
                                                     }
                            },
                            new MemoryMappedRegister() //OTYPER
                            {
                                GetFunc = () => otyper,
                                SetFunc = (val) => {
                                                        otyper = val;
                                                        // OTYPER does not affect pin levels here; this call
                                                        // only re-evaluates the output pins.
                                                        UpdatePortState();

                                                   }
                            },
                            new MemoryMappedRegister() //OSPEEDR
                            {
                                GetFunc = () => ospeedr,
                                SetFunc = (val) =>
                                                {
                                                    // Output speed, pull-up/pull-down and lock values
                                                    // are stored and read back only.
                                                    ospeedr = val;
                                                }
                            },
                            new MemoryMappedRegister() //PUPDR
                            {
                                GetFunc = () => pupdr,
                                SetFunc = (val) =>
                                                {
                                                    pupdr = val;
                                                }
                            },
                            new MemoryMappedRegister() //IDR
                            {
                                GetFunc = () => 
                                                {
                                                    // For example, with pin 0 in output mode and ODR bit
                                                    // 0 set, pin 3 in input mode and driven high, and
                                                    // the others input and low, IDR reads 0x9.
                                                    uint bit = 0;
                                                    uint idr = 0;
                                                    for (int i = 0; i < 16; i++)
                                                    {
                                                        // Shifts bind tighter than &, so this takes pin i's
                                                        // two MODER bits.
                                                        switch (moder >> (i * 2) & 0x3)
                                                        {
                                                            case 0: //Input
                                                                bit = pinState[i] ? 1u : 0u;
                                                                break;
                                                            case 1: //Output
                                                                // Output pins read back their ODR bit rather than
                                                                // pinState.
                                                                bit = odr >> i & 0x1;
                                                                break;
                                                            case 2: //Alternate function
                                                                // Alternate-function and analog pins always read 0.
                                                                bit = 0;
                                                                break;
                                                            case 3: //Analog
                                                                bit = 0;
                                                                break;
                                                        }
                                                        idr |= bit << i;
                                                    }
                                                    return idr;
                                                },
                                SetFunc = (val) =>
                                                {  //This register is read-only
                                                }
                            },
                            new MemoryMappedRegister() //ODR
                            {
                                GetFunc = () => odr,
                                SetFunc = (val) =>
                                                {
                                                    // The whole value is stored, so bits 16 to 31 are
                                                    // kept and read back even though no pin uses them.
                                                    odr = val;
                                                    UpdatePortState();
                                                }
                            },
                            new MemoryMappedRegister() //BSRR
                            {
                                GetFunc = () => 0,
                                SetFunc = (val) =>
                                                {
                                                    // The high half of BSRR resets ODR bits. The low
                                                    // half is then applied as a set, so when both halves
                                                    // name the same pin the set wins. For example,
                                                    // 0x00010001 leaves bit 0 set.
                                                    // Because val is shifted right by 16, ~(val >> 16)
                                                    // clears only the ODR bits named in the high half,
                                                    // and the upper 16 bits of ODR are also cleared.
                                                    odr &= ~(val >> 16);
                                                    odr |= val & 0xFFFF;
                                                    UpdatePortState();
                                                }
                            },
                            new MemoryMappedRegister() //LCKR
                            {
                                GetFunc = () => lckr,
                                SetFunc = (val) =>
                                                {
                                                    lckr = val;
                                                }
                            },
                            new MemoryMappedRegister() //AFRL
                            {
                                GetFunc = () => afrl,
                                SetFunc = (val) =>
                                                {
                                                    // Changing alternate functions for pins 0 to 7
                                                    // (AFRL) or 8 to 15 (AFRH) changes which peripheral
                                                    // a pin routes to, so the mappings are recomputed.
                                                    afrl = val;
                                                     periph.UpdatePeripheralPinMappings();
                                                }
                            },
                            new MemoryMappedRegister() //AFRH
                            {
                                GetFunc = () => afrh,
                                SetFunc = (val) =>
                                                {
                                                    afrh = val;
                                                     periph.UpdatePeripheralPinMappings();
                                                }
                            }
                        });
        }

        //Update the port state, this sets the PinIn state for each pin based on the ODR register
        private void UpdatePortState()
        {
            //Don't do anything if the clock isn't enabled
            if (!ClockEnabled)
                return;
            // A snapshot is kept so only pins whose level actually changes raise an event.
            bool[] oldState = new bool[16];
            Array.Copy(pinState, oldState, 16);
            for (int i=0;i<16;i++)
            {
                // Only output-mode pins are driven from ODR; input pins keep their externally set
                // level.
                if ((moder >> (i*2) & 0x3)==1)
                {
                    pinState[i] = ((odr>>i) & 0x1) == 1;
                    if (pinState[i]!=oldState[i])
                        OnGpioPinStateChanged(port, i, pinState[i]);
                }
            }
        }

        /// <summary>
        /// Set the state of a GPIO pin
        /// </summary>
        /// <param name="pin">The pin number to set</param>
        /// <param name="high">The state to set it to</param>
        public void SetPinState(int pin, bool high)
        {
            // While the clock is off the new level is dropped and pinState is left unchanged.
            if (!ClockEnabled)
                return;
            bool oldState = pinState[pin];
            
            // pin must be 0..15, otherwise pinState indexing throws.
            //Pin is in input mode
            if ((moder >> (pin * 2) & 0x3)==0)
            {
                // Only a change of level on an input-mode pin is an edge worth sending to EXTI;
                // repeating the same level does nothing.
                if (oldState != high)
                {
                    // If the switch matches no case the source stays 0, which selects port A.
                    uint extiSource = 0;
                    // Each EXTICR register holds four 4-bit fields; pin n uses EXTICR(n/4 + 1)
                    // shifted by 4*(n%4), so pin 6 reads EXTICR2 bits 8 to 11.
                    switch (pin)
                    {
                        case 0:
                            extiSource = sysCfg.SYSCFG_EXTICR1 & 0xF;
                            break;
                        case 1:
                            extiSource = (sysCfg.SYSCFG_EXTICR1 >> 4) & 0xF;
                            break;
                        case 2:
                            extiSource = (sysCfg.SYSCFG_EXTICR1 >> 8) & 0xF;
                            break;
                        case 3:
                            extiSource = (sysCfg.SYSCFG_EXTICR1 >> 12) & 0xF;
                            break;
                        case 4:
                            extiSource = (sysCfg.SYSCFG_EXTICR2) & 0xF;
                            break;
                        case 5:
                            extiSource = (sysCfg.SYSCFG_EXTICR2 >> 4) & 0xF;
                            break;
                        case 6:
                            extiSource = (sysCfg.SYSCFG_EXTICR2 >> 8) & 0xF;
                            break;
                        case 7:
                            extiSource = (sysCfg.SYSCFG_EXTICR2 >> 12) & 0xF;
                            break;
                        case 8:
                            extiSource = (sysCfg.SYSCFG_EXTICR3) & 0xF;
                            break;
                        case 9:
                            extiSource = (sysCfg.SYSCFG_EXTICR3 >> 4) & 0xF;
                            break;
                        case 10:
                            extiSource = (sysCfg.SYSCFG_EXTICR3 >> 8) & 0xF;
                            break;
                        case 11:
                            extiSource = (sysCfg.SYSCFG_EXTICR3 >> 12) & 0xF;
                            break;
                        case 12:
                            extiSource = (sysCfg.SYSCFG_EXTICR4) & 0xF;
                            break;
                        case 13:
                            extiSource = (sysCfg.SYSCFG_EXTICR4 >> 4) & 0xF;
                            break;
                        case 14:
                            extiSource = (sysCfg.SYSCFG_EXTICR4 >> 8) & 0xF;
                            break;
                        case 15:
                            extiSource = (sysCfg.SYSCFG_EXTICR4 >> 12) & 0xF;
                            break;
                    }
                    // Source codes 0 to 4 select ports A to E and 7 selects port H; any other code
                    // matches no port here and the edge is not forwarded.
                    if ((extiSource == 0 && port == GpioPort.GpioA) ||
                        (extiSource == 1 && port == GpioPort.GpioB) ||
                        (extiSource == 2 && port == GpioPort.GpioC) ||
                        (extiSource == 3 && port == GpioPort.GpioD) ||
                        (extiSource == 4 && port == GpioPort.GpioE) ||
                        (extiSource == 7 && port == GpioPort.GpioH))
                    {
                        exti.ExtiChanged(pin, high);
                    }
                }
            }
            // The level is stored whatever the mode; for an output pin it is replaced by the ODR
            // bit at the next UpdatePortState.
            pinState[pin] = high;
        }

        /// <summary>
        /// An internal function to invoke the pin state change event
        /// </summary>
        /// <param name="port">The GPIO port associated with this peripheral</param>
        /// <param name="pin">The GPIO pin number of the pin that changed state</param>
        /// <param name="state">The new state of the pin</param>
        protected void OnGpioPinStateChanged(GpioPort port, int pin, bool state)
        {
            // The null-conditional call skips raising the event when no handler is attached.
            GpioPinStateChanged?.Invoke(this, new GpioEventArgs(port, pin, state));
        }

        /// <summary>
        /// Reset the GPIO peripheral
        /// </summary>
        public void Reset()
        {
            // The clock is turned off and the registers go back to 0, their values at power-on.
            ClockEnabled = false;
            // pinState is not cleared, so pins keep their last levels until the port is driven
            // again.
            odr = moder = otyper = ospeedr = pupdr = lckr = afrl = afrh = 0;
            // Called after the clear so mappings are recomputed from the zeroed MODER and AFR
            // values.
            periph.UpdatePeripheralPinMappings();
        }
    }
}
