@ Runs SysTick every millisecond (16000 cycles of HCLK); its handler counts at 0x20000000.
    .syntax unified
    .thumb
    .section .vectors, "a"
    .word 0x20020000
    .word reset
    .org 15 * 4
    .word systick
    .text
    .thumb_func
reset:
    ldr r0, =0xE000E010     @ SysTick
    ldr r1, =15999
    str r1, [r0, #4]        @ LOAD
    movs r1, #7             @ ENABLE, TICKINT, CLKSOURCE
    str r1, [r0]            @ CTRL
    b .
    .thumb_func
systick:
    ldr r0, =0x20000000
    ldr r1, [r0]
    adds r1, #1
    str r1, [r0]
    bx lr
