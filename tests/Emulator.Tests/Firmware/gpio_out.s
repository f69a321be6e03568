@ Lights the four LEDs: PD12 to PD15 become outputs and are set in ODR.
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
    ldr r1, =0xF000
    str r1, [r0, #0x14]     @ ODR
    b .
