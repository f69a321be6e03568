@ SPI1 master on PA5 (SCK), PA6 (MISO) and PA7 (MOSI) sends 0x3C and stores the byte it
@ receives at 0x20000000.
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
    ldr r1, =0x1000         @ SPI1EN
    str r1, [r0, #0x44]     @ APB2ENR
    ldr r0, =0x40020000     @ GPIOA
    ldr r1, =0x0000A800     @ PA5..PA7 alternate function
    str r1, [r0]            @ MODER
    ldr r1, =0x55500000     @ AF5 on PA5..PA7
    str r1, [r0, #0x20]     @ AFRL
    ldr r0, =0x40013000     @ SPI1
    ldr r1, =0x344          @ SSM, SSI, SPE, MSTR
    str r1, [r0]            @ CR1
    movs r1, #0x3C
    str r1, [r0, #0x0C]     @ DR
1:  ldr r1, [r0, #0x08]     @ SR
    tst r1, #1              @ RXNE
    beq 1b
    ldr r1, [r0, #0x0C]
    ldr r2, =0x20000000
    str r1, [r2]
    b .
