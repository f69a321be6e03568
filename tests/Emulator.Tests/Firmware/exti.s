@ PA0 is an input on EXTI line 0 with a rising edge; the EXTI0 handler counts at 0x20000000.
    .syntax unified
    .thumb
    .section .vectors, "a"
    .word 0x20020000
    .word reset
    .org (16 + 6) * 4
    .word exti0
    .text
    .thumb_func
reset:
    ldr r0, =0x40023800     @ RCC
    movs r1, #0x01          @ GPIOAEN
    str r1, [r0, #0x30]     @ AHB1ENR
    ldr r1, =0x4000         @ SYSCFGEN
    str r1, [r0, #0x44]     @ APB2ENR
    ldr r0, =0x40013800     @ SYSCFG
    movs r1, #0
    str r1, [r0, #0x08]     @ EXTICR1: line 0 from port A
    ldr r0, =0x40013C00     @ EXTI
    movs r1, #1
    str r1, [r0, #0x08]     @ RTSR
    str r1, [r0]            @ IMR
    ldr r0, =0xE000E100     @ NVIC_ISER0
    movs r1, #0x40          @ EXTI0 (IRQ 6)
    str r1, [r0]
    b .
    .thumb_func
exti0:
    ldr r0, =0x40013C00
    movs r1, #1
    str r1, [r0, #0x14]     @ PR: clear line 0
    ldr r0, =0x20000000
    ldr r1, [r0]
    adds r1, #1
    str r1, [r0]
    bx lr
