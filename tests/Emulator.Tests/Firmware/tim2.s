@ TIM2 updates every millisecond (16 MHz / 16 / 1000); its handler counts at 0x20000000.
    .syntax unified
    .thumb
    .section .vectors, "a"
    .word 0x20020000
    .word reset
    .org (16 + 28) * 4
    .word tim2
    .text
    .thumb_func
reset:
    ldr r0, =0x40023800     @ RCC
    movs r1, #0x01          @ TIM2EN
    str r1, [r0, #0x40]     @ APB1ENR
    ldr r0, =0x40000000     @ TIM2
    movs r1, #15
    str r1, [r0, #0x28]     @ PSC
    ldr r1, =999
    str r1, [r0, #0x2C]     @ ARR
    movs r1, #1
    str r1, [r0, #0x0C]     @ DIER: UIE
    ldr r0, =0xE000E100     @ NVIC_ISER0
    ldr r1, =0x10000000     @ TIM2 (IRQ 28)
    str r1, [r0]
    ldr r0, =0x40000000
    movs r1, #1
    str r1, [r0]            @ CR1: CEN
    b .
    .thumb_func
tim2:
    ldr r0, =0x40000000
    movs r1, #0
    str r1, [r0, #0x10]     @ SR: clear UIF
    ldr r0, =0x20000000
    ldr r1, [r0]
    adds r1, #1
    str r1, [r0]
    bx lr
