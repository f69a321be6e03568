@ USART1 at 115200 baud from the 16 MHz HSI (BRR 0x8B), TX on PA9 and RX on PA10. Sends 'H',
@ then the RXNE interrupt stores each received byte at 0x20000000.
    .syntax unified
    .thumb
    .section .vectors, "a"
    .word 0x20020000
    .word reset
    .org (16 + 37) * 4
    .word usart1
    .text
    .thumb_func
reset:
    ldr r0, =0x40023800     @ RCC
    movs r1, #0x01          @ GPIOAEN
    str r1, [r0, #0x30]     @ AHB1ENR
    movs r1, #0x10          @ USART1EN
    str r1, [r0, #0x44]     @ APB2ENR
    ldr r0, =0x40020000     @ GPIOA
    ldr r1, =0x00280000     @ PA9, PA10 alternate function
    str r1, [r0]            @ MODER
    ldr r1, =0x00000770     @ AF7 on PA9 and PA10
    str r1, [r0, #0x24]     @ AFRH
    ldr r0, =0x40011000     @ USART1
    movs r1, #0x8B
    str r1, [r0, #0x08]     @ BRR
    ldr r1, =0x202C         @ UE, TE, RE, RXNEIE
    str r1, [r0, #0x0C]     @ CR1
    movs r1, #'H'
    str r1, [r0, #0x04]     @ DR
    ldr r0, =0xE000E104     @ NVIC_ISER1
    movs r1, #0x20          @ USART1 (IRQ 37)
    str r1, [r0]
    b .
    .thumb_func
usart1:
    ldr r0, =0x40011000
    ldr r1, [r0, #0x04]     @ DR
    ldr r0, =0x20000000
    str r1, [r0]
    bx lr
