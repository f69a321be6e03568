@ Copies .data from flash to SRAM, then counts in r4 in main. The LoadElf and debugger tests
@ use it.
    .syntax unified
    .thumb
    .section .vectors, "a"
    .word 0x20020000
    .word reset
    .text
    .thumb_func
reset:
    ldr r0, =_sidata
    ldr r1, =_sdata
    ldr r2, =_edata
1:  cmp r1, r2
    bhs main
    ldr r3, [r0], #4
    str r3, [r1], #4
    b 1b
    .thumb_func
main:
    adds r4, #1
    b main
    .data
    .word 0xC0FFEE42
