@ Sends 'A' on USART1 with BRR 0x8B (115200 baud at the 16 MHz HSI), switches SYSCLK to the
@ PLL at 84 MHz with APB2 undivided, then sends 'B' with the same BRR.
    .syntax unified
    .thumb
    .section .vectors, "a"
    .word 0x20020000
    .word reset
    .text
    .thumb_func
reset:
    ldr r0, =0x40023800     @ RCC
    movs r1, #0x01          @ GPIOAEN
    str r1, [r0, #0x30]     @ AHB1ENR
    movs r1, #0x10          @ USART1EN
    str r1, [r0, #0x44]     @ APB2ENR
    ldr r0, =0x40020000     @ GPIOA
    ldr r1, =0x00080000     @ PA9 alternate function
    str r1, [r0]            @ MODER
    movs r1, #0x70          @ AF7 on PA9
    str r1, [r0, #0x24]     @ AFRH
    ldr r2, =0x40011000     @ USART1
    movs r1, #0x8B
    str r1, [r2, #0x08]     @ BRR
    ldr r1, =0x2008         @ UE, TE
    str r1, [r2, #0x0C]     @ CR1
    movs r1, #'A'
    str r1, [r2, #0x04]     @ DR
    ldr r0, =0x40023800
    ldr r1, =0x07015410     @ PLLQ 7, PLLP 4, PLLN 336, PLLM 16 from HSI
    str r1, [r0, #0x04]     @ PLLCFGR
    ldr r1, [r0]
    orr r1, r1, #0x01000000 @ PLLON
    str r1, [r0]            @ CR
1:  ldr r1, [r0]
    tst r1, #0x02000000     @ PLLRDY
    beq 1b
    ldr r1, =0x1002         @ APB1 /2, SYSCLK from PLL
    str r1, [r0, #0x08]     @ CFGR
    movs r1, #'B'
    str r1, [r2, #0x04]
    b .
