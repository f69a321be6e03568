namespace Emulator
{
    /// <summary>
    /// Interrupt numbers of the STM32F411 (its vector table position minus 16) for the
    /// peripherals that raise interrupts here.
    /// </summary>
    public enum Stm32Irq
    {
        EXTI0 = 6,
        EXTI1 = 7,
        EXTI2 = 8,
        EXTI3 = 9,
        EXTI4 = 10,
        DMA1STR0 = 11,
        DMA1STR1 = 12,
        DMA1STR2 = 13,
        DMA1STR3 = 14,
        DMA1STR4 = 15,
        DMA1STR5 = 16,
        DMA1STR6 = 17,
        EXTI9_5 = 23,
        TIM2 = 28,
        TIM3 = 29,
        TIM4 = 30,
        SPI1 = 35,
        SPI2 = 36,
        USART1 = 37,
        USART2 = 38,
        EXTI15_10 = 40,
        DMA1STR7 = 47,
        TIM5 = 50,
        SPI3 = 51,
        DMA2STR0 = 56,
        DMA2STR1 = 57,
        DMA2STR2 = 58,
        DMA2STR3 = 59,
        DMA2STR4 = 60,
        DMA2STR5 = 68,
        DMA2STR6 = 69,
        DMA2STR7 = 70,
        USART6 = 71,
        SPI4 = 84,
        SPI5 = 85
    }
}
