@ DMA2 stream 0 copies four words from flash to 0x20000100 (memory to memory), then stream 7
@ channel 4 sends "Hello" to USART1 (115200 baud, TX on PA9).
    .syntax unified
    .thumb
    .section .vectors, "a"
    .word 0x20020000
    .word reset
    .text
    .thumb_func
reset:
    ldr r0, =0x40023800     @ RCC
    ldr r1, =0x00400001     @ DMA2EN, GPIOAEN
    str r1, [r0, #0x30]     @ AHB1ENR
    movs r1, #0x10          @ USART1EN
    str r1, [r0, #0x44]     @ APB2ENR
    ldr r0, =0x40020000     @ GPIOA
    ldr r1, =0x00080000     @ PA9 alternate function
    str r1, [r0]            @ MODER
    movs r1, #0x70          @ AF7 on PA9
    str r1, [r0, #0x24]     @ AFRH
    ldr r0, =0x40011000     @ USART1
    movs r1, #0x8B
    str r1, [r0, #0x08]     @ BRR
    movs r1, #0x80          @ DMAT
    str r1, [r0, #0x14]     @ CR3
    ldr r1, =0x2008         @ UE, TE
    str r1, [r0, #0x0C]     @ CR1
    ldr r0, =0x40026400     @ DMA2
    ldr r1, =words
    str r1, [r0, #0x18]     @ S0PAR
    ldr r1, =0x20000100
    str r1, [r0, #0x1C]     @ S0M0AR
    movs r1, #4
    str r1, [r0, #0x14]     @ S0NDTR
    ldr r1, =0x00005681     @ word sizes, MINC, PINC, memory to memory, EN
    str r1, [r0, #0x10]     @ S0CR
    ldr r1, =0x40011004     @ USART1 DR
    str r1, [r0, #0xC0]     @ S7PAR
    ldr r1, =hello
    str r1, [r0, #0xC4]     @ S7M0AR
    movs r1, #5
    str r1, [r0, #0xBC]     @ S7NDTR
    ldr r1, =0x08000441     @ channel 4, MINC, memory to peripheral, EN
    str r1, [r0, #0xB8]     @ S7CR
    b .
words:
    .word 0x11111111, 0x22222222, 0x33333333, 0x44444444
hello:
    .ascii "Hello"
