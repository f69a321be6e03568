@ Lights PD12 through ODR, then PD13 through the bit-band alias of ODR bit 13.
    .syntax unified
    .thumb
    .section .vectors, "a"
    .word 0x20020000
    .word reset
    .text
    .thumb_func
reset:
    ldr r0, =0x40023800     @ RCC
    movs r1, #0x08          @ GPIODEN
    str r1, [r0, #0x30]     @ AHB1ENR
    ldr r0, =0x40020C00     @ GPIOD
    ldr r1, =0x55000000     @ PD12..PD15 outputs
    str r1, [r0]            @ MODER
    ldr r1, =0x1000
    str r1, [r0, #0x14]     @ ODR: PD12
    ldr r0, =0x42000000 + (0x40020C14 - 0x40000000) * 32 + 13 * 4
    movs r1, #1
    str r1, [r0]            @ ODR bit 13
    b .
